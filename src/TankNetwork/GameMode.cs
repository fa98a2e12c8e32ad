namespace TankNetwork
{
	/// <summary>
	/// Rules of a match; sent as a short in GameRulesInfo.
	/// </summary>
	public enum GameMode
	{
		Default,
		DeathMatch,
		FreeForAll,
		Conquest,
		CaptureTheFlag,
		LastManStanding,
		HardcoreDeathMatch
	}
}
