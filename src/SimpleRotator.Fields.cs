/*
 * Adds a serialized Vector3 _axis and a private Quaternion _orignalRotation to SimpleRotator.
 */
using UnityEngine;

public partial class SimpleRotator
{
    /// <summary>
    /// Defaults to Vector3.up; a value saved in the inspector replaces this default.
    /// </summary>
    [SerializeField] private Vector3 _axis = Vector3.up;
    private Quaternion _orignalRotation;
}
