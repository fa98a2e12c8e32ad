/*
 * Gives every Orbitable subclass instance three private, unserialized Vector3 fields.
 */
using UnityEngine;

public abstract partial class Orbitable
{
    private Vector3 _posOffset;
    private Vector3 _rotationOffset;
    private Vector3 _visualOffset;
}
