using UnityEngine;

public partial class ApplyForceMapEvent
{
    /// <summary>
    /// Private but serialized, so both are set per instance in the Inspector.
    /// </summary>
    [SerializeField] private Vector3 _force;
    [SerializeField] private Vector3 _forcePosition;
}
