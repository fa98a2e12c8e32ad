/*
 * Bit-flag tests: HasFlag is true only when every bit of flag is set.
 */
namespace TempAABB
{
	public static class AABBExtensions
	{
		public static bool HasFlag(this AABB aabb, AABB flag)
		{
			return (aabb & flag) == flag;
		}

		public static bool IsTestingPlayer(this AABB aabb)
		{
			return aabb.HasFlag(AABB.TestingPlayer);
		}
	}
}
