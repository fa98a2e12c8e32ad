/*
 * Network message carrying one tank hit area, sent as the Int16 of the TankController.TankArea
 * value and cast back on read.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TankNetwork
{
	public class HitAreaEvent : MessageBase
	{
		public TankController.TankArea hitArea;
		
		public HitAreaEvent()
		{
		}
		

		public override void Deserialize(NetworkReader reader) {
			hitArea = (TankController.TankArea)reader.ReadInt16();
		}

		public override void Serialize(NetworkWriter writer) {
			writer.Write((short)hitArea);
		}
	}
}
