/*
 * Base for a client tank visual that follows a logic object through ILogicSync. Init caches the
 * target's tank and turret transforms, after which Update eases this object and its turret toward
 * them every frame while the target is alive, and InstantSync snaps them. Init has to run before
 * either one moves anything. Subclasses supply the effects declared abstract at the end.
 */
using UnityEngine;

public abstract class TankClientVisual : MonoBehaviour, ITankVisual
{
    [SerializeField]
    protected Transform _turret;

    [SerializeField]
    protected Transform _flagPosition;

    protected ILogicSync _syncTarget;

    private bool _destroyed;

    private Transform _targetTank;

    private Transform _targetTurret;

    public Transform Turret
    {
        get { return _turret; }
    }

    public Transform FlagPosition
    {
        get { return _flagPosition; }
    }

    /// <summary>
    /// Returns the root transform; TankBody declares its own Body returning its hull field, so the
    /// result depends on the static type used by the caller.
    /// </summary>
    public Transform Body
    {
        get { return this.transform; }
    }

    public void Init(ILogicSync sync)
    {
        _syncTarget = sync;
        _targetTank = _syncTarget.TankTransform;
        _targetTurret = _syncTarget.TurretTransform;
    }

    protected virtual void Update()
    {
        if (_syncTarget != null && _syncTarget.IsAlive)
        {
            LerpSync(transform, _turret, false);
        }
    }

    public void InstantSync()
    {
        if (_syncTarget != null)
        {
            LerpSync(transform, _turret, true);
        }
    }

    /// <summary>
    /// LerpFactor is applied per frame and not scaled by deltaTime; position and turret move at
    /// twice the hull rotation's rate. Example: LerpFactor 0.1 closes 20% of the position gap per
    /// frame and 10% of the hull rotation gap.
    /// </summary>
    private void LerpSync(Transform tank, Transform turret, bool instant)
    {
        if (instant)
        {
            tank.position = _targetTank.position;
            tank.rotation = _targetTank.rotation;
            turret.rotation = _targetTurret.rotation;
        }
        else
        {
            tank.position = Vector3.Lerp(tank.position, _targetTank.position, _syncTarget.LerpFactor * 2.0f);
            tank.rotation = Quaternion.Lerp(tank.rotation, _targetTank.rotation, _syncTarget.LerpFactor);
            turret.rotation = Quaternion.Lerp(turret.rotation, _targetTurret.rotation, _syncTarget.LerpFactor * 2.0f);
        }
    }

    /// <summary>
    /// Marks the object as gone so a later Destroy call does not destroy it again.
    /// </summary>
    private void OnDestroy()
    {
        _destroyed = true;
    }

    public void Destroy()
    {
        if (!_destroyed)
        {
            Object.Destroy(gameObject);
        }
    }

    public abstract void Explode();
    public abstract void Respawn();
    public abstract void Active(bool active);
    public abstract void Render(bool active);
    public abstract void Shoot(Vector3 hitPos);
    public abstract void Hit(Vector3 pos, Vector3 dir);
    public abstract void Pickup(Item.ItemType item);
    public abstract void SetEngineState(EngineState state);
    public abstract void ApplyDecal(TankDecalData.Item decal);
    public abstract void ApplyPattern(TankPatternData.Item pattern);
    public abstract float ShotTime { get;}
    public abstract bool Shooting { get; }
    public abstract float ShootElapsed { get; }
}
