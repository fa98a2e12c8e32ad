using UnityEngine;

/// <summary>
/// What a tank looks like: a drawn model on clients, nothing on the server.
/// </summary>
public interface ITankVisual
{
    Transform Turret { get; }
    Transform Body { get; }
    Transform FlagPosition { get; }
    float ShotTime { get; }
    bool Shooting { get; }
    float ShootElapsed { get; }

    void Init(ILogicSync sync);
    void InstantSync();
    void Explode();
    void Respawn();
    void Active(bool active);
    void Destroy();
    void Render(bool active);
    void Shoot(Vector3 hitPos);
    void Hit(Vector3 pos, Vector3 dir);
    void Pickup(Item.ItemType item);
    void SetEngineState(EngineState state);
    void ApplyDecal(TankDecalData.Item decal);
    void ApplyPattern(TankPatternData.Item pattern);
}
