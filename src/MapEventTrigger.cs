/*
 * Trigger volume that starts every listed map event on RunEvent; Awake forces its BoxCollider to
 * be a trigger.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(BoxCollider))]
public class MapEventTrigger : MonoBehaviour
{
    [SerializeField]
    private bool _once;

    [SerializeField]
    private List<MapEvent> _events;

    private bool _done;

    private void Awake()
    {
        GetComponent<BoxCollider>().isTrigger = true;
    }

    public void RunEvent(Transform obj, float velocity)
    {
        if(!_done)
        {
            foreach(var mapEvent in _events)
            {
                mapEvent.RunEvent(obj, velocity);
            }
            // _done only becomes true when _once is set, so the events can fire again later.
            _done = _once;
        }
    }
}
