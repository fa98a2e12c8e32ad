/*
 * Runs a helicopter air-strike power-up that flies in, attacks tanks inside a circular area, then
 * flies back. The server picks targets, applies damage and ends the effect. Clients animate the
 * flight and fire cosmetic missiles. Both sides share one `_timer`, which counts through three
 * phases: approach until `_delay`, attack until `_time`, and return until `_time + _delay`.
 * Activate must run on the server before the object is spawned. Clients are set up through the
 * first OnDeserialize, which also subscribes to hit events. After that, every serialized update
 * carries the target id, the shoot timer and the phase timer.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.Networking;

public class HelicopterPowerUpController : PowerUpControllerBase
{
    [SerializeField] private GameObject _helicopter;
    [SerializeField] private GameObject _explosion;
    [SerializeField] private GameObject _area;
    [SerializeField] private HelicopterBullet _missile;

    [SerializeField] private Transform _bulletStartPos;
    [SerializeField] private Transform _startPositionTransform;
    [SerializeField] private GameObject _flare;
    [SerializeField] private AudioSource _audioSource;

    /// <summary>
    /// Point the helicopter turns toward on clients: the area marker while approaching, a hit tank
    /// after a hit event, and the start transform while leaving; null stops all turning.
    /// </summary>
    private Transform _lookAtTarget;

    /// <summary>
    /// Seconds since the last server shot, reset to zero after each shot cycle; it is also written
    /// manually in OnSerialize so clients can time missile visuals from it.
    /// </summary>
    [SyncVar]
    private float _shootTimer;

    private TankController _target;
    private bool _startBehavior;
    private float _delay;
    private float _radius;
    private float _damage;
    private float _time;
    private TankController _caster;
    private AnimationCurve _easyInEasyOut;
    private AnimationCurve _easyInEasyOutFrom;
    private short _id;
    private Vector3 _position;
    private Vector3 _startPosition;

    private UniqueId _cardId;
    private short _casterId;
    private short _targetId;

    /// <summary>
    /// Client latch so each shot cycle fires one missile: set once the synced shoot timer passes
    /// 0.5, cleared after the server resets it to zero.
    /// </summary>
    private bool _shot;

    /// <summary>
    /// Server-side setup: cardData must be an AttackCardData or the cast throws, and caster must be
    /// non-null because its UserId is read at once.
    /// </summary>
    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var attackCard = (AttackCardData)cardData;
        _cardId = attackCard.UniqueId;
        _radius = attackCard.AreaRadius;
        _damage = attackCard.DamageMultiplier;
        _time = attackCard.Time;
        _caster = caster;
        _casterId = caster.UserId;
        _position = position;
        _lookAtTarget = _area.transform;
        _delay = attackCard.AnimDelay;
        _id = id;
    }

    private void Update()
    {
        if (this.isClient && _lookAtTarget != null)
        {
            // Turns gradually toward the look-at point at a rate scaled by frame time; the next
            // line then pins the pitch to 15 degrees.
            var targetRotation = Quaternion.LookRotation(_lookAtTarget.position - _helicopter.transform.position);
            _helicopter.transform.rotation = Quaternion.Slerp(_helicopter.transform.rotation, targetRotation, Time.deltaTime * 1f);
            _helicopter.transform.eulerAngles = new Vector3(15, _helicopter.transform.eulerAngles.y, _helicopter.transform.eulerAngles.z);
        }

        // Elapsed seconds since spawn, shared across all three phases, so the attack ends when the
        // total time reaches `_time`, not `_time` after the approach.
        _timer += Time.deltaTime;

        // Approach phase: MoveToPosition sets `_startBehavior` once `_timer` reaches `_delay`;
        // until then the attack and return logic is skipped.
        if (!_startBehavior)
        {
            MoveToPosition();
            if (!_startBehavior)
            {
                return;
            }
        }


        if (_timer < _time)
        {

            if (isServer)
            {
                // if caster exists
                if (_caster)
                {
                    // A target is looked up only when none is held; Reset clears it after every
                    // shot cycle, so each second a fresh target from the area is chosen.
                    if (!_target)
                    {
                        _target = FindTarget();
                        _targetId = _target ? _target.UserId : (short)-1;
                    }
                    
                    if (_target)
                    {
                        _shootTimer += Time.deltaTime;
                        // One shot per second of holding a target: damage is applied only if the
                        // target is still alive, but the cycle resets either way.
                        if (_shootTimer >= 1f)
                        {
                            if (_target.IsAlive)
                            {
                                ShootTarget();
                            }
                            Reset();
                        }
                    }
                }
                else
                {
                    // With the caster gone, pushing `_timer` to `_time` ends the attack phase so
                    // the next frame starts the return flight.
                    Reset();
                    _timer = _time;
                }
                // Marked dirty every server frame so target id, shoot timer and phase timer are
                // resent at the network send interval.
                this.SetDirtyBit(1u);
            }
            else
            {
                // Drifts sideways during the attack; the return curve is rebuilt each frame from
                // the start z to the current z over `_delay`, so the return starts from wherever
                // the helicopter has drifted to.
                _helicopter.transform.Translate(Vector3.right * Time.deltaTime * 5);
                _easyInEasyOutFrom = AnimationCurve.EaseInOut(0, _startPosition.z, _delay, _helicopter.transform.position.z);

                if (_shootTimer > 0.5f)
                {
                    if (!_shot && _target && _target.IsAlive)
                    {
                        ShootTarget();
                    }
                    _shot = true;
                }
                else
                {
                    _shot = false;
                }
            }
        }
        else
        {
            // Return phase: the helicopter turns back toward the start transform while
            // MoveFromPosition moves it.
            _lookAtTarget = _startPositionTransform;
            MoveFromPosition();
        }
    }

    private void Reset()
    {
        _target = null;
        _targetId = -1;
        _lookAtTarget = null;
        _shootTimer = 0f;
    }

    private TankController FindTarget()
    {
        // Returns the first tank in SpawnedOnServer order that is valid, alive, inside the radius,
        // not the caster, and either teamless or on another team than the caster; otherwise
        // returns null.
        if (isServer)
        {
            List <TankNetworkManager.Client> clientlist = App.NetworkManager.SpawnedOnServer.Values.ToList();
            clientlist = clientlist.FindAll(
                           delegate (TankNetworkManager.Client x)
                           {
                               return x.isValid
                                        && (x.TankController.Team == TankNetwork.GameTeam.None || x.TankController.Team != _caster.Team)
                                        && (IsInsideArea(x.TankController) && x.TankController.IsAlive) 
                                        && x.TankController != _caster;
                           }
                       );
            if (clientlist.Count > 0 && clientlist[0].TankController)
            {
                return clientlist[0].TankController;
            }
        }
        return null;
    }

    /// <summary>
    /// On the server a shot means damage through PowerUpHit; on clients it only plays a sound and
    /// launches a missile visual at the target.
    /// </summary>
    private void ShootTarget()
    {
        if (isServer)
        {
            _shootTimer = 0f;
            if (_target && _target.IsAlive)
            {
                App.NetworkManager.PowerUpHit(_caster, _target, _damage, _id);
            }
        }
        else
        {
            if (_target && _caster)
            {
                _audioSource.Play();
                _missile.StartBullet(_bulletStartPos.position, _target.transform, _bulletStartPos.forward, 0.5f);
            }
        }

    }

    /// <summary>
    /// Eases the helicopter's z from its start z to the target z over `_delay` seconds on clients;
    /// the curve is built in the first OnDeserialize.
    /// </summary>
    private void MoveToPosition()
    {
        if (this.isClient)
        {
            var easyInEasyOutPos = _easyInEasyOut.Evaluate(_timer);
            _helicopter.transform.position = new Vector3(_helicopter.transform.position.x, _helicopter.transform.position.y, easyInEasyOutPos);
        }

        if (_timer >= _delay)
        {
            _startBehavior = true;
            if (this.isClient)
            {
                _flare.SetActive(false);
            }
        }
    }

    private void MoveFromPosition()
    {
        if (isClient)
        {
            _area.SetActive(false);

            if (_easyInEasyOutFrom != null)
            {
                // The argument runs backward from `_delay` to 0 as the return proceeds, so the
                // rebuilt curve plays in reverse. Example: with `_time` 10 and `_delay` 2, timer
                // 10 gives 2 (current z), 11 gives 1, and 12 gives 0 (start z).
                var easyInEasyOutPos = _easyInEasyOutFrom.Evaluate((_timer - _time - _delay) * -1);
                _helicopter.transform.position = new Vector3(_helicopter.transform.position.x, _helicopter.transform.position.y, easyInEasyOutPos);
            }
        }
        else if (_timer >= _delay + _time)
        {
            // Only a non-client instance removes the object, once the return flight of `_delay`
            // seconds has elapsed after `_time`.
            SelfDestroy();
        }
    }

    private void SelfDestroy()
    {
        Destroy(this.gameObject);
    }

    private void OnDestroy()
    {
        // Unsubscribes from the hit event that OnDeserialize subscribed to, but only while the App
        // singleton and its network manager still exist.
        if (Framework.Singleton<App>.IsValid && App.NetworkManager != null)
        {
            App.NetworkManager.PowerUpHitEvent -= OnPowerUpHiEvent;
        }
    }
    
    private bool IsInsideArea(TankController controller)
    {
        if (!controller || controller.transform == null || !controller.IsAlive)
        {
            return false;
        }
        // Distance is measured from this object, which sits at the chosen strike position.
        // Example: radius 5 and an offset of (3, 0, 4) gives 5, which counts as inside.
        Vector3 centerPointer = (transform.position) - (controller.transform.position);
        float distanceToCenter = centerPointer.magnitude;
        return distanceToCenter <= _radius;
    }

    private void OnPowerUpHiEvent(short userId, short id)
    {
        // Hit events carry the spawn id, so only the helicopter that caused the hit reacts: it
        // turns toward the tank and spawns an explosion there.
        if (id == _id)
        {
            var tankHit = App.NetworkManager.SpawnedOnClient.Find(x => x.UserId == userId);
            if (tankHit != null)
            {
                _target = tankHit;
                _lookAtTarget = _target.transform;
                Instantiate(_explosion, tankHit.transform.position, tankHit.transform.rotation);
            }
        }
    }

    /// <summary>
    /// The initial state holds the fixed strike setup; every message then appends target id, shoot
    /// timer and timer, and OnDeserialize must read them in this same order.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_time);
            writer.Write(_radius);
            writer.Write(_position);
            writer.Write(_casterId);
            writer.Write(_cardId);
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
            _position = reader.ReadVector3();
            _casterId = reader.ReadInt16();
            _cardId = reader.ReadUniqueId();

            // Clients derive the approach duration from the card asset rather than receiving it,
            // then record the prefab's start position for both the approach and return curves.
            _delay = ((AttackCardData)App.NetworkManager.GetPowerUpCardData(_cardId)).AnimDelay;
            _startPosition = _helicopter.transform.position;
            _startPositionTransform.position = _startPosition;
            // The area marker is scaled to the strike diameter: a radius of 3 gives a 6 by 5 by 6
            // scale.
            _area.transform.localScale = new Vector3(_radius * 2, 5, _radius * 2);
            _easyInEasyOut = AnimationCurve.EaseInOut(0, _startPosition.z, _delay, _position.z);

            App.NetworkManager.PowerUpHitEvent += OnPowerUpHiEvent;

            _lookAtTarget = _area.transform;
            _flare.transform.position = _area.transform.position;
            _flare.SetActive(true);
        }

        // The caster is resolved on each update until it is found, and its icons are created
        // exactly once.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)
            {
                App.NetworkManager.CreatePowerUpIcon(App.NetworkManager.GetPowerUpCardData(_cardId), _caster, _helicopter.transform);
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            } 
        }

        _targetId = reader.ReadInt16();
        _shootTimer = reader.ReadSingle();
        // Target is re-resolved from the synced id every update; an id of -1 leaves it null unless
        // a tank has that UserId.
        _target = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _targetId);
        _timer = reader.ReadSingle();
    }

}
