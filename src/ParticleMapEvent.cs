/*
 * Map event that plays the assigned particle system after its delay.
 */
using UnityEngine;

public class ParticleMapEvent : MapEvent
{
    [SerializeField]
    private ParticleSystem _particle;

    protected override void RunMapEvent(Transform obj, float velocity)
    {
        _particle.Play();
    }
}
