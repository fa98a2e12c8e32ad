/*
 * Adds two private Vector3 and Quaternion pairs to SupplyBoxCamera: _fromPos with _fromRot, and
 * _toPos with _toRot.
 */
using UnityEngine;

public partial class SupplyBoxCamera
{
    private Vector3 _fromPos;
    private Quaternion _fromRot;
    private Vector3 _toPos;
    private Quaternion _toRot;
}
