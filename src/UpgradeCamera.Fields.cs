/*
 * Adds to UpgradeCamera a private Vector3 _camoffset and a serialized, inspector-set Vector3
 * _visualOffset.
 */
using UnityEngine;

public partial class UpgradeCamera
{
    private Vector3 _camoffset;
    [SerializeField] private Vector3 _visualOffset;
}
