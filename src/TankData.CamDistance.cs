using System;
using UnityEngine;

public partial class TankData
{
    /// <summary>
    /// Orbit camera limits for a tank: distance range, vertical angle range and the offset of the
    /// looked-at point.
    /// </summary>
    [Serializable]
    public class CamDistance
    {
        [SerializeField]
        private float _minDistance;
        [SerializeField]
        private float _maxDistance;
        [SerializeField]
        private float _minYDistance;
        [SerializeField]
        private float _maxYDistance;
        [SerializeField]
        private Vector3 _posOffset;

        public float MinDistance { get { return _minDistance; } }
        public float MaxDistance { get { return _maxDistance; } }
        public float MinYDistance { get { return _minYDistance; } }
        public float MaxYDistance { get { return _maxYDistance; } }
        public Vector3 PosOffset { get { return _posOffset; } }
    }
}
