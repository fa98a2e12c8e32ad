/*
 * Drives a Rigidbody along a spline built from its waypoint positions, moving a virtual target
 * point along the spline and steering the body's velocity toward it. GeneratePath builds
 * splinePoints and resets progress, either once in Start or on every Enable, depending on
 * _precalculatePath. Each FixedUpdate moves _targetPosition toward the current spline point, turns
 * the object toward its horizontal heading, fires waypoint arrival events, and applies waits and
 * speed multipliers. CheckEnding then advances the spline index and applies the play mode at
 * either end. FixedUpdate does nothing until Enable has set _enabled.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.Events;

namespace Agent
{
    public partial class FollowPath : Movement
    {
        /// <summary>
        /// Base speed of the target point, in units per second. It also scales every arrival
        /// threshold (0.1 * _moveSpeed) and is the first argument of the value passed to spline
        /// generation.
        /// </summary>
        [SerializeField]
        private float _moveSpeed = 1f;

        /// <summary>
        /// Used only as the gizmo radius around the waypoint being waited at; arrival checks use
        /// 0.1 * _moveSpeed instead.
        /// </summary>
        [SerializeField]
        private float _effectRange = 0.5f;

        /// <summary>
        /// Gain that turns the gap between target and body into velocity; see the worked example in
        /// FixedUpdate.
        /// </summary>
        [SerializeField]
        private float _acceleration = 2f;

        /// <summary>
        /// Multiplied by Time.deltaTime to give the per-frame Quaternion.Lerp factor.
        /// </summary>
        [SerializeField]
        private float _rotationSpeed = 5f;

        [SerializeField]
        private PlayMode _playMode;

        [SerializeField]
        private bool _uniformPath = false;


        [SerializeField]
        private bool _precalculatePath = true;

        /// <summary>
        /// The first entry's Point is overwritten with the current position by GeneratePath, so the
        /// list needs at least one entry.
        /// </summary>
        [SerializeField]
        private List<Waypoint> _waypoints = new List<Waypoint>();

        [SerializeField]
        private UnityEvent _onEndPath;

        /// <summary>
        /// Speed of the target point. It is set to 0 while holding at a waiting waypoint and is
        /// otherwise _moveSpeed times the last reached waypoint's SpeedMultiplier.
        /// </summary>
        private float _currentSpeed;

        /// <summary>
        /// Index into splinePoints of the point being approached; it counts down while _forward is
        /// false.
        /// </summary>
        private int _currentPoint;

        public List<Waypoint> Waypoints { get { return _waypoints; } }

        public float MoveSpeed { get { return _moveSpeed; } }

        public void SetSpeed(float speed)
        {
            _moveSpeed = speed;
        }

        private bool _running;

        private bool _enabled;

        /// <summary>
        /// With _precalculatePath off, each Enable rebuilds the path and restarts it from the
        /// current position.
        /// </summary>
        public override void Enable()
        {
            if (_precalculatePath == false)
            {
                GeneratePath();
            }

            // Leaves the component disabled when the index is already on or past the last spline
            // point.
            if (_currentPoint >= splinePoints.Length-1) return;

            _enabled = true;
            base.Enable();
            // Physics must drive the body, because FixedUpdate steers it through velocity.
            GetComponent<Rigidbody>().isKinematic = false;
            _running = true;
        }

        public override void Disable()
        {
            _running = false;
            _enabled = false;
        }

        protected override void Start()
        {
            if (_precalculatePath == true)
            {
                GeneratePath();
            }

            base.Start();
        }

        private void GeneratePath()
        {
            // The path starts where the object stands now, whatever the first waypoint held.
            _waypoints[0].Point = transform.position;

            List<Vector3> _points = _waypoints.Select(p => p.Point).ToList();
            _startPosition = transform.position;

            // The result is passed to GenerateSplinePoints as its second argument, together with
            // _uniformPath.
            var range = Utils.LinearTranfer(_moveSpeed, 1, 15, 0.05f, 0.1f);

            splinePoints = SplineUtils.GenerateSplinePoints(_points.ToArray(), range, _uniformPath);
            _currentSpeed = _moveSpeed;
            _currentPoint = 0;
            _targetPosition = transform.position;

            // In Once mode the last waypoint gets a 10 second wait, so the object holds there on
            // arrival.
            if (_playMode == PlayMode.Once)
            {
                _waypoints[_waypoints.Count - 1].WaitTime = 10f;
            }

            _lookDirection = transform.forward;
        }

        private void FixedUpdate()
        {
            if (_enabled == false)
            {
                return;
            }

            if (splinePoints.Length == 0) return;

            if (_running)
            {
                // Step vector of length _currentSpeed toward the current spline point; with
                // _currentSpeed 0 the target stays put.
                var end = (splinePoints[_currentPoint] - _targetPosition).normalized * _currentSpeed;
                
                _targetPosition += end * Time.fixedDeltaTime;

                // Heading ignores height, so the object only yaws; a zero vector is skipped
                // because LookRotation of zero is undefined.
                end.y = 0;

                if (end != Vector3.zero)
                {
                    _lookDirection = (end);
                }

                transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(_lookDirection), _rotationSpeed * Time.deltaTime);

                int pos = 0;
                // A waypoint counts as reached when the target is within 0.1 * _moveSpeed of it,
                // e.g. 0.1 units at speed 1.
                foreach (Waypoint waypoint in _waypoints)
                {
                    var diff = waypoint.Point - _targetPosition;
                    if (diff.magnitude < 0.1f * _moveSpeed)
                    {
                        // _OnArrive fires only when the in-range waypoint differs from the last
                        // one recorded, so staying in range does not repeat it.
                        if (waypoint != _effectWaypoint)
                        {
                            // A new wait can't start while one is running.
                            if (waypoint.WaitTime > 0 && _waiting == false)
                            {
                                _waiting = true;
                                _waitingPoint = waypoint;
                                _timer = 0;
                            }
                            waypoint._OnArrive.Invoke();
                        }
                        _effectWaypoint = waypoint;
                    }

                    pos++;
                }

                if (_waiting)
                {
                    // While the target is in range of the waiting point it is frozen, and it stays
                    // in range because its speed is 0. Once the timer passes WaitTime, the else
                    // branch restores speed on the next step.
                    if ((_waitingPoint.Point - _targetPosition).magnitude < 0.1f * _moveSpeed)
                    {
                        _currentSpeed = 0;
                    }

                    _timer += Time.fixedDeltaTime;
                    if (_timer > _waitingPoint.WaitTime)
                    {
                        _waiting = false;
                        _waitingPoint = null;
                    }
                } else if (_effectWaypoint != null)
                {
                    // After a waypoint is passed, its SpeedMultiplier sets the speed until another
                    // waypoint is reached.
                    _currentSpeed = _effectWaypoint.SpeedMultiplier * _moveSpeed;
                }

                CheckEnding();
            }

            // Proportional steering: with a gap of 0.5, _acceleration 2 and fixedDeltaTime 0.02,
            // the horizontal velocity is 0.5 * 2 * 0.02 * 100 = 2. Vertical velocity is kept so
            // gravity still applies. This runs even when _running is false, so the body keeps
            // settling onto the last target.
            var movement = ((_targetPosition - transform.position) * _acceleration * Time.fixedDeltaTime) * 100;

            GetComponent<Rigidbody>().velocity = new Vector3(movement.x, GetComponent<Rigidbody>().velocity.y, movement.z);
        }

        /// <summary>
        /// Advances the spline index once the target is within 0.1 * _moveSpeed of the current
        /// point, and handles running off either end.
        /// </summary>
        private void CheckEnding()
        {
            if ((splinePoints[_currentPoint] - _targetPosition).magnitude < 0.1f * _moveSpeed)
            {
                _currentPoint += _forward ? 1 : -1;

                // The index has left the array in the direction of travel, so the path has ended.
                if (_currentPoint >= splinePoints.Length || _currentPoint < 0)
                {
                    _onEndPath.Invoke();
                    if (_playMode == PlayMode.Once)
                    {
                        _running = false;
                        GetComponent<Rigidbody>().velocity = Vector3.zero;
                    }
                    else if (_playMode == PlayMode.Loop)
                    {
                        // Loop teleports the body and the target back to the recorded start and
                        // begins again at index 0.
                        transform.position = _startPosition;
                        _targetPosition = _startPosition;
                        _currentPoint = 0;
                    }
                    else if (_playMode == PlayMode.PingPong)
                    {
                        _forward = !_forward;
                        // PingPong reverses direction and clamps back into range: -1 becomes 0,
                        // and Length becomes Length - 1.
                        _currentPoint = _currentPoint<0 ? 0 : splinePoints.Length - 1;
                    }

                }
            }
        }

        /// <summary>
        /// Editor view: a wire sphere at the target point, white for passed spline points, green
        /// for those still ahead.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (splinePoints == null) return;

            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(_targetPosition, 0.06f);

            for (int i = 0; i < splinePoints.Length; i++)
            {
                if (i < _currentPoint)
                {
                    Gizmos.color = Color.white;
                }
                else
                {
                    Gizmos.color = Color.green;
                }
                Gizmos.DrawSphere(splinePoints[i], 0.04f);
            }

            if (_waitingPoint != null)
            {
                Gizmos.DrawWireSphere(_waitingPoint.Point, _effectRange);
            }
        }

        /// <summary>
        /// Direction of travel along splinePoints; only PingPong toggles it.
        /// </summary>
        private bool _forward = true;

        private float _timer;

        private float _instantSpeed;
        private Waypoint _waitingPoint;
        /// <summary>
        /// Last waypoint whose range the target entered; it suppresses repeat arrival events and
        /// supplies the current speed multiplier.
        /// </summary>
        private Waypoint _effectWaypoint;
        private bool _waiting;

        [System.Serializable]
        public partial class Waypoint
        {
            /// <summary>
            /// Seconds to hold at this waypoint; 0 means pass straight through.
            /// </summary>
            public float WaitTime = 0;
            public UnityEvent _OnArrive;

            /// <summary>
            /// Factor applied to _moveSpeed after this waypoint is reached.
            /// </summary>
            public float SpeedMultiplier = 1f;
        }

        /// <summary>
        /// What CheckEnding does when the index runs off the path: stop, restart from the start
        /// position, or reverse.
        /// </summary>
        public enum PlayMode
        {
            Once,
            Loop,
            PingPong,
        }
    }
}
