namespace TankNetwork
{
	/// <summary>
	/// Team of a tank, flag or spawn point. The values are used as array indices (0–3 for the
	/// teams, 4 for None), so their order must not change.
	/// </summary>
	public enum GameTeam
	{
		A,
		B,
		C,
		D,
		None
	}
}
