/*
 * Drives an AI tank by producing move, turret and fire input on each Process call. Movement
 * follows NavMesh corner points toward loot within 30 units, or else the team spawn point. The
 * route is re-picked after 20 seconds, at the last corner, on collision, or toward whoever hit the
 * tank. LookForOponents scans SpawnedOnClient for the nearest visible enemy a shot would reach,
 * sets turret yaw and fire state, and may halt movement. Process then passes direction, relative
 * turret angle and the fire-delay-gated trigger to _controllable. Start must run first, because it
 * sets the path, manager and tank references that Process reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class AIControllerClient : Controller
{
	/// <summary>
	/// Presets applied by SetDificult. Dummy matches Easy, except that it holds fire when a shot
	/// could kill an offline local player.
	/// </summary>
	public enum Dificult
	{
		Dummy, Easy, Medium, Hard
	}

	private NavMeshPath _path;
	/// <summary>
	/// Seconds counted toward the 20-second destination refresh in Process.
	/// </summary>
	private float _elapsedTarget;
	private int _tick;

	/// <summary>
	/// Enemies nearer than this are candidates. Minus _keepMovingTolerance, it also gives the break
	/// distance used while engaging, e.g. Hard 60 - 20 = 40.
	/// </summary>
	protected float _visibilityDistance = 60;
	protected float _keepMovingTolerance = 20;
	/// <summary>
	/// Sampled with Random.Range. The speed value scales the movement direction, and the fire delay
	/// bounds are multiplied by the tank's ReloadTime.
	/// </summary>
	protected RangeAttribute _speedLimits = new RangeAttribute(0.5f, 0.9f);
	protected RangeAttribute _fireRateDelay = new RangeAttribute(1f, 1.2f);
	protected bool _dontKill;

	protected float _speed = 1;
	/// <summary>
	/// Compared with the dot product of the unnormalised direction to an enemy and the turret
	/// forward, so it is a distance along the aim axis: 0.5 needs the enemy more than half a unit
	/// ahead. A hit sets it to 0, and the next moving frame restores 0.5.
	/// </summary>
	private float _seeAngle = 0.5f;   // 1.0f look forward, 0.0f look around

	private List<TankController> _clients;

	TankNetworkManager _networkManager;
	private TankController _controller;
	
	/// <summary>
	/// Desired world yaw of the turret in degrees. Each scan resets it to the hull yaw, so with no
	/// target the turret is asked to face forward.
	/// </summary>
	private float _turretRotation;
	private Vector2 _direction;
	private bool _fireState;

	/// <summary>
	/// NavMesh corners of the current route and the index of the corner being driven to. _moving is
	/// set only when a non-empty route is accepted.
	/// </summary>
	private Vector3[] _points;
	private Vector3 _target;
	private int _current;
	private bool _moving;
	private float _fireDelay;
	private float _stopMovingAtDistance;
	private float _fireTimer;
	private bool _readyToFire;
	/// <summary>
	/// Last enemy engaged. It is kept as a fallback target and preferred over a new one while it
	/// has less Energy.
	/// </summary>
	private TankController _trackingTank;

	// Implements the AI controller. This implementtion is for the Client-Server scenario 
	private void Start()
	{
		_path = new NavMeshPath();
		this._elapsedTarget = 0;

		this._networkManager = FindObjectOfType<TankNetworkManager>();
		this._controller = GetComponent<TankController>();
		this._controller.EventHitReceived = OnReceiveHit;

		this._clients = this._networkManager.SpawnedOnClient;

		// If NavMesh finds no route here, _moving stays false and Process sends a zero direction,
		// so _points is never indexed while null.
		MoveToRandomTarget();
	}

	public void SetDificult(Dificult dificult)
	{
		switch (dificult)
		{
			case Dificult.Dummy:
				_visibilityDistance = 40;
				_keepMovingTolerance = 10;
				_speedLimits = new RangeAttribute(0.4f, 0.7f);
				_fireRateDelay = new RangeAttribute(1.7f, 2f);
				_dontKill = true;
				break;
			case Dificult.Easy:
				_visibilityDistance = 40;
				_keepMovingTolerance = 10;
				_speedLimits = new RangeAttribute(0.4f, 0.7f);
				_fireRateDelay = new RangeAttribute(1.7f, 2f);
				_dontKill = false;
				break;
			case Dificult.Medium:
				_visibilityDistance = 50;
				_keepMovingTolerance = 10;
				_speedLimits = new RangeAttribute(0.4f, 0.9f);
				_fireRateDelay = new RangeAttribute(1.2f, 1.5f);
				_dontKill = false;
				break;
			case Dificult.Hard:
				_visibilityDistance = 60;
				_keepMovingTolerance = 20;
				_speedLimits = new RangeAttribute(0.7f, 1f);
				_fireRateDelay = new RangeAttribute(1.1f, 1.3f);
				_dontKill = false;
				break;
		}
	}

	private void OnReceiveHit(TankController controller, TankController.TankArea area)
	{
		// The tank drives toward the attacker's current position. Widening the cone lets a side
		// attacker be sighted.
		MoveToTarget(controller.transform);

		_seeAngle = 0;
	}


	void OnCollisionEnter()
	{
		MoveToRandomTarget();
	}

	// FSM
	protected override void Process()
	{
		// Without rules the team check in the scan cannot run, so the whole step is skipped and no
		// input is sent.
		if (this._networkManager.GameRules == null)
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
			_seeAngle = 0.5f;

			// A corner counts as reached within 3 units. Past the last corner, a new destination
			// is picked, which may set _moving again, so the second check decides whether to steer
			// this frame.
			if (Vector3.Distance(_points[_current], this.transform.position) < 3)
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
				// angle1 is the turret's signed yaw from the hull, and angle2 is the corner's
				// signed yaw from the hull; each sign comes from a cross product's y. Vector2.up
				// rotated by angle2 - angle1 becomes the stick. Example: turret along the hull (0)
				// and corner 90 degrees aside gives up rotated 90 degrees.
				Vector3 targetDir = _points[_current] - this.transform.position;
				Vector2 from = new Vector2(this.transform.forward.x, this.transform.forward.z);

				Vector3 turretAngleF = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
				Vector2 to1 = new Vector2(turretAngleF.x, turretAngleF.z);

				Vector3 c1 = Vector3.Cross(turretAngleF, this.transform.forward);
				float angle1 = Vector2.Angle(to1, from) * Mathf.Sign(c1.y);

				Vector3 c2 = Vector3.Cross(targetDir, this.transform.forward);
				float angle2 = Vector2.Angle(from, new Vector2(targetDir.x, targetDir.z)) * Mathf.Sign(c2.y);

				Vector2 newDir = Rotate2D(Vector2.up, (angle2 - angle1) * Mathf.Deg2Rad);
				_direction = newDir;
			}
		}
		else
		{
			_direction = Vector3.zero;
		}

		// This runs after steering, so the steering math used the turret yaw from the previous
		// frame's scan.
		LookForOponents(false);

		if (_controllable != null)
		{
			_controllable.MoveDirection(_direction * _speed);
			// The angle is sent relative to the hull: target yaw 100 on hull yaw 80 sends 20.
			_controllable.TurretAngle(_turretRotation - this.transform.eulerAngles.y);
			_controllable.FireButtonState(ApplyFireDelay(_fireState));
		}
	}

	/// <summary>
	/// The timer arms the trigger once it passes _fireDelay. A shot resets the timer and draws the
	/// next delay, e.g. Hard 1.1–1.3 with ReloadTime 2 gives 2.2–2.6 s. _fireDelay starts at 0, so
	/// the first shot is not held back.
	/// </summary>
	private bool ApplyFireDelay(bool state)
	{
		_fireTimer += Time.fixedDeltaTime;

		if (_fireTimer > _fireDelay)
		{
			_readyToFire = true;
		}
			
		var retVal = state && _readyToFire && _controller.CanFire;

		if(retVal)
		{
			_readyToFire = false;
			_fireTimer = 0;
			_fireDelay = UnityEngine.Random.Range(_fireRateDelay.min * _controller.Tank.CurrentAttributes.ReloadTime, _fireRateDelay.max * _controller.Tank.CurrentAttributes.ReloadTime);
		}

		return retVal;
	}

	private bool LookForOponents(bool all = false)
	{
		_turretRotation = this.transform.rotation.eulerAngles.y;
		_fireState = false;

		TankController target = null;

		// t holds the nearest accepted distance, so the closest qualifying enemy wins whatever its
		// place in the list.
		float t = float.PositiveInfinity;
		var position = this.transform.position;

		foreach (var client in _clients)
		{
			// Unity's bool conversion is false for destroyed objects, and the tank's own
			// controller is excluded.
			if (client		// Alive
				&& client.IsAlive
				&& client != this._controller)
			{
				// Not same team
				if (!_networkManager.GameRules.isTeams || client.Team != this._controller.Team)
				{
					Vector3 tankPosition = client.transform.position;
					float distance = Vector3.Distance(position, tankPosition);

					// Near than ever + in sight
					if (distance < _visibilityDistance && distance < t)
					{
						Vector3 lookAtDir = tankPosition - position;

						bool found = true;
						if (!all)
						{
							Vector3 turretAngleF = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
							found = Vector3.Dot(lookAtDir, turretAngleF) > _seeAngle;
						}

						if (found)
						{
							// Only enemies that FireHitsTank confirms along the direction vector
							// can become the target.
							bool fireFound = _controller.FireHitsTank(lookAtDir);

							if (fireFound)
							{
								target = client;
								t = distance;
							}
						}
					}
				}
			}
		}

		// The tracked tank stays engaged, even outside the cone or the visibility distance, while
		// a shot would still hit it.
		if (target == null && _trackingTank != null && _trackingTank.IsAlive && _controller.FireHitsTank(_trackingTank.transform.position - this.transform.position))
		{
			target = _trackingTank;
		}

		// Take action
		if (target != null)
		{
			// A weaker tracked tank is kept. Example: tracked at 30 Energy and a newcomer at 80
			// keeps the tracked one; otherwise the new target becomes tracked.
			if (_trackingTank != null
				&& _trackingTank != target
				&& _trackingTank.IsAlive
				&& _trackingTank.Energy < target.Energy)
			{
				target = _trackingTank;
			}
			else
			{
				_trackingTank = target;
			}


			// The tank keeps moving only if both the target and its own destination are beyond the
			// break distance. Example: with Hard's 40, an enemy at 35 stops the tank so it can
			// fight.
			float break_distance = _visibilityDistance - _keepMovingTolerance;
			float real_distance = Vector3.Distance(position, target.transform.position);
			bool distance_break = real_distance > break_distance && Vector3.Distance(position, this._target) > break_distance;
			_moving = _moving && distance_break;

			// Keep moving for 2 seconds min 
			_elapsedTarget = 18;

			Vector3 lookAtDir2 = target.transform.position - position;
			_turretRotation = Quaternion.LookRotation(lookAtDir2).eulerAngles.y;

			// Yaw difference taken across the 0/360 wrap.
			bool turretAiming = Mathf.Abs(Mathf.DeltaAngle(_controller.Turret.rotation.eulerAngles.y, _turretRotation)) < 15;

			if (_dontKill && target.IsOfflineLocalPlayer)
			{
				// The estimate is rear-armor damage rounded up: 1.5 × 20 = 30, so the tank fires
				// only while the target has more than 30 Energy.
				int magicalDamage = Mathf.CeilToInt(target.Tank.RearArmorMultiplier * this._controller.CurrentAtributes.BaseDamage);

				// Don't fire when the shot could kill the tank
				_fireState = turretAiming && target.Energy > magicalDamage;
			}
			else
			{
				_fireState = turretAiming;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Speed is re-rolled on every pick here, but not when MoveToTarget is reached from a hit.
	/// </summary>
	private void MoveToRandomTarget()
	{
		Transform target = this.FindNearLoot();

		if (target != null)
		{
			MoveToTarget(target);
		}
		else
		{
			// Move to base
			MoveToTarget(this._networkManager.SelectSpawnPoint(_controller.Team));
		}

		// Accelerate!
		_speed = UnityEngine.Random.Range(_speedLimits.min, _speedLimits.max);
	}

	/// <summary>
	/// Returns the first item in list order within 30 units, skipping destroyed entries, or null.
	/// </summary>
	private Transform FindNearLoot()
	{
		Vector3 position = this.transform.position;
		var list = this._networkManager.GetAllSpawnedItems();

		if (list != null)
		{
			foreach (var item in list)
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
	/// A null target leaves the current route unchanged.
	/// </summary>
	private void MoveToTarget(Transform target)
	{
		if (target != null)
		{
			_target = target.position;
			RecalculatePath();
		}
	}

	private void RecalculatePath()
	{
		// Area mask -1 admits every area. If the calculation fails, the old route stays, and _path
		// keeps the latest attempt for the gizmos.
		if (NavMesh.CalculatePath(transform.position, _target, -1, _path))
		{
			FollowPath(_path.corners);
		}
	}

	/// <summary>
	/// Counterclockwise rotation by angle radians: up (0,1) rotated by π/2 gives (-1,0).
	/// </summary>
	public Vector2 Rotate2D(Vector2 v, float angle)
	{
		float ca = Mathf.Sin(angle);
		float sa = Mathf.Cos(angle);

		var x = v.x;
		var y = v.y;

		return new Vector2(sa * x - ca * y, sa * y + ca * x);
	}

	/// <summary>
	/// An empty corner array keeps the previous route and moving state.
	/// </summary>
	private void FollowPath(Vector3[] points)
	{
		if (points.Length > 0)
		{
			_points = points;
			_current = 0;
			_moving = true;
		}
	}

// Debug
	void OnDrawGizmos()
	{
		// Draws in the editor the last path calculated into _path, with a wire sphere on the
		// active corner.
		for (int i = 0; i < _path.corners.Length - 1; i++)
		{
			Gizmos.DrawLine(_path.corners[i], _path.corners[i + 1]);
		}

		for (int i = 0; i < _path.corners.Length; i++)
		{
			Gizmos.DrawSphere(_path.corners[i], 0.5f);
		}

		if (_points != null && _current < _points.Length)
		{
			Gizmos.DrawWireSphere(_points[_current], 1);
		}
	}
}
