/*
 * Runs a drone that hovers beside its caster and fires at nearby enemies, with the server in
 * charge of the drone and clients only showing it. Both sides first run an entry glide for
 * `_delay` seconds. After that, the server steers the drone, picks a target in range with a clear
 * line of fire, and applies a hit after each second of continuous lock. The server also syncs the
 * drone's position, target id, shoot timer and lifetime timer every frame. Clients ease the drone
 * toward the synced position, turn it toward the target, and play the missile and effects when the
 * synced shoot timer nears one second.
 */
using Framework;
using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;

public partial class DronePowerUpController : PowerUpControllerBase
{
    [SerializeField]
    private GameObject _drone;
    [SerializeField]
    private GameObject _explosion;
    [SerializeField]
    private TurretPowerUpBullet _missile;
    [SerializeField]
    private Transform _bulletStartPos;
    [SerializeField]
    private AudioSource _shotSource;
    [SerializeField]
    private GameObject _shootEffect;
    [SerializeField]
    private AnimationCurve _droneCurve;

    /// <summary>
    /// Used as the layer mask for the line-of-fire raycast in CheckIfTargetHittable, so only layers
    /// included by it can block or register a hit.
    /// </summary>
    public static readonly int FireIgnoreMask = -1061;

    /// <summary>
    /// Seconds spent in MoveToPosition before the main behaviour starts.
    /// </summary>
    [SerializeField]
    private float _delay = 3.0f;

    private UniqueId _cardId;
    private TankController _caster;
    private AttackCardData _attackCard;
    private GameTeam _team;
    private float _radius;
    private float _damage;
    private float _time;
    private short _casterId;
    private short _targetId;
    private TankController _target;
    private float _shootTimer;
    private short _id;
    private bool _shot;
    private bool _startBehavior;

    /// <summary>
    /// Server-side setup from the card. `_targetId` starts at -1, meaning no target. `_id` is
    /// passed to PowerUpHit and compared in OnPowerUpHiEvent, so clients react only to hits from
    /// this drone.
    /// </summary>
    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        AttackCardData attackCard = (AttackCardData)cardData;
        _cardId = attackCard.UniqueId;
        _caster = caster;
        _attackCard = attackCard;
        _team = caster.Team;
        _radius = attackCard.AreaRadius;
        _damage = attackCard.DamageMultiplier;
        _time = attackCard.Time;
        _casterId = caster.UserId;
        _targetId = -1;
        _id = id;
    }

    /// <summary>
    /// Caches the target's position while it exists, so aiming still has a point after the target
    /// object is destroyed.
    /// </summary>
    public Vector3 LastTargetPosition
    {
        get
        {
            if(_target)
            {
                _lastTargetPosition = _target.transform.position;
            }

            return _lastTargetPosition;
        }
    }

    private void Update()
    {
        // Both sides advance the timer locally, but on clients each deserialize overwrites it with
        // the server value.
        _timer += Time.deltaTime;
        if (!_startBehavior)
        {
            MoveToPosition();
            // MoveToPosition can set `_startBehavior` this same frame, in which case the main
            // behaviour runs immediately instead of waiting a frame.
            if (!_startBehavior)
                return;
        }

        if (isServer)
        {
            // The drone ends when its lifetime runs out or when the caster is gone or dead; only
            // the server destroys it.
            if (_timer >= _time || !_caster || !_caster.IsAlive)
            {
                SelfDestroy();
                return;
            }
        }

        if (!isServer)
        {
            Vector3 dir = _position - _drone.transform.position;
            // Moves 5 × deltaTime of the remaining gap each frame, so the drone eases in. At 60
            // fps that is about 8% of the gap per frame.
            _drone.transform.position += (dir.normalized * 5) * Time.deltaTime * dir.magnitude;

            if (_target)
            {
                Quaternion neededRot = Quaternion.LookRotation(LastTargetPosition - _drone.transform.position);
                _drone.transform.rotation = Quaternion.Slerp(_drone.transform.rotation, neededRot, Time.deltaTime * 5);
                // The server fires when its shoot timer reaches 1 and then resets it to 0. Clients
                // see the synced value, so the window above 0.9 marks a shot. `_shot` latches so
                // each window plays only one shot, and it clears once the timer drops back below
                // 0.9.
                if (_shootTimer > 0.9f)
                {
                    if (!_shot && _target.IsAlive)
                    {
                        // Called only for its side effect of setting `_hitPosition`, the end point
                        // of the missile visual; the result is ignored.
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
            else
            {
                if (!_caster)
                    return;

                // With no target, the drone gradually turns to face the same way as the caster.
                _drone.transform.forward = Vector3.Lerp(_drone.transform.forward, _caster.transform.forward, Time.deltaTime * 5);
            }
        }

        if (isServer)
        {
            if (_caster)
            {
                // Orbit point: caster position plus `_finalOffset`, 2 units ahead of the caster,
                // and shifted sideways by the curve sampled at the fraction of lifetime elapsed.
                // For example, `_timer` 5 of `_time` 10 samples the curve at 0.5.
                Vector3 dir = (_caster.transform.transform.position + _finalOffset + _caster.transform.forward * 2 + _caster.transform.right * _droneCurve.Evaluate(_timer / _time)) - _drone.transform.position;
                _drone.transform.position += (dir.normalized * 5) * Time.deltaTime * dir.magnitude;
                // `_position` is both the value sent to clients and the centre IsInsideArea
                // measures from.
                _position = _drone.transform.position;

                // A new target is searched for whenever there is none or it has died. -99 marks a
                // search that found nothing, while Reset uses -1.
                if (!_target || !_target.IsAlive)
                {
                    _target = FindTarget();
                    _targetId = _target ? _target.UserId : (short)-99;
                }
                
                if (_target)
                {
                    _shootTimer += Time.deltaTime;
                    // Fires at most once per second of lock. Reset runs after every attempt, fired
                    // or not, which clears the target so the next frame searches again.
                    if (_shootTimer >= 1)
                    {
                        if (_target.IsAlive && CheckIfTargetHittable(_target))
                        {
                            ShootTarget();
                        }

                        Reset();
                    }
                }
            }
            else
            {
                // Without a caster, targeting is cleared.
                Reset();
            }

            // Marked dirty every server frame, so the per-frame fields in OnSerialize are always
            // sent.
            SetDirtyBit(1);
        }
    }

    /// <summary>
    /// Entry glide: lerps from caster + `_startOffset` to the same orbit point used later, with t =
    /// `_timer` / 3, so the drone arrives at 3 s whatever `_delay` is (Lerp clamps t). Once
    /// `_timer` reaches `_delay`, it switches to the main behaviour and seeds `_position` from
    /// where the drone is.
    /// </summary>
    private void MoveToPosition()
    {
        if (_caster)
        {
            _drone.transform.position = Vector3.Lerp(_caster.transform.position + _startOffset, (_caster.transform.position + _finalOffset + _caster.transform.forward * 2 + _caster.transform.right * _droneCurve.Evaluate(_timer / _time)), _timer / 3);
            _drone.transform.forward = _caster.transform.forward;
        }
        if (_timer >= _delay)
        {
            _startBehavior = true;
            _position = _drone.transform.position;
        }
    }

    /// <summary>
    /// Client handler, subscribed in OnDeserialize. Only hits carrying this drone's id count; it
    /// sets the hit tank as the target and spawns an explosion on it.
    /// </summary>
    private void OnPowerUpHiEvent(short userId, short id)
    {
        if (id == _id)
        {
            TankController target = App.NetworkManager.SpawnedOnClient.Find(_ => _.UserId == userId);
            if (target != null)
            {
                _target = target;
                Instantiate(_explosion, target.transform.position, target.transform.rotation);
            }
        }
    }

    private void Reset()
    {
        _target = null;
        _targetId = -1;
        _shootTimer = 0;
    }

    /// <summary>
    /// On the server, applies the damage through PowerUpHit. On clients, only plays the missile
    /// toward `_hitPosition` over 0.3 s, plus the muzzle effect and sound.
    /// </summary>
    private void ShootTarget()
    {
        if(isServer)
        {
            if(_target && _target.IsAlive)
            {
                App.NetworkManager.PowerUpHit(_caster, _target, _damage, _id);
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
    /// Returns the first qualifying entry in SpawnedOnServer order, not the nearest. A qualifying
    /// tank is valid, alive, has no team or a different team from the caster, is inside the radius,
    /// has a clear line of fire and is not the caster. Clients always get null.
    /// </summary>
    private TankController FindTarget()
    {
        if (isServer)
        {
            List<TankNetworkManager.Client> tempList = App.NetworkManager.SpawnedOnServer.Values.ToList();
            tempList = tempList.FindAll(_ => _.isValid
                && _.TankController.IsAlive
                && (_.TankController.Team == GameTeam.None || _.TankController.Team != _caster.Team)
                && IsInsideArea(_.TankController) && _.TankController.IsAlive && CheckIfTargetHittable(_.TankController) && _.TankController != _caster);

            if (tempList.Count > 0 && tempList[0].TankController)
                return tempList[0].TankController;

            return null;
        }
        else
            return null;
    }

    private bool IsInsideArea(TankController controller)
    {
        if (controller == null || controller.transform == null || !controller.IsAlive)
            return false;

        // The drone's height is zeroed before measuring the distance to the tank.
        Vector3 pos = _position;
        pos.y = 0;
        var distVec = pos - controller.transform.position;
        var dist = distVec.magnitude;
        return dist <= _radius;
    }

    /// <summary>
    /// Casts up to 1000 units from the drone toward the target. It returns true when the first
    /// collider hit has a TankController in its parents, whichever tank that is. Any hit also
    /// updates `_hitPosition`.
    /// </summary>
    private bool CheckIfTargetHittable(TankController target)
    {
        Vector3 shotDir = (target.transform.position - _drone.transform.position).normalized;
        Vector3 firePosition = _drone.transform.position;
        RaycastHit hit;

        if(Physics.Raycast(firePosition, shotDir, out hit, 1000, FireIgnoreMask))
        {
            _hitPosition = hit.point;
            var tankController = hit.collider.GetComponentInParent<TankController>();
            return tankController != null;
        }

        return false;
    }

    /// <summary>
    /// The initial state adds the card-level fields once; the four following fields go out on every
    /// update. The write order must match OnDeserialize.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_time);
            writer.Write(_radius);
            writer.Write(_casterId);
            writer.Write(_cardId);
        }

        writer.Write(_position);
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
            _casterId = reader.ReadInt16();
            _cardId = reader.ReadUniqueId();

            // Subscribed once, with the initial state; it is removed in OnDestroy.
            App.NetworkManager.PowerUpHitEvent += OnPowerUpHiEvent;
        }

        // The caster lookup repeats on each update until the caster's tank exists on this client.
        // The energy icon is activated at that moment, only once.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);

            if (_caster)
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
        }

        _position = reader.ReadVector3();
        _targetId = reader.ReadInt16();
        _shootTimer = reader.ReadSingle();
        // The target is re-resolved from the synced id on every update, so -1 or -99 gives null
        // unless a tank has that UserId.
        _target = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _targetId);
        _timer = reader.ReadSingle();
    }

    private void SelfDestroy()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Unsubscribes only while the App and its network manager still exist.
        if (isClient && App.IsValid && App.NetworkManager != null)
        {
            App.NetworkManager.PowerUpHitEvent -= OnPowerUpHiEvent;
        }
    }
}
