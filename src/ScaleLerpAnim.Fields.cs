/*
 * Adds two Vector3 fields, _from and _to, to ScaleLerpAnim; they are serialized, so the inspector
 * sets them.
 */
using UnityEngine;

public partial class ScaleLerpAnim
{
	[SerializeField] private Vector3 _from;
	[SerializeField] private Vector3 _to;
}
