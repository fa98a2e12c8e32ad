/*
 * Network messages for in-match events. WorldEvent carries an event type, the acting and target
 * ids, a hit point, a hit normal and a hit area. KillEvent appends an assist id and three flags
 * after the base fields, so its payload is the WorldEvent layout followed by its own. PowerUpEvent
 * reports a pickup by type, and PowerUpCardEvent reports a card used from a slot at a position.
 * Each class reads its fields in the same order it writes them.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TankNetwork
{
	public partial class WorldEvent : MessageBase
	{
		public short eventType;
		public short whoId;
		public short targetId;
		public short hitArea;
		public WorldEvent() {}

		public override void Deserialize(NetworkReader reader) {
			eventType = reader.ReadInt16();
			whoId = reader.ReadInt16();
			targetId = reader.ReadInt16();
			hitPoint = reader.ReadVector3();
			hitNormal = reader.ReadVector3();
			hitArea = reader.ReadInt16();
		}

		public override void Serialize(NetworkWriter writer) {
			writer.Write(eventType);
			writer.Write(whoId);
			writer.Write(targetId);
			writer.Write(hitPoint);
			writer.Write(hitNormal);
			writer.Write(hitArea);
		}
	}

	public class KillEvent : WorldEvent
	{
		public short assistId;
		public bool isFirstBlood;
		public bool oneShotKill;
		public bool isKillCam;
	
		public KillEvent() {}

		public override void Deserialize(NetworkReader reader) {
			// The base fields are read first because Serialize writes them first; reversing either
			// call would shift every field.
			base.Deserialize(reader);
			assistId = reader.ReadInt16();
			isFirstBlood = reader.ReadBoolean();
			oneShotKill = reader.ReadBoolean();
			isKillCam = reader.ReadBoolean();
		}

		public override void Serialize(NetworkWriter writer) {
			base.Serialize(writer);
			writer.Write(assistId);
			writer.Write(isFirstBlood);
			writer.Write(oneShotKill);
			writer.Write(isKillCam);
		}
	}

	public class PowerUpEvent : MessageBase
	{
		/// <summary>
		/// These are the values used for powerUpType; Deserialize does not check that a received
		/// type is one of them.
		/// </summary>
		public const short PowerUpEvent_Soft = 0;
		public const short PowerUpEvent_Hard = 1;
		public const short PowerUpEvent_Health = 2;
		public const short PowerUpEvent_Damage = 3;
		public const short PowerUpEvent_FireRate = 4;
		public const short PowerUpEvent_Score = 5;
		public const short PowerUpEvent_Gas = 6;
		public short whoId;
		public short powerUpType;
	
		public PowerUpEvent() {}

		public override void Deserialize(NetworkReader reader) {
			base.Deserialize(reader);
			whoId = reader.ReadInt16();
			powerUpType = reader.ReadInt16();
		}

		public override void Serialize(NetworkWriter writer) {
			base.Serialize(writer);
			writer.Write(whoId);
			writer.Write(powerUpType);
		}
	}

	public partial class PowerUpCardEvent : MessageBase
	{
		public short whoId;
		public short powerUpSlot;
		public UniqueId powerUpCardId;

		public PowerUpCardEvent() {}

		public override void Deserialize(NetworkReader reader) {
			base.Deserialize(reader);
			whoId = reader.ReadInt16();
			powerUpSlot = reader.ReadInt16();
			// On the wire the position sits between the slot and the card id, and Serialize writes
			// it in the same place.
			position = reader.ReadVector3();
			powerUpCardId = reader.ReadUniqueId();
		}

		public override void Serialize(NetworkWriter writer) {
			base.Serialize(writer);
			writer.Write(whoId);
			writer.Write(powerUpSlot);
			writer.Write(position);
			writer.Write(powerUpCardId);
		}
	}
}
