using UnityEngine;

public partial class DronePowerUpController
{
    /// <summary>
    /// Drone offsets from the caster: where it appears and where it hovers.
    /// </summary>
    [SerializeField]
    private Vector3 _startOffset;
    [SerializeField]
    private Vector3 _finalOffset;

    private Vector3 _position;
    private Vector3 _hitPosition;
    private Vector3 _lastTargetPosition;
}
