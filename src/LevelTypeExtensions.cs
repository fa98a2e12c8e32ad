/*
 * Maps each game mode to the display label shown for it, and DeathMatch is labelled "Team".
 */
using UnityEngine;
using BRIBEVEL;
using BRIBEVEL.Modules;

public static class LevelTypeExtensions  {

	public static string GetName(this TankNetwork.GameMode type)
	{
		switch (type)
		{
		case TankNetwork.GameMode.Conquest:
			return "Conquest";
		case TankNetwork.GameMode.FreeForAll:
			return "Free for All";
		case TankNetwork.GameMode.DeathMatch:
			return "Team";
		case TankNetwork.GameMode.CaptureTheFlag:
			return "Capture The Flag";
		}
		
		// Unmatched values fall back to the free-for-all label.
		return "Free for All";
	}
}
