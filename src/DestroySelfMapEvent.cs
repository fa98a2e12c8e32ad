/*
 * Map event that destroys its own GameObject once the delay passes, ignoring the object and
 * velocity it is given.
 */
using UnityEngine;

public class DestroySelfMapEvent : MapEvent
{
    protected override void RunMapEvent(Transform obj, float velocity)
    {
        Destroy(gameObject);
    }
}
