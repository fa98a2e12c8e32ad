using UnityEngine;

public partial class FlyPath
{
    /// <summary>
    /// The generated path: positions, forward and up directions, one entry per point.
    /// </summary>
    private Vector3[] points;
    private Vector3[] forwards;
    private Vector3[] ups;

    private Vector3 _targetPosition;
    private Quaternion _targetRotation;
}
