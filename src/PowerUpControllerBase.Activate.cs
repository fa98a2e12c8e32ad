using UnityEngine;

public abstract partial class PowerUpControllerBase
{
    /// <summary>
    /// Server side, right after the power-up is spawned: who cast which card, where, and the
    /// per-instance id that hit events carry.
    /// </summary>
    public abstract void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id);
}
