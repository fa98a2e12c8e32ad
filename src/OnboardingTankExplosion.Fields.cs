/*
 * Declares one inspector-set Vector3 and one runtime-only private Vector3 field.
 */
using UnityEngine;

public partial class OnboardingTankExplosion
{
    [SerializeField] private Vector3 _centerOffset;
    private Vector3 referencePoint;
}
