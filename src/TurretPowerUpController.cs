/*
 * A networked turret power-up that falls from 40 units above the chosen point and lands after the
 * card's delay. It then picks and shoots enemy tanks within its radius until its lifetime ends.
 * The server runs the logic: it finds a target with line of sight and counts _shootTimer up, and
 * at one second it applies damage through the network manager. It then clears the target, so the
 * next cycle searches again. Target id, shoot timer and elapsed time are serialized on every
 * update. Clients resolve the target by id, turn the turret toward it, and play the missile and
 * shot effects once the synced timer passes 0.9.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class TurretPowerUpController : PowerUpControllerBase
{
    [SerializeField] private Transform _turret;
    [SerializeField] private Transform _rotator;
    [SerializeField] private GameObject _parachute;
    [SerializeField] private GameObject _explosion;
    [SerializeField] private TurretPowerUpBullet _missile;
    [SerializeField] private Transform _bulletStartPos;
    [SerializeField] private GameObject _flare;
    [SerializeField] private GameObject _shootEffect;
    [SerializeField] private TurretAnimationController _turretAnimationController;
    [SerializeField] private AudioSource _landingSource;
    [SerializeField] private AudioSource _shotSource;

    private short _id;
    private Vector3 _finalPosition;
    private Vector3 _hitPosition;
    private Vector3 _lastTargetPosition;
    private TankController _caster;
    private bool _startBehavior = false;

    private TankController _target;
    private float _shootTimer = 0;
    private float _time;
    private float _radius;
    private float _damageMultiplier;
    private short _targetId;
    private bool _shot = false;
    private UniqueId _cardId;
    private short _casterId;
    private float _delay;

    /// <summary>
    /// Layer mask passed to the visibility raycast.
    /// </summary>
    public static readonly int FireIgnoreMask = -1061;

    /// <summary>
    /// Updates the cached position while a target exists, so the getter keeps returning the last
    /// known spot after the target is gone.
    /// </summary>
    public Vector3 LastTargetPosition
    {
        get
        {
            if (_target)
            {
                _lastTargetPosition = _target.transform.position;
            }
            return _lastTargetPosition;
        }
    }

    /// <summary>
    /// Server-side setup from the card; the turret starts 40 units above the landing point. Clients
    /// instead derive the delay from the card id in OnDeserialize.
    /// </summary>
    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var data = (AttackCardData)cardData;
        _id = id;
        _caster = caster;
        _casterId = caster.UserId;
        _finalPosition = position;
        _turret.position = position + Vector3.up * 40;
        _time = data.Time;
        _radius = data.AreaRadius;
        _damageMultiplier = data.DamageMultiplier;
        _cardId = data.UniqueId;
        _delay = data.AnimDelay;
    }

    private void Update()
    {
        _timer += Time.deltaTime;

        // Nothing else runs until landing, but MoveToPosition can set the flag within this same
        // frame.
        if (!_startBehavior)
        {
            MoveToPosition();
            
            if (!_startBehavior)
            {
                return;
            }
        }

        if (isServer && _timer >= _time)
        {
            SelfDestroy();
            return;
        }

        // A shot plays once per server cycle. The _shot latch stays set while the synced timer is
        // above 0.9 and clears when the server's reset brings it back down: 0.95 fires, 0.98
        // doesn't, and 0 rearms.
        if (!isServer && _target && !_turretAnimationController.Started)
        {
            var targetRotation = Quaternion.LookRotation(LastTargetPosition - _turret.position);
            _rotator.rotation = Quaternion.Slerp(_rotator.transform.rotation, targetRotation, Time.deltaTime * 1);


            if (_shootTimer > 0.9f)
            {
                if (!_shot && _target.IsAlive)
                {
                    // Called for its side effect of setting _hitPosition, which is the missile's
                    // end point.
                    CheckIfTargetHittable(_target);
                    ShootTarget();
                }

                _shot = true;
            }
            else
            {
                _shot = false;
            }
        }

        if (!isServer)
        {
            return;
        }

        if (_caster)
        {
            if (!_target)
            {
                _target = FindTarget();
                // -99 marks "no target" on the wire.
                _targetId = _target ? _target.UserId : (short)-99;
            }

            if (_target)
            {
                _shootTimer += Time.deltaTime;
                // At one second the shot fires only if the target is still alive and visible.
                // Either way the target is dropped and searched for again.
                if (_shootTimer >= 1)
                {
                    if (_target.IsAlive && CheckIfTargetHittable(_target))
                    {
                        ShootTarget();
                    }
                    Reset();
                }
                // Marks the state dirty on each frame a target is held, so clients receive the
                // timer.
                SetDirtyBit(1);
            }
        }
        else
        {
            // Without a caster, the turret stops targeting.
            Reset();
        }
    }

    private void Reset()
    {
        _target = null;
        _targetId = -99;
        _shootTimer = 0;
    }

    /// <summary>
    /// Returns the first qualifying tank in the spawned list's order, not the nearest one. A tank
    /// qualifies if it is an enemy or on team None, within the radius, alive, visible and not the
    /// caster.
    /// </summary>
    private TankController FindTarget()
    {
        if (isServer)
        {
            var sanitized = App.NetworkManager.SpawnedOnServer.Values.ToList();
            sanitized = sanitized.FindAll(x =>
                x.isValid && (x.TankController.Team == TankNetwork.GameTeam.None || x.TankController.Team != _caster.Team) &&
                IsInsideArea(x.TankController) && x.TankController.IsAlive && CheckIfTargetHittable(x.TankController) && x.TankController != _caster);

            if (sanitized.Count > 0 && sanitized[0].TankController)
            {
                return sanitized[0].TankController;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Lerp clamps its factor, so the turret reaches the ground after 3 of _timer and stays there;
    /// at 1.5 it is 20 units up. Landing is declared at _delay, separately from this drop time.
    /// </summary>
    private void MoveToPosition()
    {
        _turret.position = Vector3.Lerp(_finalPosition + Vector3.up * 40, _finalPosition, _timer / 3f);
        if (_timer >= _delay)
        {
            _startBehavior = true;
            _parachute.SetActive(false);
            if (isClient)
            {
                _flare.SetActive(false);
                _turretAnimationController.transform.SetParent(null);
                _landingSource.Play();
            }
        }
    }

    private void ShootTarget()
    {
        if (isServer)
        {
            if (_target && _target.IsAlive)
            {
                App.NetworkManager.PowerUpHit(_caster, _target, _damageMultiplier, _id);
            }
            _shootTimer = 0;
        }
        else
        {
            _missile.StartBullet(_bulletStartPos.position, _hitPosition, 0.3f);
			_shootEffect.SetActive(true);
			_shotSource.Play();
        }
    }

    /// <summary>
    /// Distance is measured from this object's transform, not the turret, and the edge counts: with
    /// radius 10, a distance of 10 is inside.
    /// </summary>
    private bool IsInsideArea(TankController controller)
    {
        if (!controller || controller.transform == null || !controller.IsAlive)
        {
            return false;
        }
        var distanceV = transform.position - controller.transform.position;
        var distance = distanceV.magnitude;
        return distance <= _radius;
    }

    private void SelfDestroy()
    {
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (isClient && Framework.Singleton<App>.IsValid && App.NetworkManager != null)
        {
            _turretAnimationController.Deactivate();
            App.NetworkManager.PowerUpHitEvent -= OnPowerUpHiEvent;
        }
    }

    private void OnPowerUpHiEvent(short userId, short id)
    {

    }
    
    /// <summary>
    /// The ray starts at this object's x and z at height 1.2 but points along the turret-to-target
    /// direction. The target counts as visible only if the first hit belongs to it. Records the hit
    /// point as a side effect.
    /// </summary>
    private bool CheckIfTargetHittable(TankController target)
    {
        var direction = (target.transform.position - _turret.position).normalized;
        var fromPosition = transform.position;
        fromPosition.y = 1.2f;
        RaycastHit hit;
        if (Physics.Raycast(fromPosition, direction, out hit, 1000, FireIgnoreMask))
        {
            _hitPosition = hit.point;
            var newTarget = hit.collider.GetComponentInParent<TankController>();
            return newTarget == target;
        }

        return false;
    }

    /// <summary>
    /// The order must match OnDeserialize: the one-time fields go with the initial state, then
    /// target id, shoot timer and timer go every time.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_time);
            writer.Write(_radius);
            writer.Write(_finalPosition);
            writer.Write(_cardId);
            writer.Write(_casterId);
        }

        writer.Write(_targetId);
        writer.Write(_shootTimer);
        writer.Write(_timer);

        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            _time = reader.ReadSingle();
            _radius = reader.ReadSingle();
            _finalPosition = reader.ReadVector3();
            _cardId = reader.ReadUniqueId();
            _casterId = reader.ReadInt16();
            _delay = ((AttackCardData)App.NetworkManager.GetPowerUpCardData(_cardId)).AnimDelay;
            App.NetworkManager.PowerUpHitEvent += OnPowerUpHiEvent;
            _flare.transform.position = _finalPosition;
            _flare.SetActive(true);
        }
        // The caster is looked up on each update until it is found, and its icons are created on
        // that first match.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => !!x && x.UserId == _casterId);

            if (_caster)
            {
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);
                App.NetworkManager.CreatePowerUpIcon(App.NetworkManager.GetPowerUpCardData(_cardId), _caster, _turret.transform);
            }
        }

        _targetId = reader.ReadInt16();
        _shootTimer = reader.ReadSingle();
        _timer = reader.ReadSingle();

        // The target is resolved again from the synced id on every update.
        _target = App.NetworkManager.SpawnedOnClient.Find(x => !!x && x.UserId == _targetId);
    }
}
