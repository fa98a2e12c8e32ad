/*
 * Runs a networked homing mine. On the server it spawns three units ahead of its caster and picks
 * the nearest living enemy tank. It then follows a NavMesh path toward that tank and blows up when
 * any enemy comes within 3 units or when its lifetime runs out, damaging every enemy inside the
 * blast radius. Each server frame marks the object dirty, so OnSerialize pushes the target id,
 * timer, position, heading and explode flag. Clients read these in OnDeserialize, resolve caster
 * and target by user id, and ease their copy of the model toward the received position. Activate
 * must set caster, lifetime and radius before the first server Update, or a zero lifetime triggers
 * an immediate explosion.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;

public class SeekerPowerUpController : PowerUpControllerBase 
{
    #region VARIABLES

    [SerializeField]
    private GameObject _seeker;

    [SerializeField]
    private GameObject _seekerModel;

    [SerializeField]
    private GameObject _explosion;

    [SerializeField]
    private AudioSource _landingSource;

    [SerializeField]
    private LayerMask _tankLayer;

    #endregion

    #region PRIVATE

    private short _id;

    private TankController _caster;

    private float _time;

    private float _damageMultiplier;

    private UniqueId _cardId;

    /// <summary>
    /// Current chase speed in units per second. It starts at 5 and Update raises it by 5 per second
    /// up to 15, so it reaches full speed after 2 seconds of chasing.
    /// </summary>
    private float _speed = 5f;

    private short _casterId;

    /// <summary>
    /// NavMesh corners leading to the target, with _current indexing the next corner and _moving
    /// true while corners remain. An empty path never replaces the previous one.
    /// </summary>
    private Vector3[] _points;
    /// <summary>
    /// Replicated position of the model. Activate starts it, and _finalPosition, three units ahead
    /// of the caster; the server then copies the model position into it on each chasing frame.
    /// </summary>
    private Vector3 _position;
    private Vector3 _finalPosition;
    private Vector3 _forward;
    private int _current;

    private bool _moving;

    /// <summary>
    /// User id of the current target as sent to clients, or -99 when no enemy is available.
    /// </summary>
    private short _targetId;

    private TankController _target;

    /// <summary>
    /// Seconds since the path was last recalculated while chasing; it is reset every 0.5 seconds.
    /// </summary>
    private float _seekTimer;

    /// <summary>
    /// Set once the proximity check has fired. It stops further explosions and client easing, and
    /// it is replicated on every update.
    /// </summary>
    private bool _explode;

    private float _radius;
    #endregion

    #region PUBLIC METHODS

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var data = (AttackCardData) cardData;

        _id = id;

        _caster = caster;
        _casterId = _caster.UserId;

        _time = data.Time;
        _damageMultiplier = data.DamageMultiplier;
        _cardId = data.UniqueId;

        // The spawn point is three units in front of the caster along its facing. _finalPosition
        // keeps this value for the initial state sent to clients.
        this._position = this._finalPosition = _caster.transform.position + _caster.transform.forward*3f;
        _radius = data.AreaRadius;
    }

    #endregion

    #region UNITY METHODS

    private void Update()
    {
        _timer += Time.deltaTime;

        // Lifetime expiry is decided only by the server, by comparing the elapsed timer with the
        // card time.
        if (isServer && _timer >= _time && !_explode)
        {
            Explode();
            return;
        }

        // Clients close a fraction of the remaining gap each frame. Normalized times magnitude is
        // the gap itself, so the model moves 5*deltaTime of it, for example 10 percent at
        // deltaTime 0.02, which smooths out sparse network updates.
        if (!isServer && _target && !_explode)
        {
            var vel = _position - _seeker.transform.position;
            _seeker.transform.position += vel.normalized * 5f * Time.deltaTime * vel.magnitude;
            _seeker.transform.forward = Vector3.Lerp(_seeker.transform.forward, _forward, Time.deltaTime * 10f);
        }

        // Everything below is server-only chase logic, and it stops once the mine has exploded or
        // the caster no longer exists.
        if (!isServer || _explode || !_caster)
            return;

        // Proximity detonation is tested before moving, using the same enemy filter as FindTarget.
        CheckExplode();

        //Find target
        if (!_target || !_target.IsAlive)
        {
            _target = FindTarget();
            _targetId = _target ? _target.UserId : (short) -99;

            //Find path
            MoveToTarget();
        }

        if (_target)
        {
            _seekTimer += Time.deltaTime;
            // Every half second the path is rebuilt from the current model position, so a moving
            // target keeps being followed.
            if (_seekTimer >= 0.5f)
            {
                FindTarget();
                MoveToTarget();
                _seekTimer = 0f;
            }

            // A corner counts as reached within 1 unit. After the last corner, _moving becomes
            // false and the heading below switches to the target itself.
            if (_points != null && _points.Count() > _current && Vector3.Distance(_points[_current], _seeker.transform.position) < 1f)
            {
                _current++;

                if (_current > _points.Length - 1)
                {
                    _moving = false;
                }
            }

            // When not following a path, the heading points straight from the mine to the
            // target.
            var heading = _moving ? _points[_current] - _seeker.transform.position : _target.transform.position - _seeker.transform.position;
            var dir = heading.normalized;

            // Step length is speed times deltaTime times the heading length capped at 1, so the
            // model slows inside the last unit before a corner or target. For example, speed 10,
            // heading 0.5 and deltaTime 0.02 give a step of 0.1 units.
            _speed = Mathf.Min(15f, _speed + 5f * Time.deltaTime);
            _seeker.transform.position += dir * _speed * Time.deltaTime * Mathf.Min(heading.magnitude, 1f);
            _seeker.transform.forward = Vector3.Lerp(_seeker.transform.forward, dir, Time.deltaTime * 10f);

            // Copied after moving so the next serialization carries this frame's result.
            _position = _seeker.transform.position;
            _forward = _seeker.transform.forward;
        }

        // Every server frame that reaches this line marks the object dirty, including frames
        // without a target, so clients keep receiving the timer.
        SetDirtyBit(1);
    }

    #endregion

    #region PRIVATE

    private void MoveToTarget()
    {
        if (_target != null)
        {
            RecalculatePath();
        }
    }

    private void RecalculatePath()
    {
        var path = new NavMeshPath();
        // The path runs from the model's current position to the target over all areas. When
        // CalculatePath returns false, the previous corners stay in use.
        var complete = NavMesh.CalculatePath(_seeker.transform.position, _target.transform.position, NavMesh.AllAreas, path);
        if (complete)
        {
            FollowPath(path.corners);
        }
    }

    private void FollowPath(Vector3[] points)
    {
        if (points.Length > 0)
        {
            _points = points;
            _current = 0;
            _moving = true;
        }
    }

    private void Explode()
    {
        if (isServer)
        {
            if (_caster)
            {
                // Damages every valid tank that is on team None or on a different team from the
                // caster, excluding the caster, and that lies inside _radius. The object is
                // destroyed even when the caster is gone and nobody is hit.
                var clients = App.NetworkManager.SpawnedOnServer.Values.ToList();
                clients = clients.FindAll(x => x.isValid && (x.TankController.Team == TankNetwork.GameTeam.None || x.TankController.Team != _caster.Team) && x.TankController != _caster);
                foreach (var client in clients)
                {
                    if (IsInsideArea(client.TankController))
                    {
                        App.NetworkManager.PowerUpHit(_caster, client.TankController, _damageMultiplier, _id);
                    }
                }
            }

            SelfDestroy();
        }
    }

    private void SelfDestroy()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// On clients, the explosion effect is switched on and detached from this object as it is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (isClient)
        {
            _explosion.SetActive(true);
            _explosion.transform.SetParent(null);
        }
    }

    /// <summary>
    /// Returns the nearest living enemy by straight-line distance from the model, not by path
    /// length; a tank on team None counts as an enemy of everyone. Returns null when no tank
    /// qualifies.
    /// </summary>
    private TankController FindTarget()
    {
        TankController controller = null;
        var distance = float.PositiveInfinity;
        var clients = App.NetworkManager.SpawnedOnServer.Values.ToList();
        foreach (var client in clients)
        {
            if (client.isValid && client.TankController.IsAlive)
            {
                if ((client.TankController.Team == TankNetwork.GameTeam.None || client.TankController.Team != _caster.Team) && client.TankController != _caster)
                {
                    var newDistance = (_seeker.transform.position - client.TankController.transform.position).magnitude;
                    if (distance > newDistance)
                    {
                        distance = newDistance;
                        controller = client.TankController;
                    }
                }
            }
        }

        return controller;
    }

    /// <summary>
    /// The initial state carries the fixed setup values and every update carries the changing ones.
    /// The write order must match OnDeserialize read for read.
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
        writer.Write(_timer);
        writer.Write(_position);
        writer.Write(_forward);
        writer.Write(_explode);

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
        }

        // The caster lookup is retried on each update until that tank exists on the client. The
        // energy icon and ally icon are then created once.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);

            if (_caster)
            {
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);

                //Icon for allies
                App.NetworkManager.CreatePowerUpIcon(App.NetworkManager.GetPowerUpCardData(_cardId), _caster, _seeker.transform);
            }
        }

        _targetId = reader.ReadInt16();
        _timer = reader.ReadSingle();
        _position = reader.ReadVector3();
        _forward = reader.ReadVector3();
        // The target is re-resolved from the id on every update. An id with no matching tank gives
        // null, which stops client easing.
        _target = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _targetId);
        _explode = reader.ReadBoolean();
    }

    /// <summary>
    /// The boundary is inclusive and measured between object origins: with radius 5, a tank exactly
    /// 5 units away is hit. Dead or missing tanks never are.
    /// </summary>
    private bool IsInsideArea(TankController controller)
    {
        if (!controller || controller.transform == null || !controller.IsAlive)
            return false;

        var dir = _seeker.transform.position - controller.transform.position;
        var distance = dir.magnitude;

        return distance <= _radius;
    }

    private void CheckExplode()
    {
        var clients = App.NetworkManager.SpawnedOnServer.Values.ToList();
        clients = clients.FindAll(x => x.isValid && x.TankController.IsAlive && (x.TankController.Team == TankNetwork.GameTeam.None || x.TankController.Team != _caster.Team) && x.TankController != _caster);

        foreach (var client in clients)
        {
            var dir = client.TankController.transform.position - _seeker.transform.position;

            // Any living enemy closer than 3 units triggers the blast at once, and the return ends
            // the check after the first match.
            if (dir.magnitude < 3f)
            {
                Explode();
                _explode = true;
                return;
            }
        }
    }

    #endregion
}
