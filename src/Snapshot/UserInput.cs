/*
 * Plain holder for movement direction, turret angle and a fire flag.
 */
using UnityEngine;

namespace Snapshot {
public class UserInput {
    public Vector2 Direction { get; set; }
    public float TurretAngle { get; set; }
    public bool Fire { get; set; }
}
}
