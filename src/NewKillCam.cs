/*
 * Plays a slow-motion shot that follows a bullet from one point to another, then shakes the
 * camera. StartKillCam or the H key stores the endpoints, shows the bullet, starts its sound and
 * launches one coroutine. That coroutine drives the main camera, field of view, optional motion
 * blur, global time scale and bullet transform from curves sampled at one shared 0-to-1 progress
 * value. When progress reaches 1 it restores the time scale, removes the blur, invokes _OnFinish
 * and hides the bullet. It then runs a fading shake from the camera's final position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityEngine.Events;

public partial class NewKillCam : MonoBehaviour
{
    [SerializeField]
    GameObject _bulletObject;

    [SerializeField]
    Transform _moveFrom;
    [SerializeField]
    Transform _moveTo;

    /// <summary>
    /// Duration in scaled seconds; every curve below is sampled at progress elapsed / _time, which
    /// runs from 0 to 1.
    /// </summary>
    [SerializeField]
    float _time;
    [SerializeField]
    AnimationCurve _timeScale;
    [SerializeField]
    AnimationCurve _motionBlurCurve;
    [SerializeField]
    AnimationCurve _interpolateMainCamToBullet;
    [SerializeField]
    AnimationCurve _bullet;
    [SerializeField]
    AnimationCurve _camRotateAroundBullet;
    [SerializeField]
    float _camRotFrom;
    [SerializeField]
    float _camRotTo;
    [SerializeField]
    AnimationCurve _camFov;
    [SerializeField]
    float _camFOVIntensity;

    [SerializeField]
    float _blurIntensity;
    [SerializeField]
    Shader _blurShader;

    [SerializeField]
    AudioSource _bulletAudioSource;
    [SerializeField]
    float _soundVolumeDecay = 1.0f;

    [SerializeField]
    float _shakeIntensity = 2f;
    [SerializeField]
    float _shakeTime = 2f;

    public UnityEvent _OnFinish;

    /// <summary>
    /// Main camera field of view captured at start; the coroutine adds _camFov scaled by
    /// _camFOVIntensity on top of it.
    /// </summary>
    float _camStartFOV;

    Camera _mainCam;
    MotionBlur _motionBlur;

    public void StartKillCam()
    {
        StartKillCamInternal(_moveFrom.position, _moveTo.position);
    }

    void Update()
    {
        if(Input.GetKeyDown(KeyCode.H))
        {
            StopCoroutine(GoKillCamCoroutine(_from, _to));
            StartKillCam();
        }
    }

    public void StartKillCam(Vector3 from, Vector3 to)
    {
        StartKillCamInternal(from, to);
    }

    public void StartKillCamInternal(Vector3 from, Vector3 to)
    {
        _mainCam = Camera.main;
        // Drops any custom view matrix set earlier so the camera renders from its transform, which
        // the coroutine moves each frame.
        _mainCam.ResetWorldToCameraMatrix();

        _camStartFOV = _mainCam.fieldOfView;

        _mainCam.nearClipPlane = 0.1f;
        // Motion blur is used only above quality level 1; an existing component is reused, and
        // blur starts at zero so the first frame is unblurred.
        if(QualitySettings.GetQualityLevel() > 1)
        {
            if (_motionBlur == null)
                _motionBlur = _mainCam.gameObject.AddComponent<MotionBlur>();
            _motionBlur.shader = _blurShader;
            _motionBlur.blurAmount = 0;
        }

        _bulletObject.SetActive(true);
        _from = from;
        _to = to;
        _bulletAudioSource.Play();
        StartCoroutine(GoKillCamCoroutine(_from, _to));
    }

    IEnumerator GoKillCamCoroutine(Vector3 from, Vector3 to)
    {
        float elapsed = 0f;
        float current = 0f;
        float bulletSpin = 0;

        Vector3 initialCamPos = _mainCam.transform.position;

        Vector3 bulletOldPos = from;

        // Helper object that copies the camera's pose; it is carried along with the bullet and
        // orbited around it, and the camera is interpolated from it.
        GameObject dummyObject = new GameObject();
        Transform camCircle = dummyObject.transform;
        camCircle.position = _mainCam.transform.position;
        camCircle.rotation = _mainCam.transform.rotation;
        camCircle.localScale = _mainCam.transform.localScale;

        Vector3 cameraRotationAxis = new Vector3(0,1,0);

        while (current < 1f)
        {
            elapsed += Time.deltaTime;
            // Because elapsed sums scaled Time.deltaTime and the loop itself sets Time.timeScale
            // from a curve, a slow-motion value stretches the real duration, and a value of zero
            // stops progress from advancing.
            current = elapsed / _time;

            Quaternion shootRotation = Quaternion.LookRotation(_to - _from);

            _bulletPos = Vector3.Lerp(from, to, _bullet.Evaluate(current));

            // Shifting the helper by the bullet's step keeps its offset to the bullet; it then
            // orbits 0.4 degrees per frame about the vertical axis through the bullet.
            camCircle.position = camCircle.position + (_bulletPos - bulletOldPos);
            camCircle.RotateAround(_bulletPos, cameraRotationAxis, 0.4f);

            bulletOldPos = _bulletPos;

            initialCamPos = camCircle.position;

            Vector3 camToBulletDir = (camCircle.position - _bulletPos).normalized;

            // At curve value 0 the camera sits on the helper, and at 1 it sits one unit from the
            // bullet on the helper's side.
            _mainCam.transform.position = Vector3.Lerp(
                                                    initialCamPos,
                                                    _bulletPos + camToBulletDir,
                                                   _interpolateMainCamToBullet.Evaluate(current));

            _mainCam.transform.rotation = camCircle.rotation;

            _mainCam.fieldOfView = _camStartFOV + _camFOVIntensity * _camFov.Evaluate(current);

            if (_motionBlur != null)
            {
                _motionBlur.blurAmount = _motionBlurCurve.Evaluate(current) * _blurIntensity;
            }
            Time.timeScale = _timeScale.Evaluate(current);

            _bulletObject.transform.position = _bulletPos;
            _bulletObject.transform.rotation = shootRotation;
            // bulletSpin keeps growing, and rotation was just reset to the shot direction, so the
            // roll applied equals the running total: 100 degrees per scaled second.
            _bulletObject.transform.Rotate(0, 0, bulletSpin += Time.deltaTime * 100);

            _bulletAudioSource.volume -= _soundVolumeDecay * Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }
        
        // Restores normal time, since the loop leaves whatever value the last curve sample set.
        Time.timeScale = 1.0f;

        if (_motionBlur != null)
        {
            Destroy(_motionBlur);
            _motionBlur = null;
        }

        _OnFinish.Invoke();

        _bulletObject.SetActive(false);

        // camera shake
        elapsed = 0f;
        current = 0f;
        Vector3 camPos = _mainCam.transform.position;
        // Each frame restarts from the stored position and adds a random offset whose radius fades
        // linearly; with _shakeIntensity 2 and progress 0.5 the offset stays within 1 unit.
        while (current < 1f)
        {
            elapsed += Time.deltaTime;
            current = elapsed / _shakeTime;

            _mainCam.transform.position = camPos;
            _mainCam.transform.position += UnityEngine.Random.insideUnitSphere * Mathf.Lerp(_shakeIntensity, 0f, current);

            yield return new WaitForEndOfFrame();
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.DrawLine(_from, _to);
        Gizmos.DrawSphere(_bulletPos, 0.2f);
    }
}
