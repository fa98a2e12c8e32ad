/*
 * Drives a computer-controlled tank in capture-the-flag by filling the same UserInput a player
 * would. Start finds the team's and the enemy's flags and replans whenever either flag changes
 * state. MoveToRandomTarget picks a destination from the flag states, MoveToTarget asks the
 * NavMesh for a path, and FollowPath stores its corners. Each frame Process steers toward the
 * current corner and LookForOponents aims and decides whether to fire. FixedUpdate then stamps a
 * tick, gates firing through ApplyFireDelay and hands a clone of the input to the Controllable.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;
using TankNetwork;
using Team = TankNetwork.GameTeam;

public partial class AIControllerCTF : Controller
{
    /// <summary>
    /// Enemies farther than this are never searched for; minus _keepMovingTolerance it also gives
    /// the distance at which the tank stops to fight.
    /// </summary>
    protected float _visibilityDistance = 60;
    protected float _keepMovingTolerance = 20;

    /// <summary>
    /// Bounds for the random speed factor drawn on each replan and for the random multiplier of
    /// reload time between shots; SetDificult replaces both.
    /// </summary>
    protected RangeAttribute _speedLimits = new RangeAttribute(0.5f, 0.9f);
    protected RangeAttribute _fireRateDelay = new RangeAttribute(1f, 1.2f);
    protected float _speed = 1;

    /// <summary>
    /// Minimum forward distance of an enemy along the aim for it to count as seen; Process sets it
    /// back to 1/2 whenever the tank is moving.
    /// </summary>
    float _seeAngle = 1 / 2f;
    /// <summary>
    /// Seconds since the last replan or sighting; Process replans once it passes 2.
    /// </summary>
    float _elapsedTarget = 0;

    int _tick = 0;
    UserInput _input;
    Dictionary<int, TankNetworkManager.Client> _clients;
    protected TankNetworkManager _networkManager;
    TankController _controller;

    float _turretRotation = 0;
    Vector2 _direction;
    bool _fireState = false;
    int _current;

    bool _moving = false;
    float _fireDelay = 0;
    float _stopMovingAtDistance;

    float _fireTimer = 0;
    bool _readyToFire = false;

    TankController _trackingTank;

    CaptureTheFlagController _ctfController;
    FlagController _teamFlag;
    FlagController _enemyFlag;

    void Start()
    {
        _input = new UserInput();
        _elapsedTarget = 0;
        _speed = 1;
        _fireDelay = 0;

        _networkManager = App.NetworkManager;
        _controller = GetComponent<TankController>();
        _controller.EventHitReceived = OnReceiveHit;

        _clients = _networkManager.SpawnedOnServer;

        _ctfController = Utils.FindTypeTag<CaptureTheFlagController>();

        // Team A owns FlagA; every other team value is treated as owning FlagB.
        if (_controller.Team == Team.A)
        {
            _teamFlag = _ctfController.FlagA;
            _enemyFlag = _ctfController.FlagB;
        }
        else
        {
            _teamFlag = _ctfController.FlagB;
            _enemyFlag = _ctfController.FlagA;
        }

        _teamFlag.EventStateChanged += MoveToRandomTarget;
        _enemyFlag.EventStateChanged += MoveToRandomTarget;

        MoveToRandomTarget();
    }

    /// <summary>
    /// Each preset sets visibility and keep-moving tolerance equal, so the stop distance in
    /// LookForOponents becomes 0 and the tank keeps driving while it fights. A value not listed
    /// leaves the current settings.
    /// </summary>
    public void SetDificult(AIController.Dificult dificult)
    {
        switch (dificult)
        {
            case AIController.Dificult.Easy:
                _visibilityDistance = 40;
                _keepMovingTolerance = 40;
                _speedLimits = new RangeAttribute(0.4f, 0.7f);
                _fireRateDelay = new RangeAttribute(1.7f, 2f);
                break;
            case AIController.Dificult.Medium:
                _visibilityDistance = 50;
                _keepMovingTolerance = 50;
                _speedLimits = new RangeAttribute(0.4f, 0.9f);
                _fireRateDelay = new RangeAttribute(1.2f, 1.5f);
                break;
            case AIController.Dificult.Hard:
                _visibilityDistance = 60f;
                _keepMovingTolerance = 60f;
                _speedLimits = new RangeAttribute(0.7f, 1f);
                _fireRateDelay = new RangeAttribute(1.1f, 1.3f);
                break;
        }
    }

    /// <summary>
    /// Unless this tank carries the enemy flag, a hit sends it toward the shooter and lowers the
    /// sight threshold to 0, so any enemy ahead counts as seen until Process restores 1/2 while
    /// moving.
    /// </summary>
    void OnReceiveHit(TankController controller, TankController.TankArea area)
    {
        if (_enemyFlag != null && _enemyFlag.State == FlagController.FlagState.Stolen && _enemyFlag.CapturedBy == _controller)
        {
            return;
        }

        MoveToTarget(controller.transform.position);
        _seeAngle = 0;
    }

    /// <summary>
    /// Any collision discards the current path and replans.
    /// </summary>
    void OnCollisionEnter()
    {
        MoveToRandomTarget();
    }

    protected override void Process()
    {
        _elapsedTarget += Time.deltaTime;
        if (_elapsedTarget > 2)
        {
            _elapsedTarget = 0;
            MoveToRandomTarget();
        }

        if (_moving)
        {
            _seeAngle = 1 / 2f;

            // A corner counts as reached within 3 units; after the last corner the tank stops and
            // immediately replans.
            float distance = Vector3.Distance(_points[_current], transform.position);
            if (distance < 3)
            {
                _current++;
                if (_current > _points.Length - 1)
                {
                    _moving = false;
                    MoveToRandomTarget();
                }
            }

            if (_moving)
            {
                // The drive direction is given relative to the turret: the difference of the
                // signed hull-to-corner angle and the signed hull-to-turret angle rotates
                // Vector2.up. A corner 30 degrees off the hull, with the turret turned the same 30
                // degrees, gives straight up. The turret angle used here is the one left by the
                // previous LookForOponents call.
                Vector3 delta = _points[_current] - transform.position;

                Vector2 up = new Vector2(transform.forward.x, transform.forward.z);

                Vector3 turretUp = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
                Vector2 turret = new Vector2(turretUp.x, turretUp.z);

                Vector3 turretSide = Vector3.Cross(turretUp, transform.forward);
                float turretOffset = Vector2.Angle(turret, up) * Mathf.Sign(turretSide.y);

                Vector3 side = Vector3.Cross(delta, transform.forward);
                float directionOffset = Vector2.Angle(up, new Vector2(delta.x, delta.z)) * Mathf.Sign(side.y);

                var normalized = Rotate2D(Vector2.up, Mathf.Deg2Rad * (directionOffset - turretOffset));

                _direction = normalized;
            }
        }
        else
        {
            // With no path the tank stands still but still aims and fires.
            _direction = Vector3.zero;
        }

        LookForOponents();

        _input.direction = _direction * _speed;
        _input.turretAngle = _turretRotation;
        _input.fire = _fireState;
    }

    /// <summary>
    /// Runs once per physics step. Time accumulates until the random delay has passed, and then one
    /// shot goes through when fire is requested and CanFire allows it. Each shot draws a new delay:
    /// Hard (1.1 to 1.3) with a reload time of 2 waits 2.2 to 2.6 seconds. The delay starts at 0,
    /// so the first shot is ready after one step.
    /// </summary>
    bool ApplyFireDelay(bool state)
    {
        _fireTimer += Time.fixedDeltaTime;
        if (_fireTimer > _fireDelay)
        {
            _readyToFire = true;
        }

        bool shouldFire = (state && _readyToFire && _controller.CanFire);
        if (shouldFire)
        {
            _readyToFire = false;
            _fireTimer = 0;

            _fireDelay = UnityEngine.Random.Range(_fireRateDelay.min * _controller.Tank.CurrentAttributes.ReloadTime, _fireRateDelay.max * _controller.Tank.CurrentAttributes.ReloadTime);
        }

        return shouldFire;
    }

    /// <summary>
    /// Picks the nearest living, valid enemy within range that the turret can hit. When the rules
    /// are not team-based, any other tank counts as an enemy. Unless all is true, the enemy must
    /// also lie ahead of the hull. The aim first resets to the hull heading, so with no target the
    /// turret faces forward and fire stays off.
    /// </summary>
    bool LookForOponents(bool all = false)
    {
        _turretRotation = transform.rotation.eulerAngles.y;
        _fireState = false;

        TankController target = null;
        float distanceTarget = float.PositiveInfinity;

        var position = transform.position;

        TankController tankCapturingMyFlag = null;
        if (_teamFlag.State == FlagController.FlagState.Stolen)
        {
            tankCapturingMyFlag = _teamFlag.CapturedBy;
        }

        foreach (var keyvalue in _clients)
        {
            if (keyvalue.Value == null)
                continue;

            TankController other = keyvalue.Value.TankController;
            if (keyvalue.Value.isValid &&
                other.IsAlive &&
                other != _controller &&
                (!_networkManager.GameRules.isTeams || other.Team != _controller.Team))
            {
                var otherPosition = other.transform.position;
                var distance = Vector3.Distance(position, otherPosition);
                if (distance < _visibilityDistance && distance < distanceTarget)
                {
                    // While our flag is stolen, once the flag carrier is the best candidate no
                    // closer tank replaces it.
                    if (tankCapturingMyFlag == null || target != tankCapturingMyFlag)
                    {
                        var delta = otherPosition - position;
                        var needToSee = true;
                        if (!all)
                        {
                            var lookAt = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
                            // The vector to the enemy is not normalized, so this is its distance
                            // along the aim in world units.
                            needToSee = Vector3.Dot(delta, lookAt) > _seeAngle;
                        }

                        if (needToSee && _controller.FireHitsTank(delta))
                        {
                            target = other;
                            distanceTarget = distance;
                        }
                    }
                }
            }
        }

        // If the search finds nothing, the bot keeps shooting at the previous target while it
        // lives and can still be hit, even when it is out of range or behind.
        if (target == null && _trackingTank != null && _trackingTank.IsAlive && _controller.FireHitsTank(_trackingTank.transform.position - transform.position))
        {
            target = _trackingTank;
        }
        if (target != null)
        {
            // The tracked tank stays the target while it lives and has less Energy than the new
            // one: tracked at 20 Energy and new at 50 keeps the tracked tank.
            if (_trackingTank != null && _trackingTank != target && _trackingTank.IsAlive && _trackingTank.Energy < target.Energy)
            {
                target = _trackingTank;
            }
            else
            {
                _trackingTank = target;
            }

            // With the defaults 60 - 20 = 40, an enemy 30 units away, or a destination that close,
            // halts the tank; one 45 away does not. Once false, _moving stays false until a new
            // path is set.
            var tolerance = _visibilityDistance - _keepMovingTolerance;
            var distance = Vector3.Distance(transform.position, target.transform.position);
            _moving = _moving && distance > tolerance && Vector3.Distance(transform.position, _target) > tolerance;
            // Restart the 2-second timer, so a new target is planned 2 seconds after the last
            // sighting.
            _elapsedTarget = 0;

            var delta = target.transform.position - position;
            _turretRotation = Quaternion.LookRotation(delta).eulerAngles.y;
            // Fires only once the real turret is within 15 degrees of the aim; the difference is
            // taken across the 0/360 wrap.
            _fireState = Mathf.Abs(Mathf.DeltaAngle(_controller.Turret.rotation.eulerAngles.y, _turretRotation)) < 15;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Decides by flag state. The carrier of the enemy flag takes it to its Objective. With our
    /// flag home and theirs free, the bot attacks their flag. With ours away and theirs free, it
    /// goes to the nearer flag. With ours away and theirs held by another tank, it chases our flag.
    /// Otherwise it goes to a spawn point of the team whose flag is nearer. Nothing happens until
    /// both flags and the TankController exist.
    /// </summary>
    protected virtual void MoveToRandomTarget()
    {
        if (_teamFlag != null && _enemyFlag != null && _controller)
        {
            bool _inSpawn = _teamFlag.State == FlagController.FlagState.InSpawn;
            bool _stolen = _enemyFlag.State == FlagController.FlagState.Stolen;

            float distanceToTeamFlag = (_controller.transform.position - _teamFlag.transform.position).magnitude;
            float distanceToEnemyFlag = (_controller.transform.position - _enemyFlag.transform.position).magnitude;

            if (_stolen && _enemyFlag.CapturedBy == _controller)
            {
                MoveToTarget(_enemyFlag.Objective.position);
            }
            else if (_inSpawn && !_stolen)
            {
                MoveToTarget(_enemyFlag.transform.position);
            }
            else if (!_inSpawn && !_stolen)
            {
                MoveToTarget(distanceToTeamFlag < distanceToEnemyFlag ? _teamFlag.transform.position : _enemyFlag.transform.position);
            }
            else if (!_inSpawn && _stolen)
            {
                MoveToTarget(_teamFlag.transform.position);
            }
            else
            {
                MoveToTarget(distanceToTeamFlag < distanceToEnemyFlag ? _networkManager.SelectSpawnPoint(_teamFlag.Team).position : _networkManager.SelectSpawnPoint(_enemyFlag.Team).position);
            }
            

            _speed = UnityEngine.Random.Range(_speedLimits.min, _speedLimits.max);
        }
    }

    protected void MoveToTarget(Vector3 target)
    {
        _target = target;
        RecalculatePath();
    }

    /// <summary>
    /// A failed NavMesh query leaves the old path and _moving unchanged.
    /// </summary>
    void RecalculatePath()
    {
        var path = new NavMeshPath();
        if (NavMesh.CalculatePath(transform.position, _target, NavMesh.AllAreas, path))
        {
            FollowPath(path.corners);
        }
    }

    /// <summary>
    /// Rotates v counterclockwise by angle radians; Rotate2D((0,1), pi/2) gives (-1, 0).
    /// </summary>
    public Vector2 Rotate2D(Vector2 v, float angle)
    {
        float sinus = Mathf.Sin(angle);
        float cosinus = Mathf.Cos(angle);
        float vx = v.x;
        float vy = v.y;

        return new Vector2(cosinus * vx - sinus * vy, cosinus * vy + sinus * vx);
    }

    /// <summary>
    /// An empty corner list keeps the previous path.
    /// </summary>
    void FollowPath(Vector3[] points)
    {
        if (points.Length > 0)
        {
            _points = points;
            _current = 0;
            _moving = true;
        }
    }

    void FixedUpdate()
    {
        // Input goes out once per physics step with an increasing tick; fire passes the reload
        // gate here, not in Process.
        _input.tick = _tick++;
        _input.fire = ApplyFireDelay(_input.fire);
        _controllable.RegisterNetworkInput(_input.Clone() as UserInput);
    }

    void OnDrawGizmos()
    {
        if (_points != null)
        {
            if (_current < _points.Length)
            {
                Gizmos.DrawWireSphere(_points[_current], 1);
            }
        }
    }
}
