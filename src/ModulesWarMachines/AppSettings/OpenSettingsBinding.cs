using UnityEngine;

namespace ModulesWarMachines.AppSettings
{
	/// <summary>
	/// Opens the game's page in the system settings, where the player can grant the camera.
	/// </summary>
	public static class OpenSettingsBinding
	{
		private const string SettingsUrl = "app-settings:";

		public static void OpenSettings()
		{
			Application.OpenURL(SettingsUrl);
		}
	}
}
