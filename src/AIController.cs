/*
 * Drives a computer-controlled tank by filling one UserInput and submitting a copy of it at every
 * physics step. Process, the override of the Controller step, follows a NavMesh path toward nearby
 * loot or a spawn point, turns the heading into a stick direction relative to the turret, scans
 * for an opponent to aim at, and triggers power-ups. FixedUpdate stamps the tick, holds back fire
 * requests until a random reload delay has passed, and registers a clone of the input with
 * _controllable. Start creates _input and resolves the network manager, clients and tank, so it
 * must run before Process. SetDificult overwrites the default tuning fields.
 */
using System.Collections.Generic;
using TankNetwork;
using UnityEngine;
using UnityEngine.AI;

public class AIController : Controller
{
    public enum Dificult
    {
        Easy,
        Medium,
        Hard
    }

    /// <summary>
    /// Opponents at or beyond this distance are ignored by LookForOponents. It also sets the chase
    /// stop distance together with _keepMovingTolerance.
    /// </summary>
    protected float _visibilityDistance = 60;
    /// <summary>
    /// Subtracted from _visibilityDistance to get the stop distance. With the defaults, 60 - 20 =
    /// 40, so movement stops once both the enemy and the path goal are within 40 units.
    /// </summary>
    protected float _keepMovingTolerance = 20;
    /// <summary>
    /// Used only as a min/max pair: MoveToRandomTarget draws _speed from it.
    /// </summary>
    protected RangeAttribute _speedLimits = new RangeAttribute(0.5f, 0.9f);
    /// <summary>
    /// Scaled by the tank's reload time. With a reload time of 2, the next shot waits between 2 and
    /// 2.4 seconds.
    /// </summary>
    protected RangeAttribute _fireRateDelay = new RangeAttribute(1, 1.2f);

    /// <summary>
    /// Threshold for the dot product in LookForOponents. A hit sets it to 0, and every moving
    /// Process frame sets it back to 0.5.
    /// </summary>
    private float _seeAngle = 0.5f;

    protected float _speed = 1;

    private NavMeshPath _path;
    /// <summary>
    /// Seconds since the last target was picked; above 20 a new random target is chosen. Seeing an
    /// enemy sets it to 18, so the tank repaths about 2 s after losing sight.
    /// </summary>
    private float _elapsedTarget = 0;
    private int _tick;
    private UserInput _input;
    private Dictionary<int, TankNetworkManager.Client> _clients;
    protected TankNetworkManager _networkManager;
    private TankController _controller;

    //movement
    private float _turretRotation = 0;
    private Vector2 _direction;

    //fire
    private bool _fireState;

    //powerups
    private float _userPowerUpChance = 0;
    /// <summary>
    /// Countdown in seconds before slot 1 is tried. If SetDificult is never called it stays 0: the
    /// first frame leaves it at 0, it then goes negative, and the slot is tried on the following
    /// frame.
    /// </summary>
    private float _delayToUseSecondPowerUp = 0;
    /// <summary>
    /// Each slot is tried once only. The flag is set even when the chance roll fails.
    /// </summary>
    private bool _firstPowerUpUsed = false;
    private bool _secondPowerUpUsed = false;

    // move
    private Vector3[] _points;
    /// <summary>
    /// World position of the current goal, used for pathing and for the chase-stop check.
    /// </summary>
    private Vector3 _target;
    /// <summary>
    /// Index of the path corner being approached.
    /// </summary>
    private int _current = 0;
    private bool _moving = false;

    private float _fireDelay = 0f;
    private float _stopMovingAtDistance = 0;
    private float _fireTimer = 0;
    private bool _readyToFire = false;
    /// <summary>
    /// Last enemy aimed at. It is kept so the tank can return to it when no nearer enemy is
    /// visible.
    /// </summary>
    private TankController _trackingTank = null;

    /// <summary>
    /// The hit event is wired by assignment, and the first roaming target is chosen at once.
    /// </summary>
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
        MoveToRandomTarget();
    }

    /// <summary>
    /// Difficulty tunes vision, chase distance, speed range, fire delay and power-up chance. The
    /// second power-up delay is drawn once per call.
    /// </summary>
    public void SetDificult(Dificult dificult)
    {
        switch (dificult)
        {
            case Dificult.Easy:
                _visibilityDistance = 40;
                _keepMovingTolerance = 10;
                _speedLimits = new RangeAttribute(0.4f, 0.7f);
                _fireRateDelay = new RangeAttribute(1.7f, 2.0f);
                _userPowerUpChance = 0.4f;
                _delayToUseSecondPowerUp = Random.Range(120f, 160f);
                break;
            case Dificult.Medium:
                _visibilityDistance = 50;
                _keepMovingTolerance = 10;
                _speedLimits = new RangeAttribute(0.4f, 0.9f);
                _fireRateDelay = new RangeAttribute(1.2f, 1.5f);
                _userPowerUpChance = 0.6f;
                _delayToUseSecondPowerUp = Random.Range(60f, 140f);
                break;
            case Dificult.Hard:
                _visibilityDistance = 60;
                _keepMovingTolerance = 20;
                _speedLimits = new RangeAttribute(0.7f, 1f);
                _fireRateDelay = new RangeAttribute(1.1f, 1.3f);
                _userPowerUpChance = 0.9f;
                _delayToUseSecondPowerUp = Random.Range(60f, 160f);
                break;
        }
    }

    /// <summary>
    /// On a hit, the tank paths toward the attacker and lowers the front threshold to 0, so any
    /// tank in front of the hull can be picked until movement resets it.
    /// </summary>
    private void OnReceiveHit(TankController controller, TankController.TankArea area)
    {
        MoveToTarget(controller.transform);
        _seeAngle = 0;
    }

    /// <summary>
    /// Any collision picks a new target and a new speed.
    /// </summary>
    private void OnCollisionEnter()
    {
        MoveToRandomTarget();
    }

    protected override void Process()
    {
        // Until game rules exist, nothing runs and _input keeps its last values.
        if (_networkManager.GameRules == null)
        {
            return;
        }
        _elapsedTarget += Time.deltaTime;
        if (_elapsedTarget > 20)
        {
            _elapsedTarget = 0;
            MoveToRandomTarget();
        }

        if (_moving)
        {
            //can't see enemy
            _seeAngle = 0.5f;
            // A corner counts as reached within 3 units. After the last corner the tank stops and
            // picks a new target, which can set _moving again through FollowPath.
            if (Vector3.Distance(_points[_current], transform.position) < 3)
            {
                _current++;
                if (_current > _points.Length - 1)
                {
                    _moving = false;
                    MoveToRandomTarget();
                }
            }

            // Checked again because picking a new target may find no path, leaving _moving false.
            if (_moving)
            {
                Vector3 dirTarget = _points[_current] - transform.position;
                Vector2 dirForward = new Vector2(transform.forward.x, transform.forward.z);

                // _turretRotation still holds the yaw chosen by LookForOponents on the previous
                // frame.
                Vector3 dirTurrent = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
                Vector2 turrentForward = new Vector2(dirTurrent.x, dirTurrent.z);

                Vector3 turrentCross = Vector3.Cross(dirTurrent, transform.forward);
                // Signed angle between turret and hull. The sign of the cross product's y gives
                // the side.
                float turrentAngle = Vector2.Angle(turrentForward, dirForward) * Mathf.Sign(turrentCross.y);

                Vector3 signedCross = Vector3.Cross(dirTarget, transform.forward);
                // Signed angle from the hull forward to the next corner.
                float needAngle = Vector2.Angle(dirForward, new Vector2(dirTarget.x, dirTarget.z)) * Mathf.Sign(signedCross.y);

                // The stick is rotated by the target angle minus the turret angle. For example,
                // needAngle 30 and turretAngle 0 give Rotate2D(up, 30°) = (-0.5, 0.866).
                Vector2 direction = Rotate2D(Vector2.up, (needAngle - turrentAngle) * Mathf.Deg2Rad);

                _direction = direction;
            }
        }
        else
        {
            _direction = Vector3.zero;
        }


        LookForOponents();
        UserPowerUps();

        // Speed is the random roam factor scaling the stick input, whose magnitude ApplyInput
        // clamps to 1, so 0.6 drives at 60 % of the tank's max speed.
        _input.direction = _direction * _speed;
        _input.turretAngle = _turretRotation;
        _input.fire = _fireState;
    }

    /// <summary>
    /// Called from FixedUpdate, so it advances by fixedDeltaTime. Readiness latches true once the
    /// timer passes the delay and stays true until a shot goes out. The initial delay of 0 lets the
    /// first request fire as soon as the timer is above 0.
    /// </summary>
    private bool ApplyFireDelay(bool state)
    {
        _fireTimer += Time.fixedDeltaTime;
        if (_fireTimer > _fireDelay)
        {
            _readyToFire = true;
        }
        bool returnValue = state && _readyToFire && _controller.CanFire;
        //avoid fire rate
        if (returnValue == true)
        {
            _readyToFire = false;
            _fireTimer = 0;
            // Each shot resets the timer and draws a new delay from _fireRateDelay scaled by the
            // current reload time.
            _fireDelay = Random.Range(_fireRateDelay.min * _controller.Tank.CurrentAttributes.ReloadTime, _fireRateDelay.max * _controller.Tank.CurrentAttributes.ReloadTime);
        }
        return returnValue;
    }

    /// <summary>
    /// Resets the turret to the hull yaw and turns fire off, then picks the nearest living enemy
    /// within visibility that passes the front check and has a clear shot. Teammates are skipped
    /// only in team modes. Passing true for all skips the front check. Returns true when a target
    /// is aimed at.
    /// </summary>
    private bool LookForOponents(bool all = false)
    {
        //is not aiming

        _turretRotation = transform.rotation.eulerAngles.y;
        _fireState = false;

        TankController closeTank = null;
        float closeTankDistance = float.PositiveInfinity;
        Vector3 position = transform.position;
        foreach (var client in _clients)
        {
            if (client.Value == null) continue;
            TankController tank = client.Value.TankController;
            if (client.Value.isValid && tank.IsAlive && tank != _controller)
            {
                if ((!_networkManager.GameRules.isTeams || tank.Team != _controller.Team))
                {
                    Vector3 tankPosition = tank.transform.position;
                    float distance = Vector3.Distance(position, tankPosition);
                    if (distance < _visibilityDistance)
                    {
                        if (distance < closeTankDistance)
                        {
                            Vector3 direction = (tankPosition - position);
                            bool fowardCheck = true;
                            if (!all)
                            {
                                Vector3 forward = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
                                float dot = Vector3.Dot(direction, forward);
                                // The direction is not normalized, so the threshold shrinks with
                                // distance. With _seeAngle 0.5 and an enemy 10 units away, 10·cosθ
                                // > 0.5 accepts angles up to about 87°.
                                fowardCheck = dot > _seeAngle;
                            }
                            if (fowardCheck && _controller.FireHitsTank(direction))
                            {
                                closeTank = tank;
                                closeTankDistance = distance;
                            }
                        }
                    }
                }
            }
        }

        //when most close == null maybe it the time to use the last location of any nice target
        if (!closeTank && _trackingTank)
        {
            // The fallback needs only that the tracked tank is alive and hittable; distance and
            // the front check are ignored.
            if (_trackingTank.IsAlive && _controller.FireHitsTank(_trackingTank.transform.position - transform.position))
            {
                closeTank = _trackingTank;
            }
        }

        //target an oponent!
        if (closeTank)
        {
            //has low energy
            if (_trackingTank && _trackingTank != closeTank && _trackingTank.IsAlive && _trackingTank.Energy < closeTank.Energy)
            {
                closeTank = _trackingTank;
            }
            else
            {
                _trackingTank = closeTank;
            }
            //stop chasing ?
            float minimumDistance = _visibilityDistance - _keepMovingTolerance;
            float currentDistance = Vector3.Distance(position, closeTank.transform.position);
            // Movement continues only while both the enemy and the path goal are beyond the stop
            // distance. Once false, it stays false until a new path is set. With the defaults, an
            // enemy at 35 units stops the tank.
            _moving = _moving && currentDistance > minimumDistance &&
                Vector3.Distance(position, _target) > minimumDistance;

            // Setting 18 makes the 20-second repath fire about 2 seconds after the enemy is lost.
            _elapsedTarget = 18;
            Vector3 direction = closeTank.transform.position - position;
            // Aims at the enemy's yaw. Process uses this value on the next frame to steer relative
            // to the turret.
            _turretRotation = Quaternion.LookRotation(direction).eulerAngles.y;
            // Fires only once the actual turret is within 15° of the wanted yaw. The difference is
            // taken across the 0/360 wrap.
            _fireState = Mathf.Abs(Mathf.DeltaAngle(_controller.Turret.rotation.eulerAngles.y, _turretRotation)) < 15;

            return true;
        }
        return false;
    }

    /// <summary>
    /// Slot 0 is tried once when energy drops below 20% of the total, and slot 1 once its countdown
    /// expires. Nothing happens while the tank is dead.
    /// </summary>
    protected virtual void UserPowerUps()
    {
        if (_controller.IsAlive)
        {
            //if have low energy
            if (!_firstPowerUpUsed)
            {
                // For example, 15 of 100 energy gives 0.15, which triggers slot 0.
                float remainingEnergyPercentual = (float)_controller.Energy / (float)_controller.CurrentAtributes.TotalEnergy;
                if (remainingEnergyPercentual < 0.2f)
                {
                    Debug.Log("remaning energy " + _controller.Energy + " " + _controller.CurrentAtributes.TotalEnergy);

                    _firstPowerUpUsed = true;
                    UsePowerUp(0);
                }
            }
            if (!_secondPowerUpUsed)
            {
                if (_delayToUseSecondPowerUp < 0)
                {
                    _secondPowerUpUsed = true;
                    UsePowerUp(1);
                }
                // The check runs before the decrement, so the slot is tried on the frame after the
                // value turns negative.
                _delayToUseSecondPowerUp -= Time.deltaTime;
            }
        }
    }

    private void UsePowerUp(int slot)
    {
        // For example, with a chance of 0.6, about six in ten attempts go ahead. The slot must
        // also exist and be non-empty.
        bool useCondition = Random.value <= _userPowerUpChance;
        List<UniqueId> battleDeck = _controller.UserProfile.BattleDeck;
        if (_controller.UserProfile.BattleDeck.Count > slot && useCondition && battleDeck[slot] != UniqueId.Empty)
        {
            _networkManager.UsePowerUp(battleDeck[slot], _controller, transform.position);
        }
    }


    //Move to near item or target
    #region Move
    protected virtual void MoveToRandomTarget()
    {
        // Loot within 30 units is preferred. Otherwise the tank heads to a spawn point: any team
        // in HardcoreDeathMatch, its own team in other modes. Speed is redrawn on every call.
        Transform closeItem = FindNearLoot();
        if (closeItem != null)
        {
            MoveToTarget(closeItem);
        }
        else
        {
            //go close to his own tank
            GameTeam neededTeam = _networkManager.GameRules.Mode == GameMode.HardcoreDeathMatch ? GameTeam.None : _controller.Team;
            Transform transform = _networkManager.SelectSpawnPoint(neededTeam);
            MoveToTarget(transform);
        }
        _speed = UnityEngine.Random.Range(_speedLimits.min, _speedLimits.max);
    }

    /// <summary>
    /// Returns the first item in enumeration order that is within 30 units, not the nearest one.
    /// </summary>
    private Transform FindNearLoot()
    {
        Vector3 position = transform.position;

        IEnumerable<Transform> items = _networkManager.GetAllSpawnedItems();
        if (items != null)
        {
            foreach (var item in items)
            {
                if (item)
                {
                    float distance = Vector3.Distance(position, item.position);
                    if (distance < 30)
                    {
                        return item;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A null target is ignored, and the current path stays.
    /// </summary>
    protected void MoveToTarget(Transform target)
    {
        if (target != null)
        {
            _target = target.position;
            RecalculatePath();
        }
    }

    /// <summary>
    /// If no path is found, the previous path and the moving state are left unchanged.
    /// </summary>
    private void RecalculatePath()
    {
        NavMeshPath path = new NavMeshPath();
        if (NavMesh.CalculatePath(transform.position, _target, NavMesh.AllAreas, path))
        {
            FollowPath(path.corners);
        }
    }
    #endregion

    /// <summary>
    /// Rotates counter-clockwise by an angle given in radians.
    /// </summary>
    public Vector2 Rotate2D(Vector2 v, float angle)
    {
        float sin = Mathf.Sin(angle);
        float cos = Mathf.Cos(angle);

        float tx = v.x;
        float ty = v.y;
        return new Vector2(cos * tx - sin * ty, cos * ty + sin * tx);
    }

    private void FollowPath(Vector3[] points)
    {
        // An empty corner list is ignored. A new list restarts at its first corner.
        if (points.Length > 0)
        {
            _points = points;
            _current = 0;
            _moving = true;
        }
    }

    void FixedUpdate()
    {
        // The fire flag set by Process is replaced with the delay-gated value. A clone, not the
        // shared _input, is registered.
        _input.tick = _tick++;
        _input.fire = ApplyFireDelay(_input.fire);

        _controllable.RegisterNetworkInput(_input.Clone() as UserInput);
    }


    /// <summary>
    /// Editor aid that marks the corner currently being approached.
    /// </summary>
    void OnDrawGizmos()
    {
        if (_points != null)
        {
            if (_current < _points.Length)
            {
                Gizmos.DrawWireSphere(_points[_current], 1f);
            }
        }
    }
}
