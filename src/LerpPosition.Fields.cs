/*
 * Declares two private, unserialized Vector3 fields of each LerpPosition instance.
 */
using UnityEngine;

public partial class LerpPosition
{
    private Vector3 _fromPos;
    private Vector3 _toPos;
}
