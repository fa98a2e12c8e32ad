/*
 * Adds the public Vector3 field position to UserState in TankNetwork.
 */
using UnityEngine;

namespace TankNetwork
{
	public partial class UserState
	{
		public Vector3 position;
	}
}
