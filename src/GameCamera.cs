/*
 * Follows an orbit target through Orbitable and layers a scope mode, a random decaying shake and a
 * short shot recoil on top. LateUpdate lets the base class place the transform first. It then adds
 * the shake and the recoil as a position and rotation offset baked into worldToCameraMatrix, so
 * these offsets never move the transform itself. Shake and ShotCamAnim only set up state, and the
 * offsets advance each frame inside LateUpdate.
 */
using UnityEngine;

public class GameCamera : Orbitable {

	[SerializeField]
	AnimationCurve	_zOffset;
	[SerializeField]
	AnimationCurve	_xRotOffset;
	[SerializeField]
	AnimationCurve	_shotTimePass;

	[SerializeField]
	bool			_shotAnimation = true;

    AnimationCurve _shakeAnimX;
    AnimationCurve _shakeAnimY;
    bool _shakeActive = false;
    bool _shakeLoop = false;

    bool _shotActive = false;

    Vector3 _shakeOffset;

    float _intensity = 0f;
    float _force = 0f;
    float _density = 0f;

	float _timerShot = 0;

	float _shotZOffset;
	float _shotPitchOffset;

	bool _scoping;

	public void Scope(bool scope)
	{
		_scoping = scope;

		if (scope)
			_camera.fieldOfView = 10f;
		else
			_camera.fieldOfView = 60f;
	}

	protected override void LateUpdate () 
	{
		base.LateUpdate ();

		if (GetTarget() == null)
			return;

		// In scope mode the camera sits at the target's position at a fixed height of 1.2, with
		// its forward flattened onto the horizontal plane.
		if (_scoping)
		{
			transform.position = _target.position;
			transform.position = new Vector3 (transform.position.x, 1.2f, transform.position.z);

			Vector3 forward = _camera.transform.forward;
			forward.y = 0;
			forward.Normalize ();
			_camera.transform.forward = forward;
		}

        UpdateShake();

        Vector3 extraOffset = Vector3.zero;
        Quaternion extraRotOffset = Quaternion.identity;

        extraOffset += _shakeOffset;
        extraRotOffset.eulerAngles += _shakeOffset;

        if (_shotAnimation)
        {
            UpdateShot();

            extraOffset += Vector3.forward * _shotZOffset;
            extraRotOffset.eulerAngles += Vector3.right * _shotPitchOffset;
        }

        // The z scale of -1 converts the transform's view into Unity's camera space, which looks
        // down negative z.
        Matrix4x4 mat	 = Matrix4x4.TRS (extraOffset, extraRotOffset, new Vector3(1,1,-1));

        _camera.worldToCameraMatrix = mat * transform.worldToLocalMatrix;
	}

    void UpdateShake()
    {
        if(_shakeActive)
        {
            float xShake = _shakeAnimX.Evaluate(Time.time);
            float yShake = _shakeAnimY.Evaluate(Time.time);

			_shakeOffset.x = xShake;
			_shakeOffset.y = yShake;

			if (Time.time > _shakeAnimX[_shakeAnimX.length - 1].time)
			{
				if (Time.time > _shakeAnimY[_shakeAnimY.length - 1].time)
				{
					_shakeActive = false;

					_shakeOffset = Vector3.zero;

					if(_shakeLoop)
					{
						Shake(_intensity, _force, _density, true);
					}
				}
			}
        }
    }

    void UpdateShot()
	{
        if (_shotActive)
		{
			// The timer advances faster or slower as _shotTimePass dictates at its current value;
			// the animation ends once the timer reaches 1.
			_timerShot += Time.deltaTime * _shotTimePass.Evaluate(_timerShot);

			if (_timerShot < 1f)
			{
				_shotZOffset = _zOffset.Evaluate(_timerShot);
				_shotPitchOffset = _xRotOffset.Evaluate(_timerShot);
			}
			else
			{
				_shotActive = false;

				_timerShot = 0;
				_shotZOffset = 0;
				_shotPitchOffset = 0;
			}
        }
	}

    public void StopShake()
    {
        _shakeLoop = false;
    }

    /// <summary>
    /// Builds two curves keyed in absolute Time.time: a zero key now, then density random keys
    /// spaced intensity seconds apart with a radius that halves each step, then a final zero key.
    /// For intensity 0.1, force 2 and density 3, keys fall at +0.1, +0.2 and +0.3 with radius at
    /// most 2, 1 and 0.5, and the shake ends at +0.4. A looping shake restarts with the stored,
    /// unhalved force.
    /// </summary>
    public void Shake(float intensity, float force, float density, bool loop = false)
    {
        _shakeLoop = loop;

        _intensity = intensity;
        _force = force;
        _density = density;

        _shakeAnimX = new AnimationCurve();
        _shakeAnimY = new AnimationCurve();

        float time = Time.time;

        _shakeAnimX.AddKey(time, 0);
        _shakeAnimY.AddKey(time, 0);

        for (int i = 0; i < density; i++)
        {
            time += intensity;

            Vector2 offset = Random.insideUnitCircle * force;

            _shakeAnimX.AddKey(time, offset.x);
			_shakeAnimY.AddKey(time, offset.y);

            force *= 0.5f;
        }

        time += intensity;

        _shakeAnimX.AddKey(time, 0);
        _shakeAnimY.AddKey(time, 0);
        

        _shakeActive = true;
    }

    public void ShotCamAnim()
    {
        _shotActive = true;
		_timerShot = 0f;
    }
}
