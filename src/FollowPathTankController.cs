/*
 * Moves a tank along a list of waypoints by sending movement, turret and fire input to the
 * registered controllable. Each waypoint starts a chain: store its speed multiplier, wait its
 * WaitTime through Invoke, compute a NavMesh path to its point, then steer toward each corner in
 * turn in Process. Reaching the last corner fires that waypoint's event and moves on to the next
 * waypoint, or fires the end-of-path event after the final one. Public methods let scene events
 * pause movement, aim the turret, toggle firing and repeat a local fire effect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class FollowPathTankController : Controller
{

	#region data

	[SerializeField] bool _moveOnStart;

	#endregion

	#region properties

	public List<Waypoint> Waypoints { get { return _waypoints; } }

	#endregion

	#region private

	[SerializeField] private UnityEvent _onEndPath;        
    [SerializeField] private List<Waypoint> _waypoints = new List<Waypoint>();

    private int _currentWayPoint;
    private NavMeshPath _path;
    private int _tick;
    private TankController _controller;
    private bool _turretLookForward;
    private Transform _turretLookTransform;
    private float _turretRotation;
    private Vector2 _direction;
    private bool _fireState;
    private float _speedMultiplier = 1f;

    #endregion

    #region init

    private void Start()
    {
        _path = new NavMeshPath();
        _controller = GetComponent<TankController>();
        // The input produced in Process goes to this TankController.
        RegisterControlable(_controller);

        _speedMultiplier = 1;
        _turretLookForward = true;

        if (_moveOnStart)
        {   
            StartMove();
        }
    }

    #endregion

    #region logic

    Vector3[] _points;
    Vector3 _target;
    int _current;

    bool _moving = false;

    bool _paused = false;

    protected override void Process()
    {
        if (_moving && !_paused)
        {                        
            //check target
            if (Vector3.Distance(_points[_current], transform.position) < 3f)
            {                
                // A corner counts as reached within 3 units; moving past the last corner completes
                // the waypoint.
                _current++;
                if (_current > _points.Length - 1)
                {                    
                    _waypoints[_currentWayPoint]._OnArrive.Invoke();
                    _moving = false;
                    // MoveToNextWaypoint waits and then computes a new path, so _moving stays
                    // false until that happens.
                    if (_currentWayPoint + 1 < _waypoints.Count)
                        MoveToNextWaypoint();
                    else
                        _onEndPath.Invoke();
                }                   
            }
           
            //calculate move            
            if (_moving)
            {
                Vector3 targetDir = _points[_current] - transform.position;
                Vector2 forward = new Vector2(transform.forward.x, transform.forward.z);

                Vector3 proV = (Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward);
                Vector2 currentDir = new Vector2(proV.x, proV.z);
                var dotArtiguet = Vector3.Cross(proV, transform.forward);
                // ap is the signed angle in degrees from the hull's forward direction to the
                // turret heading, with its sign taken from the y of the cross product.
                var ap = Vector2.Angle(currentDir, forward) * Mathf.Sign(dotArtiguet.y);

                Vector3 dotTargetE = Vector3.Cross(targetDir, transform.forward);
                Vector2 drd = new Vector2(targetDir.x, targetDir.z);
                // apTarget is the signed angle from the hull's forward direction to the next
                // corner. With the hull facing +z and the corner at +x, the cross product's y is
                // -1, which gives -90.
                var apTarget = Vector2.Angle(forward, drd) * Mathf.Sign(dotTargetE.y);

                // Rotates Vector2.up by apTarget - ap: with the turret along the hull and apTarget
                // at -90, the result is (1, 0).
                Vector2 dir = Rotate2D(Vector2.up, (apTarget - ap) * Mathf.Deg2Rad);

                _direction = dir;
            }
        }
        else
            _direction = Vector3.zero;

        //turret        
        if (_turretLookForward)
            _turretRotation = transform.rotation.eulerAngles.y;
        else if (_turretLookTransform != null)
        {
            // A followed target is re-aimed at every tick; if the target is destroyed, the last
            // angle is kept.
            Vector3 direction = (_turretLookTransform.position - transform.position);
            _turretRotation = Quaternion.LookRotation(direction).eulerAngles.y;
        }

        if (_controllable != null)
        {
            _controllable.MoveDirection(_direction * _speedMultiplier);
            // The turret angle is sent relative to the hull's yaw.
            _controllable.TurretAngle(_turretRotation - transform.eulerAngles.y);
            _controllable.FireButtonState(_fireState);
        }
    }

    public void StartMove()
    {
        MoveToWaypoint(0);        
    }

    private void MoveToNextWaypoint()
    {
        MoveToWaypoint(_currentWayPoint + 1);
    }

    private void MoveToWaypoint(int index)
    {
        if (index < _waypoints.Count)
        {            
            _currentWayPoint = index;
            _speedMultiplier = _waypoints[_currentWayPoint].SpeedMultiplier;
            // Invoke takes the method name as a string, so renaming WaitTimeEnd breaks this call
            // without any compile error.
            Invoke("WaitTimeEnd", _waypoints[_currentWayPoint].WaitTime);
        }
    }

    private void WaitTimeEnd()
    {
        MoveToTarget(_waypoints[_currentWayPoint].Point); 
    }
    
    public void MoveToTarget(Vector3 target)
    {
        _target = target;
        // If no path is found, or the path has no corners, the tank stays still and this
        // waypoint's arrival event never fires.
        if (NavMesh.CalculatePath(transform.position, _target, -1, _path))
            FollowPath(_path.corners);        
    }

    #endregion

    #region public

    Coroutine _repeatEffect = null;
    public void RepeatFireEffect(bool repeat)
    {
        if (repeat)
        {
            if (_repeatEffect != null)
                StopCoroutine(_repeatEffect);

            // Any running repeat is stopped first, so only one loop runs at a time.
            _repeatEffect = StartCoroutine(RepeatFireEffect());
        }
        else
        {
            if (_repeatEffect != null)
                StopCoroutine(_repeatEffect);
        }
    }

    System.Collections.IEnumerator RepeatFireEffect()
    {
        while (true)
        {
            _controller.FireEffectLocal();
            // Waits between 2.5 and 3.5 seconds. The loop ends only when StopCoroutine is called
            // or the object is disabled or destroyed.
            yield return new WaitForSeconds(2.5f + UnityEngine.Random.value);
        }
    }

    public void Fire(bool fire)
    {
        _fireState = fire;
    }
 
    public void TurretToDirection(Vector2 direction)
    {
        _turretLookForward = false;
        _turretLookTransform = null;
        _turretRotation =  Quaternion.LookRotation(direction).eulerAngles.y;
    }

    public void TurretToAngle(float angle)
    {
        _turretLookForward = false;
        _turretLookTransform = null;
        _turretRotation = angle;
    }

    public void TurretToTransform(Transform target)
    {
        _turretLookTransform = null;
        // Aims once at the target's current position; unlike TurretFollow, the turret does not
        // track the target afterwards.
        TurretToAngle(Quaternion.LookRotation(target.position - transform.position).eulerAngles.y);
    }

    public void TurretFollow(Transform target)
    {
        _turretLookForward = false;
        _turretLookTransform = target;        
    }

    public void TurretLookForward()
    {
        _turretLookTransform = null;
        _turretLookForward = true;
    }

    Vector2 Rotate2D(Vector2 v, float angle)
    {        
        // Returns (x·cos a − y·sin a, y·cos a + x·sin a), which is a counter-clockwise rotation by
        // a radians.
        var _cos = Mathf.Sin(angle);
        var _sin = Mathf.Cos(angle);

        var tx = v.x;
        var ty = v.y;        
        return new Vector2(_sin * tx - _cos * ty, _sin * ty + _cos * tx);
    }
    
    void FollowPath(Vector3[] points)
    {
        if (points.Length > 0)
        {
            _points = points;
            _current = 0;
            _moving = true;
        }
    }

    public void StopMove()
    {
        // Pausing keeps the corner list and index, so ResumeMove continues from the same corner. A
        // pending WaitTimeEnd still computes its path while the tank is paused.
        _paused = true;
    }

    public void ResumeMove()
    {
        _paused = false;
    }

    #endregion    

    private void OnDrawGizmos()
    {
        // Draws the last computed NavMesh path and marks the corner currently being approached.
        if (_path != null)
        {
            for (int i = 0; i < _path.corners.Length - 1; i++)
                Gizmos.DrawLine(_path.corners[i], _path.corners[i + 1]);

            for (int i = 0; i < _path.corners.Length; i++)
                Gizmos.DrawSphere(_path.corners[i], 0.5f);

            if (_points != null)
                if (_current < _points.Length)
                Gizmos.DrawWireSphere(_points[_current], 1f);
        }
    }

    #region Serialized Types

    [System.Serializable]
    public class Waypoint
    {
        public float SpeedMultiplier = 1f;        
        public float WaitTime;
        public UnityEvent _OnArrive;
        public Vector3 Point;
    }

    #endregion
}
