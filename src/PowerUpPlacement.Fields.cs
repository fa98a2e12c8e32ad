/*
 * Adds one private Vector3 field, _conquestImagePos, to the PowerUpPlacement class.
 */
using UnityEngine;

public partial class PowerUpPlacement
{
	private Vector3 _conquestImagePos;
}
