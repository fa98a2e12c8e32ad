/*
 * Turns the scene's global fog off or on through RenderSettings.
 */
using UnityEngine;

public class FOGControl : MonoBehaviour {
	public void DisableFOG()
	{
		RenderSettings.fog = false;
	}

	public void EnableFOG()
	{
		RenderSettings.fog = true;
	}
}
