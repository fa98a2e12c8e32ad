/*
 * Declares two private Vector3 fields whose values are set in the inspector.
 */
using UnityEngine;

public partial class LerpScale
{
    [SerializeField] private Vector3 _scaleFrom;
    [SerializeField] private Vector3 _scaleTo;
}
