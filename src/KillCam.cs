/*
 * Plays a slow-motion shot that follows a bullet from a start transform to a hit point on a
 * target. Show places the camera at _startPos, resets the run state and turns on the bullet. While
 * running, Update advances _normalPosition from about 0 to 1, moves the bullet along that
 * fraction, and reads time scale, follow distance, blur and field of view from curves at that
 * fraction. When the bullet arrives, the running phase switches to a death phase and Finished is
 * invoked. If _endPos is set, the death phase eases the camera there with a shake. Otherwise the
 * camera drifts and looks at the hit point. Reset restores the time scale and deactivates the
 * object.
 */
using UnityEngine;
using UnityEngine.Events;

public partial class KillCam : MonoBehaviour
{
    [SerializeField]
    float _timeScale;
    [SerializeField]
    float _timeScaleSpeed;
    [SerializeField]
    float _timeScaleRecoverSpeed;
    [SerializeField]
    AnimationCurve _timeScaleCurve;
    [SerializeField]
    AnimationCurve _followDistance;
    [SerializeField]
    float _offsetMinDistance;
    [SerializeField]
    float _camEvadeAcceleration;
    [SerializeField]
    float _bulletSpeed;
    [SerializeField]
    float _bulletAcceleration;
    [SerializeField]
    float _bulletStartOffset;
    [SerializeField]
    float _camAcceleration;
    [SerializeField]
    float _camSideFriction;
    [SerializeField]
    float _camLookSpeed;
    [SerializeField]
    float _camLookForward;
    [SerializeField]
    float _camDamping;
    [SerializeField]
    Vector2 _camSideAmplitude;
    [SerializeField]
    float _camSideSpeed;
    [SerializeField]
    float _camRoll;
    [SerializeField]
    float _camEndFOV;
    [SerializeField]
    float _deathFOVSpeed;
    [SerializeField]
    float _hitViewPullback;
    [SerializeField]
    float _hitableExtraPullback = 150.0f;
    [SerializeField]
    AnimationCurve _deathFOVCurve;
    [SerializeField]
    float _hitableEndTimeScale = 0.9f;
    [SerializeField]
    float _deathFOVIntensity;
    [SerializeField]
    float _deathCamFriction;
    [SerializeField]
    float _deathCamEvade;
    [SerializeField]
    float _deathCamRotate;
    [SerializeField]
    float _detahCamDirection = 1;
    [SerializeField]
    float _deathCamMaxDistance;
    [SerializeField]
    float _deathCamShakeIntensity;
    [SerializeField]
    float _deathCamShakeDuration;
    [SerializeField]
    float _deathCamLookDuration;
    [SerializeField]
    float _hitThreshold;
    [SerializeField]
    float _deathTime;
    [SerializeField]
    float _soundVolumeDecay;
    [SerializeField]
    AnimationCurve _motionBlurCurve;
    [SerializeField]
    AnimationCurve _blurCurve;
    [SerializeField]
    Transform _baseCamera;
    [SerializeField]
    GameObject _bulletPrefab;
    [SerializeField]
    Transform _startPos;
    [SerializeField]
    Transform _endPos;
    [SerializeField]
    AnimationCurve _restoreCurve;

    /// <summary>
    /// Holds all child cameras. Every field-of-view change is applied to each of them, and the
    /// first one supplies the starting field of view.
    /// </summary>
    Camera[] _cameras;

    Transform _bullet;
    Transform _target;

    /// <summary>
    /// Real time at the end of the previous Update. It is used to measure frame time that does not
    /// depend on Time.timeScale.
    /// </summary>
    float _lastTime;
    bool _running;
    float _distance;

    /// <summary>
    /// Bullet progress from the start position (0) to the hit point (1). It is capped at 1.
    /// </summary>
    float _normalPosition;
    float _camStartFOV;

    float _deathLookTime;
    float _bulletCurrentSpeed;
    float _deathCurrentTime;

    float _restoreTime;
    bool _death;

    RadialBlur _radialBlur;
    BlurEffect _blur;

    private bool isHitable = false;

    public UnityEvent Finished;
    public float NormalPosition
    {
        get { return _normalPosition; }
    }

    public Camera MainCamera
    {
        get { return _baseCamera.GetComponent<Camera>(); }
    }

    void OnEnable()
    {
        _cameras = GetComponentsInChildren<Camera>();
        // This needs at least one child Camera, or indexing the array fails.
        _camStartFOV = _cameras[0].fieldOfView;
        // The base camera stays hidden until Show turns it on.
        _baseCamera.gameObject.SetActive(false);
        _blur = _baseCamera.GetComponent<BlurEffect>();
        _radialBlur = _baseCamera.GetComponent<RadialBlur>();
        if (_bullet == null)
        {
            StartCoroutine(CreateBullet());
        }

        _restoreTime = 0f;
    }

    private System.Collections.IEnumerator CreateBullet()
    {
        _bullet = Object.Instantiate(_bulletPrefab).transform;
        _bullet.transform.parent = transform;
        Utils.ResetLocal(_bullet);
        yield return null;
        // The bullet is hidden one frame after it is created and parented. Show turns it on again.
        _bullet.gameObject.SetActive(false);
    }

    public void Show(Transform target)
    {
        Show(transform, target, Vector3.zero);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void ShowDelay(Transform target)
    {
        // The object is activated first because a coroutine cannot start on an inactive object.
        gameObject.SetActive(true);
        StartCoroutine(ShowCoroutine(target));
    }

    private System.Collections.IEnumerator ShowCoroutine(Transform target)
    {
        // The delay is in scaled time, so a low Time.timeScale lengthens it.
        yield return new WaitForSeconds(0.05f);
        Show(transform, target, Vector3.zero);
    }

    /// <summary>
    /// Show bullet to target
    /// </summary>
    /// <param name="target">Point target</param>
    public void Show(Transform start, Transform target, Vector3 hitPoint)
    {
        gameObject.SetActive(true);
        if (_bullet == null)
        {
            CreateBullet();
        }

        var pos = _startPos;
        _camPosition = pos.position + pos.TransformDirection(_startOffset);
        isHitable = true;

        _baseCamera.gameObject.SetActive(true);
        _baseCamera.position = _camPosition;
        _baseCamera.rotation = pos.rotation;
        foreach (var c in _cameras)
        {
            c.fieldOfView = _camStartFOV;
        }

        _bullet.gameObject.SetActive(true);
        _startPosition = start.position;
        _distance = (target.position - _startPosition).magnitude;
        // The run starts partway along the path. An offset of 2 over a distance of 100 starts at
        // 0.02.
        _normalPosition = _bulletStartOffset / _distance;
        _bullet.position = start.position;
        _bullet.rotation = start.rotation;
        _target = target;
        _hitPoint = hitPoint;
        _running = true;
        _death = false;
        _deathCurrentTime = 0f;
        _deathLookTime = 0f;
        _restoreTime = 0f;
        _velocity = Vector3.zero;
        _camOffsetVelocity = _startOffsetVelocity * _camSideSpeed;
        _camOffset = new Vector3(_camSideAmplitude.x, _camSideAmplitude.y, 0);
        _lastTime = Time.realtimeSinceStartup;
        _deathCamRotate *= _detahCamDirection;
        // Slow motion applies immediately from the curve's start value, before the first Update.
        Time.timeScale = _timeScaleCurve.Evaluate(0f);

    }

    public bool Running
    {
        get { return _running; }
    }

    public void Reset()
    {
        // Time scale is restored at once, but the deactivation waits until the end of the frame.
        StartCoroutine(WaitToDeactive());
        Time.timeScale = 1.0f;
    }

    private System.Collections.IEnumerator WaitToDeactive()
    {
        yield return new WaitForEndOfFrame();
        gameObject.SetActive(false);
    }

    private float HitableExtraPullBack
    {
        get
        {
            // This factor multiplies _hitViewPullback when the bullet arrives.
            return isHitable ? _hitableExtraPullback : 1f;
        }
    }

    private float HitableEndTimeScale
    {
        get
        {
            return isHitable ? _hitableEndTimeScale : 1.0f;
        }
    }

    void Update()
    {
        if (_running)
        {
            // The elapsed time is measured in real time.
            var preDeltaTime = Time.realtimeSinceStartup - _lastTime;
            // we had to use this variable because deltaTime depends on Time.timeScale
            preDeltaTime = Mathf.Clamp(preDeltaTime, 0, 0.02f);

            Time.timeScale = Mathf.Lerp(Time.timeScale, _timeScale, _timeScaleSpeed * preDeltaTime);

            // The hit point is a local offset on the target, recomputed every frame so the bullet
            // follows a moving target.
            Vector3 targetPos = _target.TransformPoint(_hitPoint);
            _bullet.LookAt(targetPos);

            _bulletCurrentSpeed = Mathf.Lerp(_bulletCurrentSpeed, _bulletSpeed, preDeltaTime * _bulletAcceleration);
            _distance = (targetPos - _startPosition).magnitude;

            if (_normalPosition > 0.0f)
            {
                // Once progress is positive, it grows by speed times scaled deltaTime regardless
                // of distance, so slow motion slows the bullet.
                _normalPosition += _bulletCurrentSpeed * Time.deltaTime;
            }
            else
            {
                // With no start offset, the first step depends on distance. A speed of 2, a
                // deltaTime of 0.01 and a distance of 150 give 75*2*0.01/150 = 0.01, and later
                // frames take the branch above.
                _normalPosition += 75f * _bulletCurrentSpeed * Time.deltaTime / _distance;
            }


            if (_normalPosition > 1f)
            {
                _normalPosition = 1f;
            }

            // Straight-line interpolation between the fixed start and the current hit point.
            _bullet.transform.position = _startPosition * (1f - _normalPosition) + targetPos * _normalPosition;


            Time.timeScale = _timeScaleCurve.Evaluate(_normalPosition);

            // The camera trails the bullet along its backward direction by a distance the curve
            // gives for the current progress.
            _camPosition = _bullet.position - _bullet.forward * _followDistance.Evaluate(_normalPosition);

            _radialBlur.blurStrengh = _motionBlurCurve.Evaluate(_normalPosition);
            // Each blur component is switched off below 0.1 instead of running at a near-zero
            // strength.
            _radialBlur.enabled = _radialBlur.blurStrengh > 0.1f;

            _blur.blurSpread = _blurCurve.Evaluate(_normalPosition);
            _blur.enabled = _blur.blurSpread > 0.1f;

            if (_normalPosition > 0.02f)
            {
                // A spring pulls the side offset back toward zero. It starts at _camSideAmplitude
                // with a kick of _startOffsetVelocity, and it only begins after 2% progress.
                _camOffsetVelocity += -_camOffset * _camSideFriction * preDeltaTime;
                _camOffset += _camOffsetVelocity * preDeltaTime;
            }
            // The bullet is hidden while progress is still zero.
            _bullet.gameObject.SetActive(_normalPosition > 0);

            _baseCamera.position = _camPosition + _bullet.TransformDirection(_camOffset);
            foreach (Camera c in _cameras)
            {
                c.fieldOfView = Mathf.Lerp(_camStartFOV, _camEndFOV, _normalPosition);
            }

            // The up vector tilts toward the camera's right on the side of the x offset, by the
            // offset length times _camRoll, so the view rolls as it swings.
            Vector3 up = Vector3.up + _baseCamera.right * (Mathf.Sign(_camOffset.x)) * _camOffset.magnitude * _camRoll;
            Vector3 lookTarget = _bullet.position - _baseCamera.position;


            // The camera aims at a point pushed ahead of the bullet along its forward direction by
            // _camLookForward.
            _baseCamera.rotation = Quaternion.Slerp(_baseCamera.rotation, Quaternion.LookRotation(lookTarget + _bullet.forward * _camLookForward, up), _camLookSpeed * preDeltaTime);

            if (_normalPosition >= 1f)
            {
                _velocity = _bulletVelocity;
                // Scaling by scaled over real frame time multiplies the velocity by roughly the
                // current time scale.
                _velocity *= Time.deltaTime / (preDeltaTime);
                // Clearing _running means this block, and the Finished invoke below, run once per
                // Show.
                _running = false;
                _death = true;
                // The camera is pulled back along its view direction, by _hitableExtraPullback
                // times _hitViewPullback when isHitable is set.
                _baseCamera.position -= _baseCamera.forward * _hitViewPullback * HitableExtraPullBack;
                Time.timeScale *= HitableEndTimeScale;
                _bullet.gameObject.SetActive(false);
                // These values are the start pose that the _endPos branch eases away from.
                _restoreStartPos = _baseCamera.position;
                _restoreStartRot = _baseCamera.rotation;
                if (Finished != null)
                {
                    Finished.Invoke();
                }
            }

        }
        if (_death && _endPos != null)
        {
            if (_target == null)
                return;
            _radialBlur.enabled = false;
            _blur.enabled = false;
            // _restoreTime accumulates unscaled time, so the ease to _endPos runs at real speed
            // while time is still slowed.
            float normalPos = _restoreCurve.Evaluate(_restoreTime += Time.unscaledDeltaTime);
            Time.timeScale = Mathf.Lerp(Time.timeScale, 1.0f, _timeScaleRecoverSpeed * Time.unscaledDeltaTime * HitableEndTimeScale);
            for (int i = 0; i < _cameras.Length; ++i)
            {
                Camera c = _cameras[i];
                c.fieldOfView = Mathf.Lerp(c.fieldOfView, _camEndFOV, normalPos);
            }
            _baseCamera.position = Vector3.Lerp(_restoreStartPos, _endPos.position, normalPos);
            _baseCamera.rotation = Quaternion.Lerp(_restoreStartRot, _endPos.rotation, normalPos);
            // The shake fades linearly. With a 0.5 s duration and 0.25 s elapsed, t is 0.5 and the
            // shake runs at half intensity. After the duration it stops.
            float t = (_deathCamShakeDuration - _deathCurrentTime) / (_deathCamShakeDuration);
            if (t > 0)
            {
                _baseCamera.position = _baseCamera.position + Random.insideUnitSphere * _deathCamShakeIntensity * t;
            }
            _deathCurrentTime += Time.deltaTime;
        }
        else if (_death)
        {
            if (_target == null)
                return;
            var preDeltaTime = Time.realtimeSinceStartup - _lastTime;
            // we had to use this variable because deltaTime depends on Time.timeScale
            preDeltaTime = Mathf.Clamp(preDeltaTime, 0, 0.02f);
            _radialBlur.enabled = false;
            _blur.enabled = false;
            Time.timeScale = Mathf.Lerp(Time.timeScale, 1.0f, _timeScaleRecoverSpeed * preDeltaTime * HitableEndTimeScale);

            var fovRotation = _deathFOVCurve.Evaluate(_deathCurrentTime * _deathFOVSpeed);
            for (int i = 0; i < _cameras.Length; ++i)
            {
                Camera c = _cameras[i];
                // In this branch the field of view is set directly from the curve times
                // _deathFOVIntensity, not lerped.
                c.fieldOfView = _deathFOVIntensity * fovRotation;
            }

            float t = (_deathCamShakeDuration - _deathCurrentTime) / (_deathCamShakeDuration);
            if (t > 0)
            {
                _baseCamera.position = _baseCamera.position + Random.insideUnitSphere * _deathCamShakeIntensity * t;
            }

            Vector3 targetPos = _target.TransformPoint(_hitPoint);
            
            Vector3 direction = targetPos - _baseCamera.position;
            Vector3 accel = _baseCamera.forward * _deathCamEvade + _baseCamera.right * _deathCamRotate;
            // The push fades as the camera moves away from the hit point. With a maximum of 20 and
            // a distance of 5 the factor is 0.75, and beyond the maximum it turns negative and
            // pulls the camera back.
            accel *= (_deathCamMaxDistance - direction.magnitude) / _deathCamMaxDistance;

            _deathLookTime += Time.deltaTime;
            // For _deathCamLookDuration the velocity eases toward the push and the look target
            // follows the hit point. After that the velocity only decays and the last look target
            // stays fixed.
            if (_deathLookTime <= _deathCamLookDuration)
            {
                _velocity += (accel - _velocity) * _deathCamFriction * Time.deltaTime;
                _deathLookTarget = Quaternion.LookRotation(direction);
            }
            else
            {
                _velocity -= _velocity * _deathCamFriction * Time.deltaTime;
            }
            _baseCamera.position += _velocity * Time.deltaTime;

            _baseCamera.rotation = Quaternion.Lerp(_baseCamera.rotation, _deathLookTarget, _camLookSpeed * Time.deltaTime);


            _deathCurrentTime += Time.deltaTime;
        }
        // This runs every frame, including idle ones, so the next run measures a single frame
        // instead of the time since the last run.
        _lastTime = Time.realtimeSinceStartup;
    }

    void OnApplicationPause(bool pause)
    {
        // Resetting here means the paused span is not counted as one frame after resuming.
        _lastTime = Time.realtimeSinceStartup;
    }
}
