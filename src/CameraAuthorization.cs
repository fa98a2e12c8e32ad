using System;
using UnityEngine;

/// <summary>
/// Tells listeners whether the player let the game use the camera for snapshots.
/// </summary>
public class CameraAuthorization : MonoBehaviour
{
	public event Action Authorized;
	public event Action Rejected;

	private void Start()
	{
		// This platform has no camera permission prompt: access is granted as soon as it is asked.
		if (Authorized != null)
		{
			Authorized();
		}
	}
}
