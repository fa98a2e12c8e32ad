/*
 * Map event that, after its delay, sets the target GameObject's active state to _active.
 */
using UnityEngine;

public class SetActiveMapEvent : MapEvent
{
    [SerializeField]
    private GameObject _target;

    [SerializeField]
    private bool _active;

    protected override void RunMapEvent(Transform obj, float velocity)
    {
        _target.SetActive(_active);
    }
}
