/*
 * Holds two runtime-only Vector3 fields and two inspector-set Vector3 fields.
 */
using UnityEngine;

public partial class LerpPositionAndScale
{
    private Vector3 _fromPos;
    private Vector3 _toPos;
    [SerializeField] private Vector3 _scaleFrom;
    [SerializeField] private Vector3 _scaleTo;
}
