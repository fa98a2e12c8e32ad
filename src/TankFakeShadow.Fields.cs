/*
 * Adds two private Vector3 fields, _startPosition and _startEulerAngles, to TankFakeShadow.
 */
using UnityEngine;

public partial class TankFakeShadow
{
	private Vector3 _startPosition;
	private Vector3 _startEulerAngles;
}
