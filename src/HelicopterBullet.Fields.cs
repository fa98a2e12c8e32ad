/*
 * Declares three private Vector3 fields kept per HelicopterBullet instance, none serialized.
 */
using UnityEngine;

public partial class HelicopterBullet
{
    private Vector3 _start;
    private Vector3 _lastPosition;
    private Vector3 _shotDir;
}
