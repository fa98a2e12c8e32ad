using System;
using UnityEngine;
using UnityEngine.Events;

public partial class TankController
{
    /// <summary>
    /// Raised with the hit point and surface normal.
    /// </summary>
    [Serializable]
    public class HitEvent : UnityEvent<Vector3, Vector3> { }

    [SerializeField]
    private HitEvent _hit = new HitEvent();
    [SerializeField]
    private HitEvent _hitReceived = new HitEvent();

    private Vector3 _lastPosition;
}
