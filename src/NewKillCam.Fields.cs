/*
 * Declares three Vector3 fields, private by default in C#, none serialized.
 */
using UnityEngine;

public partial class NewKillCam
{
    Vector3 _from;
    Vector3 _to;
    Vector3 _bulletPos;
}
