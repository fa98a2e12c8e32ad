/*
 * Adds the private Vector3 field _originalLocalPos to TankVisualSuspension.
 */
using UnityEngine;

public partial class TankVisualSuspension
{
	private Vector3 _originalLocalPos;
}
