using Framework;
using UnityEngine;

/// <summary>
/// Controller for handle whole sound of tank
/// </summary>
public partial class TankAudio : MonoBehaviour {
	/// <summary>
	/// Moving clip
	/// </summary>
	[SerializeField]
	private AudioClipInfo _movingClip;

	/// <summary>
	/// Caterpillars clip
	/// </summary>
	[SerializeField]
	private AudioClipInfo _tracksClip;

	/// <summary>
	/// Curve for acceleration track clip
	/// </summary>
	[SerializeField]
	private AnimationCurve _accelerationVolumeCurve;

	/// <summary>
	/// Curve for desceleration track clip
	/// </summary>
	[SerializeField]
	private AnimationCurve _desacelerationVolumeCurve;

	/// <summary>
	/// Curve for acceleration moving clip
	/// </summary>
	[SerializeField]
	private AnimationCurve _accelerationPitchCurve;

	/// <summary>
	/// Curve for desceleration moving clip
	/// </summary>
	[SerializeField]
	private AnimationCurve _desacelerationPitchCurve;

	/// <summary>
	/// Fire hit clip
	/// </summary>
	[SerializeField]
	private AudioClipInfo _fireClip;

	/// <summary>
	/// Body hit clip
	/// </summary>
	[SerializeField]
	private AudioClipInfo _hitClip;

	/// <summary>
	/// Explode clip
	/// </summary>
	[SerializeField]
	private AudioClipInfo _explodeClip;

	/// <summary>
	/// Moving clip
	/// </summary>
	public AudioClipInfo MovingClip {
		get {
			return _movingClip;
		}
		set {
			_movingClip = value;
		}
	}

	/// <summary>
	/// Caterpillars clip
	/// </summary>
	public AudioClipInfo TracksClip {
		get {
			return _tracksClip;
		}
		set {
			_tracksClip = value;
		}
	}

	/// <summary>
	/// Fire hit clip
	/// </summary>
	public AudioClipInfo FireClip {
		get {
			return _fireClip;
		}
		set {
			_fireClip = value;
		}
	}


	/// <summary>
	/// Body hit clip
	/// </summary>
	public AudioClipInfo HitClip {
		get {
			return _hitClip;
		}
		set {
			_hitClip = value;
		}
	}

	/// <summary>
	/// Explode clip
	/// </summary>
	public AudioClipInfo ExplodeClip {
		get {
			return _explodeClip;
		}
		set {
			_explodeClip = value;
		}
	}

	/// <summary>
	/// Tank controller
	/// </summary>
	[SerializeField]
	private TankController _tankController;

	/// <summary>
	/// Source for moving clip
	/// </summary>
	private AudioSource _movingSource;

	/// <summary>
	/// Source for track clip
	/// </summary>
	private AudioSource _tracksSource;

	/// <summary>
	/// If true, tank accelerating
	/// </summary>
	private bool _accelerating;

	/// <summary>
	/// Current move velocity
	/// </summary>
	private float _currentVelocity;

	/// <summary>
	/// Last move velocity
	/// </summary>
	private float _lastVelocity;

	/// <summary>
	/// Initialize sources
	/// </summary>
	private void Awake() {
		_movingSource = gameObject.CreateAudioSource(_movingClip, true);
		_tracksSource = gameObject.CreateAudioSource(_tracksClip, true);
	}

	/// <summary>
	/// Renew everything
	/// </summary>
	private void OnEnable() {
		// Zeroing the velocities and snapping _lastPosition to the current position stops a
		// re-enabled tank from reading its jump since being disabled as a burst of speed.
		_currentVelocity = 0;
		_lastVelocity = 0;

		_lastPosition = transform.position;
		_smoothVelocity = Vector3.zero;

		_movingSource.Play();
		_tracksSource.Play();
	}

	/// <summary>
	/// Stop sources
	/// </summary>
	private void OnDisable() {
		// Pause rather than Stop; OnEnable calls Play again, which restarts the loops.
		_movingSource.Pause();
		_tracksSource.Pause();
	}

	/// <summary>
	/// Handle velocity
	/// </summary>
	private void FixedUpdate() {
		// The sign of the speed is dropped, so reversing counts the same as driving forward for
		// the curves.
		_currentVelocity = Mathf.Abs(_tankController.Velocity);
		var currentVelocity = transform.position - _lastPosition;
		currentVelocity.y = 0;
		// The change in position over one physics step, ignoring height, becomes a ground speed in
		// units per second.
		currentVelocity /= Time.fixedDeltaTime;
		// Smooths toward that speed with a 0.2 s damping time.
		_smoothVelocity = Vector3.SmoothDamp(_smoothVelocity, currentVelocity, ref _currentSmoothVelocity, 0.2f, Mathf.Infinity, Time.fixedDeltaTime);
		// Any rise in speed since the last physics step counts as accelerating, so the sound can
		// switch between the two curve sets from one step to the next.
		_accelerating = _currentVelocity > _lastVelocity;
		_lastVelocity = _currentVelocity;
		_lastPosition = transform.position;
	}

	/// <summary>
	/// Handle sound parameters
	/// </summary>
	private void Update() {
		// The curves take absolute speed as input, so their time axis is in the same units as
		// Velocity.
		var currentVelocity = _currentVelocity;
		if (_accelerating) {
			_movingSource.pitch = _accelerationPitchCurve.Evaluate(currentVelocity);
			_tracksSource.volume = _accelerationVolumeCurve.Evaluate(currentVelocity);
		} else {
			_movingSource.pitch = _desacelerationPitchCurve.Evaluate(currentVelocity);
			_tracksSource.volume = _desacelerationVolumeCurve.Evaluate(currentVelocity);
		}
	}

	/// <summary>
	/// Play 'Fire' clip
	/// </summary>
	public void OnFire() {
		_fireClip.PlayClipAtPoint(transform.position);
	}

	/// <summary>
	/// Play 'Explode' clip
	/// </summary>
	public void OnExplode() {
		_explodeClip.PlayClipAtPoint(transform.position);
	}

	/// <summary>
	/// Play 'Hit' clip
	/// </summary>
	/// <param name="point">Sound emit position</param>
	/// <param name="normal">Sound emit normal direction</param>
	public void OnHit(Vector3 point, Vector3 normal) {
		// The normal is not used; only the point sets where the sound plays.
		_hitClip.PlayClipAtPoint(point);
	}
}
