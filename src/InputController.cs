/*
 * Turns player input into Controllable commands. Each frame Process sends the virtual joystick
 * value as the move direction, overridden by WASD off mobile. It also turns the first dragging
 * finger's horizontal movement into a smoothed turret angle. Firing comes from taps or hard
 * presses reported by TouchDrag, from holding Space, or from direct FirePress calls, and
 * ShotDisabled masks every press. The scope toggles on right mouse or ScopePress and slows turret
 * turning.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class InputController : Controller
{
    [SerializeField]
    VirtualJoystick _virtualJoystick;
    [SerializeField]
    TouchDrag _touchDrag;

    Vector2 _direction;
    bool _UpDownActive;
    bool _LeftRightActive;
    bool _fireActive;
    bool _scopeActive;
    /// <summary>
    /// Accumulated turret angle: Process adds to it and only ForceInput sets it outright.
    /// </summary>
    float _turretRotation;
    float _lastTime;
    /// <summary>
    /// Smoothed per-frame turret change; it eases toward the latest drag delta and back to 0 after
    /// a drag ends, so the turret coasts briefly.
    /// </summary>
    float _currentTouchDelta = 0.0f;

    public bool ShotDisabled { get; set; }

    [SerializeField]
    private float _inputTouchLerpMultiplier = 15.0f;

    [SerializeField]
    private float _inputPowerCoefficient = 3.0f;

    [SerializeField]
    private float _inputLinearCoefficient = 6.0f;

    [SerializeField]
    private float _maxAngleDeltaPerUpdate = 45.0f;

    [SerializeField]
    private float _touchOverallSensitivity = 1.0f;

    [SerializeField]
    private float _beginMovingDeltaTimeThreshold = 0.3f;

    [SerializeField]
    private float _lowLinearCoefficient = 0.125f;

    public float InputTouchLerpMultiplier
    {
        get
        {
            return _inputTouchLerpMultiplier;
        }

        set
        {
            _inputTouchLerpMultiplier = value;
        }
    }

    public float InputPowerCoefficient
    {
        get
        {
            return _inputPowerCoefficient;
        }

        set
        {
            _inputPowerCoefficient = value;
        }
    }

    public float InputLinearCoefficient
    {
        get
        {
            return _inputLinearCoefficient;
        }

        set
        {
            _inputLinearCoefficient = value;
        }
    }

    public float LowLinearCoefficient
    {
        get
        {
            return _lowLinearCoefficient;
        }

        set
        {
            _lowLinearCoefficient = value;
        }
    }

    public float MaxAngleDeltaPerUpdate
    {
        get
        {
            return _maxAngleDeltaPerUpdate;
        }

        set
        {
            _maxAngleDeltaPerUpdate = value;
        }
    }

    public float TouchOverallSensitivity
    {
        get
        {
            return _touchOverallSensitivity;
        }

        set
        {
            _touchOverallSensitivity = value;
        }
    }

    public float BeginMovingDeltaTimeThreshold
    {
        get
        {
            return _beginMovingDeltaTimeThreshold;
        }

        set
        {
            _beginMovingDeltaTimeThreshold = value;
        }
    }

    public float TurretRotation
    {
        get
        {
            return _turretRotation;
        }
    }

    public Vector2 JoystickValue
    {
        get
        {
            return _direction;
        }
    }

    void Start()
    {
        // A tap and a hard press both produce a short fire pulse.
        _touchDrag.TapHappened += (Vector2 tapPosition) => FireTap();
        _touchDrag.PressureHappened += () => FireTap();
    }

    protected override void Process()
    {
        // Real elapsed time is capped at one physics step, so a hitch or the first call cannot
        // push the smoothing far. With a 0.02 step and the multiplier 15, a frame moves at most
        // 30% of the way.
        var dt = Time.realtimeSinceStartup - _lastTime;
        dt = Mathf.Clamp(dt, 0, Time.fixedDeltaTime);
        _lastTime = Time.realtimeSinceStartup;

        if (_virtualJoystick.enabled)
        {
            _direction = _virtualJoystick.InputValue;
        }
        else
        {
            _direction = Vector2.zero;
        }

        Vector2 currentDelta = Vector2.zero;
        // The linear gain ramps from the low to the full coefficient over the threshold time after
        // the finger starts moving, which damps the first small movements.
        var beginMovingLinearCoefficient = _lowLinearCoefficient;
        if (_touchDrag.IsDragging)
        {
            currentDelta = _touchDrag.Fingers[0].InputDelta;
            beginMovingLinearCoefficient = Mathf.Lerp(_lowLinearCoefficient, _inputLinearCoefficient, (Time.time - _touchDrag.Fingers[0].StartedMovingTime) / _beginMovingDeltaTimeThreshold);
        }

        _controllable.TouchedScreen(_touchDrag.IsDragging);

        if (Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IOS)
        {
            ProcessKeyboard();
        }

        _controllable.MoveDirection(_direction);

        // The turret change is sign(x)*|x|^power plus x times the gain, clamped to the maximum per
        // update. With x = 0.5, power 3 and gain 6 this gives 0.125 + 3 = 3.125. At the start of a
        // drag, with gain 0.125, it gives 0.125 + 0.0625 = 0.1875.
        var turretDelta = Mathf.Clamp(Mathf.Sign(currentDelta.x) * Mathf.Pow(Mathf.Abs(currentDelta.x), _inputPowerCoefficient) + currentDelta.x * beginMovingLinearCoefficient, -_maxAngleDeltaPerUpdate, _maxAngleDeltaPerUpdate);

        float sensitivity = _touchOverallSensitivity;
        if (_scopeActive)
        {
            // Scoped aiming turns at 30% sensitivity.
            sensitivity *= 0.3f;
        }
        turretDelta *= sensitivity;
        _currentTouchDelta = Mathf.Lerp(_currentTouchDelta, turretDelta, dt * _inputTouchLerpMultiplier);

        _turretRotation += _currentTouchDelta;

        _controllable.TurretAngle(_turretRotation);
    }

    /// <summary>
    /// Keys override joystick axes only while the joystick is enabled. Each flag records that a key
    /// set its axis, so the axis is zeroed once on release; after that the joystick value assigned
    /// in Process stands.
    /// </summary>
    void ProcessKeyboard()
    {
        if (_virtualJoystick.enabled)
        {
            if (Input.GetKey(KeyCode.A))
            {
                _direction.x = -1;
                _UpDownActive = true;
            }
            else if (Input.GetKey(KeyCode.D))
            {
                _direction.x = 1;
                _UpDownActive = true;
            }
            else if (_UpDownActive)
            {
                _direction.x = 0;
                _UpDownActive = false;
            }

            if (Input.GetKey(KeyCode.W))
            {
                _direction.y = 1;
                _LeftRightActive = true;
            }
            else if (Input.GetKey(KeyCode.S))
            {
                _direction.y = -1;
                _LeftRightActive = true;
            }
            else if (_LeftRightActive)
            {
                _direction.y = 0;
                _LeftRightActive = false;
            }
        }

        // Holding Space sends a press every frame; the release is sent once.
        if (Input.GetKey(KeyCode.Space))
        {
            FirePress(true);
            _fireActive = true;
        }
        else if (_fireActive)
        {
            FirePress(false);
            _fireActive = false;
        }

        if (Input.GetMouseButtonDown(1) )
        {
            ScopePress();
        }
    }
    
    /// <summary>
    /// Setting fireState true makes the next desktop frame without Space send a fire release.
    /// </summary>
    public void ForceInput(float turretRotation = 0f, bool fireState = false)
    {
        _turretRotation = turretRotation;
        _fireActive = fireState;
    }

    /// <summary>
    /// Ignored until a Controllable is registered; with ShotDisabled set, presses go out as
    /// releases.
    /// </summary>
    public void FirePress(bool pressed)
    {
        if (_controllable != null)
        {
            _controllable.FireButtonState(pressed && !ShotDisabled);
        }
    }

    public void FireTap()
    {
        StartCoroutine(FirePressTap());
    }

    public void ScopePress()
    {
        if (_controllable != null)
        {
            _scopeActive = !_scopeActive;
            _controllable.ScopeButtonState(_scopeActive);
            HapticFeedback.GenerateFeedback(HapticFeedback.FeedbackType.LIGHT);
        }
    }

    /// <summary>
    /// Fire stays pressed across two physics steps before it is released.
    /// </summary>
    IEnumerator FirePressTap()
    {
        FirePress(true);
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        FirePress(false);
    }
}
