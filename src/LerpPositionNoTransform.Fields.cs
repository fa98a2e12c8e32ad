/*
 * Declares two private Vector3 fields whose values are set in the inspector.
 */
using UnityEngine;

public partial class LerpPositionNoTransform
{
    [SerializeField] private Vector3 _startPosition;
    [SerializeField] private Vector3 _endPosition;
}
