/*
 * Orbits this camera around a target transform at a pitch and yaw set by callers, with smoothing,
 * pitch-driven zoom and collision pull-in. SetTarget assigns the target and snaps the orbit to its
 * initial pose. After that, SetRotation only sets target angles, while InstantRotation also snaps
 * to them. Each LateUpdate eases the current angles toward the targets, derives distance from
 * pitch, shortens it when a raycast from the target hits geometry, places the transform and writes
 * a view matrix shifted by VisualOffset. SetNewDistance is a coroutine that blends the limits and
 * position offset to new values over about one second.
 */
using UnityEngine;
using System.Collections;

public abstract partial class Orbitable : MonoBehaviour
{
    /// <summary>
    /// Raycast layer mask that includes every layer except 2, 5, 8, 10 and 21.
    /// </summary>
    public static readonly int IgnoreMask = ~(1 << 2 | 1 << 5 | 1 << 8 | 1 << 10 | 1 << 21);

    // Local Config Variables
    [SerializeField]
    private float _distanceMin = 1f;
    [SerializeField]
    private float _distanceMax = 5f;
    [SerializeField]
    private float _yMinLimit = 10f;
    [SerializeField]
    private float _yMaxLimit = 45f;

    /// <summary>
    /// Smoothing rate: each frame closes Time.deltaTime * _drag of the remaining angle gap, about
    /// 6.4% at drag 4 and 60 frames per second.
    /// </summary>
    [SerializeField]
    private float _drag = 4f;

    [SerializeField]
    private bool _zoom = true;

    /// <summary>
    /// Sampled at the yaw angle to raise the lower pitch limit by a yaw-dependent amount.
    /// </summary>
    [SerializeField]
    AnimationCurve _yMinCurve;

    public float YMinLimit
    {
        get
        {
            return _yMinLimit;
        }

        set
        {
            _yMinLimit = value;
        }
    }

    public float YMaxLimit
    {
        get
        {
            return _yMaxLimit;
        }

        set
        {
            _yMaxLimit = value;
        }
    }

    public float MinDistance
    {
        get
        {
            return _distanceMin;
        }

        set
        {
            _distanceMin = value;
        }
    }

    public float MaxDistance
    {
        get
        {
            return _distanceMax;
        }

        set
        {
            _distanceMax = value;
        }
    }

    public Vector3 PosOffset
    {
        get
        {
            return _posOffset;
        }

        set
        {
            _posOffset = value;
        }
    }

    public Vector3 VisualOffset
    {
        get
        {
            return _visualOffset;
        }

        set
        {
            _visualOffset = value;
        }
    }

    // Variables for Rotation
    protected Transform _target;    // target to orbit around
    private float _distance;        // current orbit distance

    /// <summary>
    /// Holds pitch (Euler x) even though callers pass it as their y; the Y fields hold yaw.
    /// </summary>
    private float _targetRotationX;
    private float _targetRotationY;

    private float _currentRotationX;
    private float _currentRotationY;


    protected Camera _camera;

    private float _yMinOffset;
    
    /// <summary>
    /// Yaw 0 and pitch at the lower limit; Init uses this as the starting pose.
    /// </summary>
    public Vector2 InitialRotation
    {
        get
        {
            return new Vector2(0, YMinLimit);
        }
    }


    public virtual void SetTarget(Transform target)
    {
        SetTarget(target, Vector3.zero);
    }

    /// <summary>
    /// Unlike SetTarget, keeps the current angles and distance, and the next LateUpdate orbits the
    /// new target from there.
    /// </summary>
    public virtual void SwitchTarget(Transform target)
    {
        _target = target;
    }

    public Transform GetTarget()
    {
        return _target;
    }

    public virtual void SetTarget(Transform target, Vector3 offset)
    {
        _target = target;
        _rotationOffset = offset;

        Init();
    }

    /// <summary>
    /// Sets only the target angles for LateUpdate to ease toward. x is yaw; y is pitch and is
    /// written back to the caller clamped between the yaw-adjusted lower limit and _yMaxLimit.
    /// </summary>
    public void SetRotation(ref float x, ref float y)
    {
        if (_yMinCurve != null)
        {
            _yMinOffset = _yMinCurve.Evaluate(x);
        }

        y = ClampAngle(y, YMinLimit + _yMinOffset, _yMaxLimit);

        _targetRotationX = y;
        _targetRotationY = x;
    }

    /// <summary>
    /// Clamps the same way as SetRotation(ref, ref), but copies the targets into the current angles
    /// and positions the transform at once, so no easing occurs.
    /// </summary>
    public void InstantRotation(ref float x, ref float y)
    {
        if (_yMinCurve != null)
        {
            _yMinOffset = _yMinCurve.Evaluate(x);
        }

        y = ClampAngle(y, YMinLimit + _yMinOffset, _yMaxLimit);

        _targetRotationX = y;
        _targetRotationY = x;

        _currentRotationX = _targetRotationX;
        _currentRotationY = _targetRotationY;

        SetRotation(_currentRotationX, _currentRotationY, _distance);
    }

    /// <summary>
    /// Factor 0 gives MinDistance and 1 gives MaxDistance; with zoom on, LateUpdate recomputes
    /// distance from pitch and overrides this value.
    /// </summary>
    public void SetDistance(float distanceFactor)
    {
        _distance = Mathf.Lerp(MinDistance, MaxDistance, distanceFactor);
    }

    public virtual void EnableOrbit()
    {
        enabled = true;
    }

    public virtual void DisableOrbit()
    {
        enabled = false;
    }

    void Awake()
    {
        _camera = GetComponent<Camera>();
    }

    void Init()
    {
        _targetRotationY = YMinLimit;

        float x = InitialRotation.x;
        float y = InitialRotation.y;
        SetRotation(ref x, ref y);

        // Starting the current angles equal to the targets avoids an easing sweep from zero angles
        // on the first frames.
        _currentRotationX = _targetRotationX;
        _currentRotationY = _targetRotationY;


        if (_yMinCurve != null)
        {
            _yMinOffset = _yMinCurve.Evaluate(x);
        }

        float factor = (_currentRotationX - YMinLimit + _yMinOffset) / (_yMaxLimit - YMinLimit);
        _distance = Mathf.Lerp(_distanceMin, _distanceMax, factor);

        SetRotation(_currentRotationX, _currentRotationY, _distance);
    }

    protected virtual void LateUpdate()
    {
        if (_target == null)
        {
            return;
        }

        _currentRotationX = Mathf.LerpAngle(_currentRotationX, _targetRotationX, Time.deltaTime * _drag);
        _currentRotationY = Mathf.LerpAngle(_currentRotationY, _targetRotationY, Time.deltaTime * _drag);

        if (_zoom)
        {
            // Higher pitch places the camera farther out: with limits 10 and 45, no offset and
            // distances 1 to 5, pitch 27.5 gives factor 0.5 and distance 3.
            float factor = (_currentRotationX - YMinLimit + _yMinOffset) / (_yMaxLimit - YMinLimit);
            _distance = Mathf.Lerp(_distanceMin, _distanceMax, factor);
        }


        Vector3 dir = Quaternion.Euler(_currentRotationX, _currentRotationY, 0) * Vector3.back;
        _distance = Mathf.Clamp(_distance, _distanceMin, _distanceMax);

        float offsetFix = 1.5f;

        RaycastHit hit;
        // Casts from the target toward the camera, 1.5 units past the orbit distance. On a hit the
        // camera stays 1.5 units short of the hit but no nearer than _distanceMin; distance 5 with
        // a hit at 3 gives 1.5.
        if (Physics.Raycast(_target.position, dir, out hit, _distance + offsetFix, IgnoreMask))
        {
            _distance = Mathf.Clamp(_distance, _distanceMin, Mathf.Max(_distanceMin, hit.distance - offsetFix));
        }

        SetRotation(_currentRotationX, _currentRotationY, _distance);

        Vector3 moveVector = _visualOffset;
        Quaternion rotVector = Quaternion.identity;

        // The -1 z scale matches Unity's view space, where the camera looks down negative z, so
        // the view renders from this transform and is translated by _visualOffset without moving
        // the transform.
        Matrix4x4 m = Matrix4x4.TRS(moveVector, rotVector, new Vector3(1f, 1f, -1f));
        _camera.worldToCameraMatrix = m * transform.worldToLocalMatrix;
    }

    void SetRotation(float x, float y, float distance)
    {
        if (_target == null)
        {
            return;
        }

        // Places the transform distance units behind the target along the rotated forward, plus
        // _posOffset. _rotationOffset is applied afterwards to the rotation only, so it does not
        // change the position.
        Quaternion q = Quaternion.Euler(x, y, 0);
        Vector3 d = new Vector3(0, 0, -distance);

        Vector3 pos = (q * d) + _target.position + _posOffset;

        transform.rotation = q;
        transform.position = pos;
        transform.Rotate(_rotationOffset);
    }

    float ClampAngle(float angle, float min, float max)
    {
        // Brings angles just outside ±360 back by one turn before clamping them to the limits.
        if (angle < -360)
        {
            angle += 360;
        }

        if (angle > 360)
        {
            angle -= 360;
        }

        return Mathf.Clamp(angle, min, max);
    }

    /// <summary>
    /// Blends limits and offset from their current values along an ease-in-out curve over about one
    /// second of scaled time, yielding each frame; it must be run with StartCoroutine.
    /// </summary>
    public IEnumerator SetNewDistance(float minDistance, float maxDistance, float minYDist, float maxYDist, Vector3 posOffset)
    {
        float time = 0f;
        AnimationCurve curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        float distMin = _distanceMin;
        float distMax = _distanceMax;

        float yMinLimit = YMinLimit;
        float yMaxLimit = _yMaxLimit;
        Vector3 posOff = _posOffset;

        while (time < 1f)
        {
            time += Time.deltaTime;

            float factor = curve.Evaluate(time);

            _distanceMin = Mathf.Lerp(distMin, minDistance, factor);
            _distanceMax = Mathf.Lerp(distMax, maxDistance, factor);

            _yMinLimit = Mathf.Lerp(yMinLimit, minYDist, factor);
            _yMaxLimit = Mathf.Lerp(yMaxLimit, maxYDist, factor);
            _posOffset = Vector3.Lerp(posOff, posOffset, factor);

            yield return new WaitForEndOfFrame();
        }

        // Snaps to the exact targets, since the last frame's time can overshoot 1.
        _distanceMin = minDistance;
        _distanceMax = maxDistance;
        YMinLimit = minYDist;
        _yMaxLimit = maxYDist;
        _posOffset = posOffset;
    }
}
