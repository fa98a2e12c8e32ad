/*
 * Declares two inspector-set Vector3 fields, plus eight Vector3 and two Quaternion private fields
 * that Unity leaves unserialized.
 */
using UnityEngine;

public partial class KillCam
{
    [SerializeField]
    Vector3 _startOffset;
    [SerializeField]
    Vector3 _startOffsetVelocity;

    Vector3 _startPosition;
    Vector3 _hitPoint;
    Vector3 _camPosition;
    Vector3 _camOffset;
    Vector3 _camOffsetVelocity;
    Vector3 _velocity;
    Vector3 _bulletVelocity;
    Vector3 _restoreStartPos;
    Quaternion _restoreStartRot;
    Quaternion _deathLookTarget;
}
