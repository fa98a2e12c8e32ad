/*
 * Per-tick network snapshot of one tank's movement and turret state, plus its energy and reload.
 * Serialize and Deserialize write and read the fields one by one in a single fixed order that both
 * must share: Int32 tick, Vector3 position, five Singles, Int16 energy, then a Single reload.
 */
using UnityEngine.Networking;
using UnityEngine;

namespace TankNetwork
{
	public partial class UserState : MessageBase
	{
		public int tick;
		public float rotation;
		public float velocity;
		public float turnVelocity;
		public float turretRotation;
		public float turretTargetRotation;
		/// <summary>
		/// Energy goes over the wire as Int16 to keep the message small.
		/// </summary>
		public short energy;
		public float reload;

		public UserState() { }

		public UserState(int tick, Vector3 position, float rotation, float velocity, float turnVelocity,
						float turretRotation, float turretTargetRotation, int energy, float reload) {
			this.tick = tick;
			this.position = position;
			this.rotation = rotation;
			this.velocity = velocity;
			this.turnVelocity = turnVelocity;
			this.turretRotation = turretRotation;
			this.turretTargetRotation = turretTargetRotation;
			// The constructor accepts energy as an int but narrows it to short, so values outside
			// -32768 to 32767 wrap around.
			this.energy = (short)energy;
			this.reload = reload;
		}

		public override void Serialize(NetworkWriter writer) {
			writer.Write(tick);
			writer.Write(position);
			writer.Write(rotation);
			writer.Write(velocity);
			writer.Write(turnVelocity);
			writer.Write(turretRotation);
			writer.Write(turretTargetRotation);
			writer.Write(energy);
			writer.Write(reload);
		}

		public override void Deserialize(NetworkReader reader) {
			tick = reader.ReadInt32();
			position = reader.ReadVector3();
			rotation = reader.ReadSingle();
			velocity = reader.ReadSingle();
			turnVelocity = reader.ReadSingle();
			turretRotation = reader.ReadSingle();
			turretTargetRotation = reader.ReadSingle();
			energy = reader.ReadInt16();
			reload = reader.ReadSingle();
		}
	}
}
