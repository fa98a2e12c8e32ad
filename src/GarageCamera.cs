/*
 * Drives an orbiting garage camera from touch input: a one-finger drag turns it, a two-finger
 * pinch changes the field of view between _fovMin and _fovMax, and after five seconds without a
 * one-finger drag it turns slowly on its own. SetVisualOffset eases the inherited VisualOffset
 * between zero and _visualOffsetGarage, while a second coroutine eases the field of view back to
 * _fovMax. The two angles are kept here and passed to SetRotation whenever they change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GarageCamera : Orbitable
{
    [SerializeField]
    private TouchDrag _touchDrag;
    [SerializeField]
    private Transform _cameraTarget;

    [SerializeField]
    private float _InitialCamRotation = 240f;
    [SerializeField]
    private float _InitialCamHeight = 12.6f;

    [SerializeField]
    private float _fovMin;
    [SerializeField]
    private float _fovMax;
    [SerializeField]
    private float _deltaTimeToTransition;
    [SerializeField]
    private Vector3 _visualOffsetGarage;

    private float _camRotationX = 0;
    private float _camRotationY = 0;
    private float _idleTimer = 0;
    
    private float _fov;
    private float _fovDelta;

    private void Start()
    {
        _idleTimer = 0;
        SetTarget(_cameraTarget);
        var rot = InitialRotation;
        _camRotationX = rot.x;
        _camRotationY = rot.y;

        _camRotationX = _InitialCamRotation;
        _camRotationY = _InitialCamHeight;

        // The angles are passed by ref, so whatever SetRotation writes back becomes the stored
        // angle that later drags and idle turning start from.
        SetRotation(ref _camRotationX, ref _camRotationY);

        _fov = _camera.fieldOfView;
        // _fovDelta is computed only once, so changing _fovMin or _fovMax after Start does not
        // change the pinch step size.
        _fovDelta = _fovMax - _fovMin;
    }

    public void SetVisualOffset(bool state)
    {
        // Entering or leaving the garage offset also restores the field of view to _fovMax.
        ResetFov();
        if (state)
        {
           StartCoroutine(ChangeVisualState(VisualOffset, _visualOffsetGarage));
        }
        else
        {
            StartCoroutine(ChangeVisualState(VisualOffset, Vector3.zero));
        }
    }

    private IEnumerator ChangeVisualState(Vector3 _from, Vector3 _to)
    {
        var deltaT = _deltaTimeToTransition;
        var timer = 0f;
        // The curve spans time 0 to deltaT, so timer can be passed to it directly and the weight
        // reaches 1 after _deltaTimeToTransition seconds.
        var curve = AnimationCurve.EaseInOut(0f, 0f, deltaT, 1f);
        while (timer < deltaT)
        {
            timer += Time.deltaTime;
            VisualOffset = Vector3.Lerp(_from, _to, curve.Evaluate(timer));
            yield return null;
        }
        // The last frame usually overshoots deltaT, so the end value is set exactly here. With a
        // zero duration the loop never runs and this line is the whole transition.
        VisualOffset = _to;
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        if (_touchDrag.IsDragging)
        {
            if (_touchDrag.Fingers.Count > 1)
            {
                //zoom
                var p1 = _touchDrag.Fingers[0].LastPosition;
                var p2 = _touchDrag.Fingers[1].LastPosition;
                var oldDistance = (p1 - p2).magnitude;
                var intensity = (_touchDrag.Fingers[0].LastPosition + _touchDrag.Fingers[0].InputDelta) - (_touchDrag.Fingers[1].LastPosition + _touchDrag.Fingers[1].InputDelta);
                var newDistance = intensity.magnitude;
                // This is positive when the fingers move together. An old distance of 200 px and a
                // new one of 180 px gives +20, which raises _fov and zooms out. Spreading the
                // fingers lowers _fov.
                var distanceDifferences = oldDistance - newDistance;
                // The zoom step is scaled by _fov itself. For example, a range of 30 to 60 gives
                // _fovDelta 30, and at _fov 45 the step is 45/60 = 0.75 per pixel.
                var percent = Mathf.Abs(_fov) / (_fovDelta * 2);
                _fov += (distanceDifferences * percent);
                _fov = Mathf.Clamp(_fov, _fovMin, _fovMax);
                _camera.fieldOfView = _fov;
            }
            else if (_touchDrag.Fingers.Count == 1)
            {
                var swipe = _touchDrag.Fingers[0].InputDelta;
                // Horizontal swipes turn twice as fast as vertical ones, and each axis is capped
                // at 30 per frame. A 20 px sideways swipe adds 30, not 40.
                _camRotationX += Mathf.Clamp(swipe.x * 2, -30f, 30f);
                _camRotationY -= Mathf.Clamp(swipe.y, -30f, 30f);
                SetRotation(ref _camRotationX, ref _camRotationY);
                // Only a one-finger drag resets the idle timer, so a long pinch does not hold off
                // idle turning.
                _idleTimer = 0.0f;
            }
        }

        _idleTimer += Time.deltaTime;
        // After five seconds idle, _camRotationX grows by one unit per second of scaled time.
        if (_idleTimer > 5f)
        {
            _camRotationX += Time.deltaTime;
            SetRotation(ref _camRotationX, ref _camRotationY);
        }

    }

    public void ResetFov()
    {
        // With no camera, or with the camera inactive or disabled, the field of view is left as it
        // is.
        if (_camera == null || !_camera.isActiveAndEnabled)
        {
            return;
        }
        StartCoroutine(ResetFovCor());
    }

    private IEnumerator ResetFovCor()
    {
        var deltaT = _deltaTimeToTransition;
        var timer = 0f;
        var curve = AnimationCurve.EaseInOut(0f, 0f, deltaT, 1f);
        while (timer < deltaT)
        {
            timer += Time.deltaTime;
            // Each frame lerps from the _fov that was already moved, so the approach compounds and
            // runs ahead of the curve. The snap after the loop makes the end value exact.
            _fov = Mathf.Lerp(_fov, _fovMax, curve.Evaluate(timer));
            _camera.fieldOfView = _fov;
            yield return null;
        }
        _fov = _fovMax;
        _camera.fieldOfView = _fov;
    }

}
