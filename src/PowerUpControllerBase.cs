/*
 * Abstract network base for power-up controllers, sending state on channel 1 at most every 0.1
 * seconds.
 */
using UnityEngine.Networking;
using System;

[NetworkSettings(channel = 1, sendInterval = 0.1f)]
public abstract partial class PowerUpControllerBase : NetworkBehaviour
{
    /// <summary>
    /// Elapsed seconds, advanced and serialized by each subclass.
    /// </summary>
    protected float _timer;

    public float Timer
    {
        get { return _timer; }
    }
    public Action EventPowerUpDamage;
}
