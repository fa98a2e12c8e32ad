/*
 * Adds one private, unserialized Vector3 field to each OnboardingFlow instance.
 */
using UnityEngine;

public partial class OnboardingFlow
{
    private Vector3 _lastEnemyHitPos;
}
