/*
 * Base map event: RunEvent starts a coroutine that waits _delay seconds and then calls the
 * subclass's RunMapEvent with the same object and velocity.
 */
using UnityEngine;
using System.Collections;

public abstract class MapEvent : MonoBehaviour
{
    [SerializeField]
    private float _delay;

    public void RunEvent(Transform obj, float velocity)
    {
        StartCoroutine(RunEventCoroutine(_delay, obj, velocity));
    }

    private IEnumerator RunEventCoroutine(float delay, Transform obj, float velocity)
    {
        yield return new WaitForSeconds(delay);
        RunMapEvent(obj, velocity);
    }

    protected abstract void RunMapEvent(Transform obj, float velocity);
}
