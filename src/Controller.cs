/*
 * Base for tank controllers: Update calls the subclass's Process each frame, but only after
 * RegisterControlable has supplied the Controllable to drive.
 */
using UnityEngine;

public abstract class Controller : MonoBehaviour
{
    protected Controllable _controllable;
    bool _enable;

    public virtual void RegisterControlable(Controllable controllable)
    {
        _controllable = controllable;
        _enable = true;
    }

    void Update()
    {
        if (_enable)
        {
            Process();
        }
    }

    protected abstract void Process();
}
