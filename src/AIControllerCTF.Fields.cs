/*
 * Holds a point array and one target position for each AIControllerCTF instance.
 */
using UnityEngine;

public partial class AIControllerCTF
{
    Vector3[] _points;
    Vector3 _target;
}
