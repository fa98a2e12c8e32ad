/*
 * Defines team colours and the per-tick player input message sent over Unity networking. UserInput
 * writes and reads its tick, movement direction, fire flag and turret angle in one fixed order.
 * Clone copies those four values into a new message.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace TankNetwork
{
    public struct TeamsColor
    {
        public static Color Allies = new Color(0.2f, 0.8f, 1.0f);
        public static Color Enemys = new Color(1.0f, 0.36f, 0f);
        public static string AlliesHex = "30D7FFFF";
        public static string EnemysHex = "ff5d00ff";
    }

    public class UserInput : MessageBase, ICloneable
    {

        public override void Deserialize(NetworkReader reader)
        {
            // Fields must be read in exactly the order Serialize writes them (Int32, Vector2,
            // Boolean, Single), or every later value is misread.
            tick = reader.ReadInt32();
            direction = reader.ReadVector2();
            fire = reader.ReadBoolean();
            turretAngle = reader.ReadSingle();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(tick);
            writer.Write(direction);
            writer.Write(fire);
            writer.Write(turretAngle);
        }

        public object Clone()
        {
            return new UserInput
            {
                tick = this.tick,
                direction = this.direction,
                fire = this.fire,
                turretAngle = this.turretAngle
            };
        }

        public int tick;
        public Vector2 direction;
        public bool fire;
        public float turretAngle;
    }
}
