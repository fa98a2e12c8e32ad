/*
 * Lets a UI hook or other caller fire the inspector-assigned UnityEvent through Call.
 */
using UnityEngine;

public class EventCaller : MonoBehaviour
{

    [SerializeField] private UnityEngine.Events.UnityEvent _event;
    
    public void Call()
    {
        _event.Invoke();
    }
}
