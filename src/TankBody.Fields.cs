/*
 * Adds four private Vector3 fields to TankBody, plus a nested SavedTransform class that pairs a
 * public Vector3 with a Quaternion.
 */
using UnityEngine;

public partial class TankBody
{
    private Vector3 _hitPositon;
    private Vector3 _lastPos;
    private Vector3 _lastLeftSkidPos;
    private Vector3 _lastRightSkidPos;

    private partial class SavedTransform
    {
        public Vector3 position;
        public Quaternion rotation;
    }
}
