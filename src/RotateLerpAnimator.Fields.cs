/*
 * Adds the private Vector3 field _startEulerAngles to RotateLerpAnimator.
 */
using UnityEngine;

public partial class RotateLerpAnimator
{
	private Vector3 _startEulerAngles;
}
