/*
 * Adds three private Vector3 fields to TankAudio: _lastPosition, _smoothVelocity and
 * _currentSmoothVelocity.
 */
using UnityEngine;

public partial class TankAudio
{
	private Vector3 _lastPosition;
	private Vector3 _smoothVelocity;
	private Vector3 _currentSmoothVelocity;
}
