/*
 * Declares two Vector3 fields, private by default, whose values come from the inspector.
 */
using UnityEngine;

public partial class PaintEffect
{
	[SerializeField] Vector3 _from;
	[SerializeField] Vector3 _to;
}
