/*
 * Base for advice popups: a window that receives a suggestion either as any object or as a Unity
 * object, and can accept it.
 */
using UnityEngine;

public abstract class AdviseWindow : GameScreen.Window, IAdvisable
{
    public abstract void TakeAdvise(object advise);
    public abstract void TakeAdvise(UnityEngine.Object advise);
    public abstract void AcceptAdvise();
}
