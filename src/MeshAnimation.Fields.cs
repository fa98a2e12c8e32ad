/*
 * Holds two jagged Vector3 arrays and two flat Vector3 arrays, none serialized.
 */
using UnityEngine;

public partial class MeshAnimation
{
    private Vector3[][] _vertexFrames;
    private Vector3[][] _normalFrames;
    private Vector3[] _currentVertexFrame;
    private Vector3[] _currentNormalFrame;
}
