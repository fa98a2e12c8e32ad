using UnityEngine;
/// <summary>
/// Fake shadow system to replace shadows in low end devices.
/// </summary>
public partial class TankFakeShadow : MonoBehaviour
{
	/// <summary>
	/// Cache initial transform state.
	/// </summary>
	void Start()
	{
		// Only the starting X tilt and world height are kept; Update restores them every frame so
		// the shadow follows the tank's yaw and ground position but never its pitch or bounce.
		_startEulerAngles = transform.eulerAngles;
		_startPosition = transform.position;
	}

	/// <summary>
	/// Move shadow based on tank initial movement.
	/// </summary>
	void Update()
	{
		transform.eulerAngles = new Vector3( _startEulerAngles.x,
											 transform.eulerAngles.y,
											 transform.eulerAngles.z );

		// Pinning Y to the start height keeps the shadow on the ground plane even when the tank's
		// suspension or terrain lifts it.
		transform.position = new Vector3( transform.position.x,
										  _startPosition.y,
										  transform.position.z );
	}
}
