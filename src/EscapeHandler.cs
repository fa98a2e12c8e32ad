/*
 * Invokes the inspector-wired _escapePressed event on the frame the Escape key is released, unless
 * App.UserKicked is set, and exposes QuitApplication as a target for such wiring.
 */
using UnityEngine;
using System;

[Serializable]
public class EscapeStrokeEvent : UnityEngine.Events.UnityEvent { }

public class EscapeHandler : MonoBehaviour
{
    [SerializeField] private EscapeStrokeEvent _escapePressed;

    private void Update()
    {
        if (Input.GetKeyUp(KeyCode.Escape) && !App.UserKicked)
        {
            _escapePressed.Invoke();
        }
    }

    public void QuitApplication()
    {
        Framework.AppBase<App>.Quit(true);
    }
}
