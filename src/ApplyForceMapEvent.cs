/*
 * Pushes the assigned Rigidbody along the triggering object's forward direction, with force scaled
 * by velocity*10+1 and the _force magnitude.
 */
using UnityEngine;

public partial class ApplyForceMapEvent : MapEvent
{
    [SerializeField]
    private Rigidbody _object;

    protected override void RunMapEvent(Transform obj, float velocity)
    {
        if(obj!=null)
        {
            _object.AddForceAtPosition(obj.forward * (velocity * 10 + 1) * _force.magnitude, _forcePosition);
        }
    }
}
