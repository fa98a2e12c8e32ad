namespace TempAABB
{
	/// <summary>
	/// The player's A/B test cohort of the subscription test.
	/// </summary>
	[System.Flags]
	public enum AABB
	{
		None = 0,
		TestingPlayer = 1,
		Subscription = 2,
		IAP = 4
	}
}
