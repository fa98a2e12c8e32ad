/*
 * Adds two serialized Vector3 fields, _particleOffset and _particleRotation, to the ParticleFX
 * class nested in Utils.
 */
using UnityEngine;

public static partial class Utils
{
    public partial class ParticleFX
    {
        [SerializeField]
        private Vector3 _particleOffset;

        [SerializeField]
        private Vector3 _particleRotation;
    }
}
