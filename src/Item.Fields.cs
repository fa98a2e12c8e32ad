/*
 * Adds one inspector-serialized private Vector3 to every Item subclass instance.
 */
using UnityEngine;

public abstract partial class Item
{
    [SerializeField] private Vector3 _offset;
}
