/*
 * A server-side conquest AI tank fills a shared TankNetwork.UserInput on each Process call. Every
 * FixedUpdate it stamps a rising tick on that input, gates the fire flag through ApplyFireDelay
 * and registers the Clone() result. Movement follows NavMesh corners to points from
 * GetConquestAreaRandomPos. These are re-picked every 2 seconds, at the last corner, on collision,
 * or toward an attacker. The enemy scan walks the SpawnedOnServer dictionary, aims at the nearest
 * visible enemy a shot would reach, and may halt movement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class AIControllerConquest : Controller
{
	protected TankNetworkManager _networkManager;
	private TankController _controller;
	/// <summary>
	/// Process writes direction, turret yaw and the raw fire flag here, and FixedUpdate adds the
	/// tick and the gated fire flag before sending.
	/// </summary>
	private TankNetwork.UserInput _input;

	protected float _visibilityDistance = 60;
	/// <summary>
	/// Each SetDificult preset makes the tolerance equal to the visibility distance, so the break
	/// distance is 0 and engaging rarely halts movement.
	/// </summary>
	protected float _keepMovingTolerance = 20;
	protected RangeAttribute _speedLimits = new RangeAttribute(0.5f, 0.9f);
	protected RangeAttribute _fireRateDelay = new RangeAttribute(1f, 1.2f);

	protected float _speed = 1;
	private float _seeAngle = 0.5f;   // 1.0f look forward, 0.0f look around

	private float _turretRotation;
	private Vector2 _direction;
	private bool _fireState;

	private Vector3[] _points;
	private Vector3 _target;
	private int _current;
	private bool _moving;
	private float _fireDelay;
	private float _stopMovingAtDistance;
	private float _fireTimer;
	private bool _readyToFire;
	private TankController _trackingTank;

	float _elapsedTarget;
	/// <summary>
	/// Entries that are null or not isValid are skipped in the scan.
	/// </summary>
	Dictionary<int, TankNetworkManager.Client> _clients;
	int _tick;

// Implements the AI controller. This implementtion is for the Client-Server scenario 
	void Start()
	{
		this._input = new TankNetwork.UserInput();
		this._elapsedTarget = 0;
		this._speed = 1;
		// A zero delay lets the first shot through once the timer is positive.
		this._fireDelay = 0;

		this._networkManager = App.NetworkManager;
		this._controller = GetComponent<TankController>();
		this._controller.EventHitReceived = OnReceiveHit;

		this._clients = this._networkManager.SpawnedOnServer;

		MoveToRandomTarget();
	}

	/// <summary>
	/// Dificult has no Dummy case here, so any value without a case keeps the current settings.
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
				_visibilityDistance = 60;
				_keepMovingTolerance = 60;
				_speedLimits = new RangeAttribute(0.7f, 1f);
				_fireRateDelay = new RangeAttribute(1.1f, 1.3f);
				break;
		}
	}

	private void OnReceiveHit(TankController controller, TankController.TankArea area)
	{
		// The tank steers toward where the attacker stood at the moment of the hit.
		MoveToTarget(controller.transform.position);

		_seeAngle = 0;
	}


	void OnCollisionEnter()
	{
		MoveToRandomTarget();
	}

	// FSM
	protected override void Process()
	{
		_elapsedTarget += Time.deltaTime;

		// The destination is refreshed every 2 seconds of frame time.
		if (_elapsedTarget > 2)
		{
			_elapsedTarget = 0;
			MoveToRandomTarget();
		}

		if (_moving)
		{
			_seeAngle = 0.5f;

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
				// The steering math matches the client AI: the corner yaw minus the turret yaw,
				// both relative to the hull, rotates Vector2.up into the stick direction.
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

		LookForOponents(false);

		// The turret angle is stored as a world yaw, and fire is left ungated until FixedUpdate.
		_input.direction = _direction * _speed;
		_input.turretAngle = _turretRotation;
		_input.fire = _fireState;
	}

	private bool ApplyFireDelay(bool state)
	{
		// This steps by fixedDeltaTime, matching its call from FixedUpdate.
		_fireTimer += Time.fixedDeltaTime;

		if (_fireTimer > _fireDelay)
		{
			_readyToFire = true;
		}

		var retVal = state && _readyToFire && _controller.CanFire;

		if (retVal)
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

		float t = float.PositiveInfinity;
		var position = this.transform.position;

		foreach (var tkc in _clients)
		{
			// Null entries are skipped before their TankController is read.
			if (tkc.Value == null)
			{
				continue;
			}
			var client = tkc.Value.TankController;

			if (tkc.Value.isValid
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

		// The tracked tank stays the target while a shot would still hit it.
		if (target == null && _trackingTank != null && _trackingTank.IsAlive && _controller.FireHitsTank(_trackingTank.transform.position - this.transform.position))
		{
			target = _trackingTank;
		}

		// Take action
		if (target != null)
		{
			// A weaker tracked tank, by Energy, is preferred over a new one.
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


			// Example: default 60 - 20 = 40, but any SetDificult preset gives 0.
			float break_distance = _visibilityDistance - _keepMovingTolerance;
			float real_distance = Vector3.Distance(position, target.transform.position);
			bool distance_break = real_distance > break_distance && Vector3.Distance(position, this._target) > break_distance;
			_moving = _moving && distance_break;

			// Restart the 2-second timer, so a new destination is picked 2 seconds after the
			// last sighting.
			_elapsedTarget = 0;

			Vector3 lookAtDir2 = target.transform.position - position;
			_turretRotation = Quaternion.LookRotation(lookAtDir2).eulerAngles.y;
			// DeltaAngle handles the wrap: 355 against 5 differs by 10, which is aimed.
			_fireState = Mathf.Abs(Mathf.DeltaAngle(_controller.Turret.rotation.eulerAngles.y, _turretRotation)) < 15;

			return true;
		}

		return false;
	}

	/// <summary>
	/// Virtual, so derived AIs can choose another destination.
	/// </summary>
	protected virtual void MoveToRandomTarget()
	{
		MoveToTarget(this._networkManager.GetConquestAreaRandomPos());

		// Accelerate!
		_speed = UnityEngine.Random.Range(_speedLimits.min, _speedLimits.max);
	}

	/// <summary>
	/// Any Vector3 is accepted and the path is recalculated at once.
	/// </summary>
	protected void MoveToTarget(Vector3 target)
	{
		this._target = target;
		RecalculatePath();
	}

	private void RecalculatePath()
	{
		// A fresh path object is used on each call, so only _points holds the route.
		var path = new NavMeshPath();

		if (NavMesh.CalculatePath(transform.position, _target, -1, path))
		{
			FollowPath(path.corners);
		}
	}

	public Vector2 Rotate2D(Vector2 v, float angle)
	{
		float ca = Mathf.Sin(angle);
		float sa = Mathf.Cos(angle);

		var x = v.x;
		var y = v.y;

		return new Vector2(sa * x - ca * y, sa * y + ca * x);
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

	void FixedUpdate()
	{
		// The tick rises by one per fixed step, and fire is gated here, so Process's raw flag
		// never reaches the tank directly.
		this._input.tick = this._tick++;
		this._input.fire = this.ApplyFireDelay(this._input.fire);

		_controllable.RegisterNetworkInput(this._input.Clone() as TankNetwork.UserInput);
	}

// Debug
	void OnDrawGizmos()
	{
		// Shows the active corner in the editor.
		if (_points != null && _current < _points.Length)
		{
			Gizmos.DrawWireSphere(_points[_current], 1);
		}
	}
}
