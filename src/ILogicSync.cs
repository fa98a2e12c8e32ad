using UnityEngine;

/// <summary>
/// Logic state of a tank that its visual follows.
/// </summary>
public interface ILogicSync
{
    Transform TankTransform { get; }
    Transform TurretTransform { get; }
    float Velocity { get; }
    float MaxSpeed { get; }
    bool IsAlive { get; }
    float LerpFactor { get; }
}
