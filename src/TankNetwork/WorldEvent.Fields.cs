/*
 * Adds public Vector3 fields to WorldEvent (hitPoint, hitNormal) and to PowerUpCardEvent
 * (position).
 */
using UnityEngine;

namespace TankNetwork
{
	public partial class WorldEvent
	{
		public Vector3 hitPoint;
		public Vector3 hitNormal;
	}

	public partial class PowerUpCardEvent
	{
		public Vector3 position;
	}
}
