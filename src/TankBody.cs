/*
 * Drives the client-side look of one tank: hull tilt, firing recoil, a tracer, engine smoke, skid
 * marks, item and hit particles, and a physics explosion that Respawn undoes. Awake builds the
 * helper objects (skid-mark track, tracer, particle instances) and starts a coroutine that records
 * every 0.1 s whether the main camera is near. Update reads that flag and the sync target's alive
 * state to decide each frame whether the suspension, wheel and skid-mark work runs. Explode saves
 * each direct child's pose into childParts before throwing it, and ResetTank restores only the
 * children saved there, so Explode must come before Respawn for anything to be put back. Shoot and
 * the tracer coroutine share _hitPositon and _shootingCoroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class TankBody : TankClientVisual
{
    [SerializeField]
    private Transform _body;

    [SerializeField]
    private Transform _tank;

    [SerializeField]
    private GameObject _explodedVisual;

    [SerializeField]
    private GameObject[] _shadowBlobs;

    [SerializeField]
    private TankVisualCustoms _visualCustoms;

    [SerializeField]
    private ParticleSystem _shootEffect;

    [SerializeField]
    private float _shotTime;

    [SerializeField]
    private AnimationCurve _shotCurve;

    [SerializeField]
    private ParticleSystem[] _smokes;

    [SerializeField]
    private float _maxAngle = 3.0f;

    [SerializeField]
    private float _maxDistanceToCamera = 50.0f;

    [SerializeField]
    private GameObject _skidmarksPrefab;

    [SerializeField]
    private Transform _leftSkidMark;

    [SerializeField]
    private Transform _rightSkidMark;

    [SerializeField]
    private float _skidWidth;

    [SerializeField]
    private GameObject _fakeBulletPrefab;

    [SerializeField]
    private LayerMask _layerMask;

    [SerializeField]
    private List<SpawnableParticle> _particles;

    [HideInInspector, SerializeField]
    private List<Renderer> _renderers;

    [SerializeField]
    private bool onboardingExplosion = false;

    private Transform _fakeBullet;

    private float _timer;

    private bool _shooting = false;

    private Skidmarks _skidMarks;

    private float _chassisAngleLerpFactor = 5.0f;

    private EngineState _currentState = EngineState.Stopped;

    private Animation _animation;

    private float _lastChassisAngle = 0.0f;

    private bool _shootingCoroutine = false;

    private float _groundOffset;

    private TankVisualSuspension[] _visualSuspensions;

    private TankVisualWheel[] _visualWheels;

    private bool _closeEnough = false;

    private bool _visualEffectsState = true;

    private bool _checkCamDistance = false;

    private Dictionary<GameObject, SavedTransform> childParts;

    public Transform Body
    {
        get { return _body; }
        set { _body = value; }
    }

    public Transform Tank
    {
        get { return _tank; }
		set { _tank = value; }
    }

    /// <summary>
    /// Largest hull pitch in degrees, reached when the synced velocity is at MaxSpeed in either
    /// direction.
    /// </summary>
    public float MaxAngle
	{
		get { return _maxAngle; }
        set { _maxAngle = value; }
	}

    public AnimationCurve ShotCurve
    {
        get { return _shotCurve; }
		set { _shotCurve = value; }
    }

    public GameObject SkidmarksPrefab
	{
		get { return _skidmarksPrefab; }
		set { _skidmarksPrefab = value; }
	}

    public Transform LeftSkidMark
    {
        get { return _leftSkidMark; }
		set { _leftSkidMark = value; }
    }

    public Transform RightSkidMark
    {
        get { return _rightSkidMark; }
		set { _rightSkidMark = value; }
    }

    public float SkidWidth
	{
		get { return _skidWidth; }
		set { _skidWidth = value; }
	}


    public GameObject FakeBullet
    {
        get { return _fakeBulletPrefab; }
		set { _fakeBulletPrefab = value; }
    }

    /// <summary>
    /// Radius used by CheckCamDist; beyond it Update switches off suspension, wheel and skid-mark
    /// work for this tank.
    /// </summary>
    public float MaxDistanceToCamera
    {
        get { return _maxDistanceToCamera; }
    }


    /// <summary>
    /// Length in seconds of the recoil pitch driven by _shotCurve; Update clears the shooting state
    /// once _timer reaches it.
    /// </summary>
    public override float ShotTime
    {
        get { return _shotTime; }
    }


    public override bool Shooting
    {
        get
        {
            return _shooting;
        }
    }

    /// <summary>
    /// Seconds since the current shot started; Update puts it back to 0 when the recoil finishes.
    /// </summary>
    public override float ShootElapsed
    {
        get { return _timer; }
    }

    private void Awake()
    {
        _animation = GetComponent<Animation>();

        // Skid marks exist only above quality level 0; at level 0 _skidMarks stays null and Update
        // skips all skid-mark work.
        if (null != _skidmarksPrefab && QualitySettings.GetQualityLevel() > 0)
        {
            _skidMarks = Instantiate(_skidmarksPrefab, Vector3.zero, Quaternion.identity)
                .GetComponent<Skidmarks>();
            _skidMarks.markWidth = _skidWidth;

            // The prefab's own left offset becomes the base that Update adds the raycast ground
            // gap to for both tracks.
            _groundOffset = _skidMarks.leftGroundOffset;

            if(QualitySettings.GetQualityLevel() == 1) {
                _skidMarks.maxMarksPerTrack = 100;
            } else if(QualitySettings.GetQualityLevel() >= 2) {
                _skidMarks.maxMarksPerTrack = 200;
            }
        }

        // The tracer is detached to the scene root so it flies in world space and is not carried
        // along by the turret or hull.
        _fakeBullet = Instantiate(_fakeBulletPrefab, _turret.position, _turret.rotation).transform;
        _fakeBullet.SetParent(null);
        _fakeBullet.gameObject.SetActive(false);

        _visualSuspensions = GetComponentsInChildren<TankVisualSuspension>();
        _visualWheels = GetComponentsInChildren<TankVisualWheel>();

        foreach (SpawnableParticle particlePrefab in _particles)
        {
            particlePrefab.InstatiateParticle();

            // Child particles are parented to the tank root at zero local offset; other instances
            // stay where they were spawned, and ShowParticle places them before playing.
            if (particlePrefab._isChild)
            {
                particlePrefab.Particle.transform.parent = this.transform;
                particlePrefab.Particle.transform.localPosition = Vector3.zero;
                particlePrefab.Particle.transform.localRotation = Quaternion.identity;
            }

        }

        childParts = new Dictionary<GameObject, SavedTransform>();

        // Polls camera distance for as long as the object stays active; Active restarts it after a
        // deactivation.
        StartCoroutine(CheckCamDist());

        EnableBlobShadow();
    }

    /// <summary>
    /// Rebuilds _renderers from every descendant that has a Renderer, taking only the first
    /// Renderer on each transform; the root transform itself is not included.
    /// </summary>
    void GatherAllRenderers()
    {
        List<Transform> childs = new List<Transform>();

        GetAllChildrenInHierarchy(childs, transform);

        _renderers = new List<Renderer>();
        List<Transform> renderedObj = childs.FindAll(x => x.GetComponent<Renderer>() != null);

        foreach (Transform t in renderedObj)
        {
            _renderers.Add(t.GetComponent<Renderer>());
        }
    }

    /// <summary>
    /// Depth-first walk that adds each child after all of its own descendants, so a hierarchy
    /// root→A→B yields [B, A]. It appends to the list passed in and returns that same list.
    /// </summary>
    List<Transform> GetAllChildrenInHierarchy(List<Transform> children, Transform transformForSearch)
    {
        foreach (Transform child in transformForSearch)
        {
            GetAllChildrenInHierarchy(children, child);
            children.Add(child);
        }

        return children;
    }

    /// <summary>
    /// This check reads App.Quality.CurrentLevelNumber, while Awake reads QualitySettings directly;
    /// blobs are on below level 2 and off at 2 and above.
    /// </summary>
    void EnableBlobShadow()
    {
        // only enable blob shadow on low quality settings
        if (
            App.Quality.CurrentLevelNumber < 2
        )
        {
            foreach (GameObject shadowBlob in _shadowBlobs)
            {
                shadowBlob.SetActive(true);
            }
        }
        else
        {
            DisableBlobShadow();
        }
    }

    void DisableBlobShadow()
    {
        foreach (GameObject shadowBlob in _shadowBlobs)
        {
            shadowBlob.SetActive(false);
        }
    }

    private partial class SavedTransform
    {
        public SavedTransform()
        {
            this.position = Vector3.zero;
            this.rotation = Quaternion.identity;
            active = true;
        }

        public bool active;
    }

    /// <summary>
    /// For each direct child: record its world pose and active state, then leave the child named
    /// "Exploded" alone, hide children without a Rigidbody, and turn the rest into loose physics
    /// debris pushed away from the tank. Skipped entirely in onboarding mode.
    /// </summary>
    private void PlayExplodeAnim()
    {
        if (onboardingExplosion)
        {
            return;
        }
        foreach (Transform go in transform)
        {

            SavedTransform _transform = null;
            // A child seen at an earlier explosion reuses its entry, so a second explosion
            // overwrites the saved pose with the current one.
            if (childParts.ContainsKey(go.gameObject))
            {
                _transform = childParts[go.gameObject];
            }
            else
            {
                _transform = new SavedTransform();
            }

            _transform.rotation = go.rotation;
            _transform.position = go.position;
            _transform.active = go.gameObject.activeSelf;

            childParts[go.gameObject] = _transform;

            if (go.gameObject.name == "Exploded")
            {
                continue;
            }

            Rigidbody r = go.GetComponent<Rigidbody>();

            if (r == null)
            {
                go.gameObject.SetActive(false);
                continue;
            }

            BoxCollider[] boxs = go.GetComponents<BoxCollider>();

            foreach (var b in boxs)
            {
                b.enabled = true;
            }

            // Moving the debris to the "ExplodingTank" layer lets the physics layer matrix decide
            // what the pieces collide with.
            go.gameObject.layer = LayerMask.NameToLayer("ExplodingTank");

            CapsuleCollider capsule = go.gameObject.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                capsule.enabled = true;
            }

            // Mass stays as set when above 1, otherwise it becomes the first box's world-space
            // volume: a piece with mass 1 and a 2×1×3 box ends up at mass 6. The first box
            // collider supplies the size.
            float volume = 1;
            Vector3 size = boxs[0].bounds.size;
            volume = size.x * size.y * size.z;

            r.mass = r.mass > 1 ? r.mass : 1 * volume;
            r.isKinematic = false;
            r.drag = 0;
            r.angularDrag = 2;

            // Impulse of 45 from a point 0.5 units along world Z from the tank root, with an
            // upwards modifier of 2, so pieces are thrown up as well as outwards.
            r.AddExplosionForce(45, transform.position + new Vector3(0, 0, 0.5f), 0, 2, ForceMode.Impulse);
        }
    }

    /// <summary>
    /// Undoes PlayExplodeAnim using only the children it recorded: restores world pose and active
    /// state, stops and freezes rigidbodies, and disables their box and capsule colliders again.
    /// </summary>
    private void ResetTank()
    {
        if (onboardingExplosion)
        {
            return;
        }
        foreach (Transform go in transform)
        {
            if (!childParts.ContainsKey(go.gameObject))
            {
                continue;
            }

            SavedTransform _transform = childParts[go.gameObject];

            go.position = _transform.position;
            go.rotation = _transform.rotation;
            go.gameObject.SetActive(_transform.active);

            Rigidbody r = go.gameObject.GetComponent<Rigidbody>();
            if (r != null)
            {
                // Kinematic is set before velocities are zeroed so the piece stops being simulated
                // and stays at the restored pose.
                r.isKinematic = true;
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
            }

            BoxCollider[] boxs = go.GetComponents<BoxCollider>();

            foreach (var b in boxs)
            {
                b.enabled = false;
            }

            CapsuleCollider capsule = go.gameObject.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                capsule.enabled = false;
            }
        }
    }

    /// <summary>
    /// The burnt material and exploded visual are shown whether or not onboarding mode skips the
    /// debris throw.
    /// </summary>
    public override void Explode()
    {
        _explodedVisual.SetActive(true);

        _visualCustoms.BurnOutMaterial();

        PlayExplodeAnim();
    }

    public override void Respawn()
    {
        ResetTank();
    }

    public override void Active(bool active)
    {
        // Resets the remembered tilt so the next Update eases the hull from level instead of from
        // the angle it had before.
        _lastChassisAngle = 0;
        if (active)
        {
            _explodedVisual.SetActive(false);

            EnableBlobShadow();

            _visualCustoms.ResetMaterial();
            _animation.Play("Idle");
        }
        else
        {
            DisableBlobShadow();
            // Deactivation stops the tracer coroutine, so the tracer it flew is hidden and its
            // flag cleared here.
            _shootingCoroutine = false;
            _fakeBullet.gameObject.SetActive(false);
        }

        // Deactivation also stops the camera-distance poll, so reactivation starts it again.
        bool restartCamDist = active && !gameObject.activeSelf;

        // activeSelf has to be read before SetActive changes it, and StartCoroutine needs an
        // active object, so the restart comes after SetActive.
        SetEngineState(active ? EngineState.Idle : EngineState.Stopped);
        gameObject.SetActive(active);

        if (restartCamDist)
        {
            StartCoroutine(CheckCamDist());
        }
    }

    /// <summary>
    /// Only the renderers in _renderers are switched; if that list was never built nothing happens,
    /// and destroyed entries are skipped.
    /// </summary>
    public override void Render(bool active)
    {
        if (_renderers != null)
        {
            foreach (Renderer renderer in _renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = active;
                }
            }
        }
    }

    /// <summary>
    /// Every call restarts the recoil and muzzle effect and moves the tracer back to 4 units in
    /// front of the turret, even while an earlier tracer is still flying.
    /// </summary>
    public override void Shoot(Vector3 hitPos)
    {
        _shooting = true;

        _shootEffect.Play();
        _fakeBullet.gameObject.SetActive(true);
        _fakeBullet.forward = _turret.forward;
        _fakeBullet.position = _turret.position + _turret.forward * 4;

        _hitPositon = hitPos;

        // A hit position at the tank's own position is replaced by a point 1000 units along the
        // turret's forward axis, so the tracer still has a direction to fly in.
        if (
            Mathf.Approximately((hitPos - _tank.position).magnitude, 0)
        ) {
            _hitPositon = _turret.position + _turret.forward * 1000;
        }

        // If a tracer coroutine is already running it keeps flying toward the updated _hitPositon
        // rather than a second one being started; an inactive object cannot start coroutines.
        if (false == _shootingCoroutine && gameObject
        &&  gameObject.activeInHierarchy)
        {
            StartCoroutine(ShootFakebulletCoroutine());
        }
    }

    public override void Hit(Vector3 pos, Vector3 dir)
    {
         // The effect is pushed 0.2 units along dir from the contact point and faces along dir.
         ShowParticle(SpawnableParticle.ParticleType.HitEffetc, pos + dir * 0.2f, dir);
    }

    public override void Pickup(Item.ItemType itemType)
    {
        ShowTankRelatedFeedback(itemType, true);
    }

    /// <summary>
    /// Repeating the current state returns at once, so smoke bursts are only rebuilt on a real
    /// change.
    /// </summary>
    public override void SetEngineState(EngineState state)
    {
        if (state == _currentState)
        {
            return;
        }

        switch(state)
        {
            case EngineState.Stopped:
            {
                foreach (ParticleSystem smoke in _smokes)
                {
                    if (smoke)
                    {
                        smoke.Stop();
                        smoke.Clear();
                    }
                }

                break;
            }
            case EngineState.Idle:
            {
                // Smoke is started again only when leaving Stopped, because Stopped cleared and
                // halted it.
                if (_currentState == EngineState.Stopped)
                {
                    foreach (ParticleSystem smoke in _smokes)
                    {
                        if (smoke)
                        {
                            smoke.Play();
                        }
                    }
                }

                // Keeps however many bursts each system already has, moving each to time 0 with
                // exactly 12 particles; after Accelerating that means three bursts of 12 firing
                // together.
                foreach (ParticleSystem smoke in _smokes)
                {
                    if(smoke)
                    {
                        ParticleSystem.Burst[] newBursts = new ParticleSystem.Burst[smoke.emission.burstCount];
                        smoke.emission.GetBursts(newBursts);
                    
                        for (int i = 0; i < newBursts.Length; i++)
                        {
                            newBursts[i].time = 0;
                            newBursts[i].maxCount = newBursts[i].minCount = 12;
                        }
                    
                        smoke.emission.SetBursts(newBursts);
                    }
                }

                break;
            }
            case EngineState.Accelerating:
            {
                foreach (ParticleSystem smoke in _smokes)
                {
                    if(smoke)
                    {
                        // Accelerating replaces the bursts with three of 12 particles at 0, 0.11
                        // and 0.22 s into each emission cycle.
                        ParticleSystem.Burst[] newBursts = new ParticleSystem.Burst[3];
						newBursts[0].time = 0;
						newBursts[0].maxCount = newBursts[0].minCount = 12;
						newBursts[1].time = 0.11f;
						newBursts[1].maxCount = newBursts[1].minCount = 12;
						newBursts[2].time = 0.22f;
						newBursts[2].maxCount = newBursts[2].minCount = 12;

                        smoke.emission.SetBursts(newBursts);
                    }
                }

                break;
            }
        }

        _currentState = state;
    }

    public override void ApplyDecal(TankDecalData.Item decal)
    {
        _visualCustoms.ApplyDecal(decal);
    }

    public override void ApplyPattern(TankPatternData.Item pattern)
    {
        _visualCustoms.ApplyPattern(pattern);
    }

    /// <summary>
    /// base.Update first moves the hull and turret toward the synced pose; everything here then
    /// works on that updated transform.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (_syncTarget == null)
        {
            return;
        }

        // Suspension, wheels and skid marks run only for a live tank near the camera.
        _checkCamDistance = _syncTarget.IsAlive && _closeEnough;

        // _visualEffectsState remembers what was last applied, so components are switched only
        // when the condition changes, not every frame.
        if (_checkCamDistance && _visualEffectsState == false)
        {
            foreach (TankVisualSuspension suspension in _visualSuspensions)
            {
                suspension.enabled = true;
            }
            foreach (TankVisualWheel wheel in _visualWheels)
            {
                wheel.enabled = true;
            }
            _visualEffectsState = true;
        }
        else if (_checkCamDistance == false && _visualEffectsState == true)
        {
            foreach (TankVisualSuspension suspension in _visualSuspensions)
            {
                suspension.enabled = false;
            }
            foreach (TankVisualWheel wheel in _visualWheels)
            {
                wheel.enabled = false;
            }
            _visualEffectsState = false;
        }

        if (_syncTarget.IsAlive)
        {
            if (_body.localEulerAngles.x > 180)
            {
                _body.localEulerAngles = new Vector3(_body.localEulerAngles.x - 360, 0, 0);
            }
            else if (_body.localEulerAngles.x < -180)
            {
                _body.localEulerAngles = new Vector3(_body.localEulerAngles.x + 360, 0, 0);
            }

            // Velocity is clamped to ±MaxSpeed before scaling, so the tilt never passes _maxAngle.
            // Example: half of MaxSpeed forward with _maxAngle 3 gives a target of -1.5°; at
            // deltaTime 0.02 the lerp step is 0.1, moving a level hull to -0.15° that frame.
            float velocity = Mathf.Clamp(_syncTarget.Velocity, -_syncTarget.MaxSpeed,  _syncTarget.MaxSpeed);
            float targetAngle = (-velocity / _syncTarget.MaxSpeed) * _maxAngle;
            float lastAngle = Mathf.LerpAngle(_lastChassisAngle, targetAngle, Time.deltaTime * _chassisAngleLerpFactor);
            _body.localEulerAngles = new Vector3(lastAngle, 0, 0);
            // The tilt is kept in _lastChassisAngle rather than read back from the transform, so
            // the lerp continues from the value it produced.
            _lastChassisAngle = lastAngle;
            
            if (_body.localEulerAngles.x > 180)
            {
                _body.localEulerAngles = new Vector3(_body.localEulerAngles.x - 360, 0, 0);
            }
            else if (_body.localEulerAngles.x < -180)
            {
                _body.localEulerAngles = new Vector3(_body.localEulerAngles.x + 360, 0, 0);
            }
        }

        if (_shooting)
        {
            _timer += Time.deltaTime;
            // The recoil sets only the X angle of _tank from the curve at the elapsed time,
            // leaving Y and Z as they were.
            _tank.localEulerAngles = new Vector3(_shotCurve.Evaluate(_timer), _tank.localEulerAngles.y, _tank.localEulerAngles.z);
            if (_timer >= _shotTime)
            {
                _timer = 0;
                _shooting = false;
            }
        }
        
        if (_skidMarks != null && _checkCamDistance)
        {
                // A new mark segment is added only after the tank root has moved more than 0.1
                // units since the previous one.
                if (Vector3.Distance(transform.position, _lastPos) > 0.1f)
                {
                    // Rays start 10 units above each track point and reach up to 100 units down,
                    // hitting only _layerMask layers, so they find ground both below and a little
                    // above the wheel.
                    Vector3 leftRayPos = _leftSkidMark.position + Vector3.up * 10;
                    Vector3 rightRayPos = _rightSkidMark.position + Vector3.up * 10;

                    RaycastHit hit;

                    if (Physics.Raycast(new Ray(leftRayPos, Vector3.down), out hit, 100, _layerMask))
                    {
                        // The mark is lifted by the vertical gap between the track point and the
                        // ground it hit; with no hit the base offset alone is used.
                        _skidMarks.leftGroundOffset = _groundOffset + Mathf.Abs(_leftSkidMark.position.y - hit.point.y);
                    }
                    else
                    {
                        _skidMarks.leftGroundOffset = _groundOffset;
                    }

                    if (Physics.Raycast(new Ray(rightRayPos, Vector3.down), out hit, 100, _layerMask))
                    {
                        _skidMarks.rightGroundOffset = _groundOffset + Mathf.Abs(_rightSkidMark.position.y - hit.point.y);
                    }
                    else
                    {
                        _skidMarks.rightGroundOffset = _groundOffset;
                    }

                    // These "speeds" are the displacement since the last mark, not a per-second
                    // rate.
                    Vector3 leftSpeed = (_leftSkidMark.position - _lastLeftSkidPos);
                    Vector3 rightSpeed = (_rightSkidMark.position - _lastRightSkidPos);
                    
                    _lastPos = transform.position;
                    _lastLeftSkidPos = _leftSkidMark.position;
                    _lastRightSkidPos = _rightSkidMark.position;

                    if (_leftSkidMark != null && _rightSkidMark != null && _skidMarks != null)
                    {
                        _skidMarks.AddSkidMark(_leftSkidMark.position, _rightSkidMark.position, leftSpeed, rightSpeed, Vector3.up);
                    }
                }
        }

    }

    /// <summary>
    /// Without a main camera the tank is treated as close, so its effects keep running.
    /// </summary>
    IEnumerator CheckCamDist()
    {
        while (true)
        {
            if (Camera.main == null) {
                _closeEnough = true;
            } else {
                _closeEnough = Vector3.Distance(Camera.main.transform.position, transform.position) <= _maxDistanceToCamera;
            }

            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Moves the tracer at 300 units per physics step scale toward _hitPositon: a 150-unit shot
    /// lasts 0.5 s, about 6 units per step at a 0.02 s fixed step. The direction is fixed at the
    /// start.
    /// </summary>
    IEnumerator ShootFakebulletCoroutine()
    {
        _shootingCoroutine = true;

        float timeCount = 0;
        Vector3 startPos = _fakeBullet.position;
        float distance = (_hitPositon - startPos).magnitude;
        float time = 0;
        float speed = 300;
        Vector3 unitVec = (_hitPositon - startPos).normalized;

        time = distance / speed;

        while (timeCount < time)
        {
            // Recomputed each step so a new _hitPositon from a later Shoot changes the time limit,
            // although the direction stays the one taken at the start.
            distance = (_hitPositon - startPos).magnitude;
            time = distance / speed;

            timeCount += Time.fixedDeltaTime;
            
            _fakeBullet.position += unitVec * speed * Time.fixedDeltaTime;

            Vector3 diff = _fakeBullet.position - _hitPositon;
            // A positive projection means the tracer has passed the hit point along its path, so
            // it is hidden at once instead of waiting for the time limit.
            float check = Vector3.Dot(diff, unitVec);
            
            if (check > 0)
            {
                _fakeBullet.gameObject.SetActive(false);
                _shootingCoroutine = false;
                yield break;
            }

            yield return new WaitForFixedUpdate();
        }

        _fakeBullet.gameObject.SetActive(false);
        _shootingCoroutine = false;
    }

    /// <summary>
    /// Draws the two skid-mark sample points in the editor so they can be placed on the tracks.
    /// </summary>
    void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        if (_leftSkidMark != null)
        {
            Gizmos.DrawSphere(_leftSkidMark.position, 0.1f);
        }
        if (_rightSkidMark != null)
        {
            Gizmos.DrawSphere(_rightSkidMark.position, 0.1f);
        }
    }


    public void ShowParticle(SpawnableParticle.ParticleType type, Vector3 pos, Vector3 forw)
    {
        // Uses the first entry of that type; the entry is expected to exist and to have had its
        // particle instantiated in Awake.
        ParticleSystem particle = _particles.Find(x => x._particleType == type).Particle;

        particle.transform.position = pos;
        particle.transform.forward = forw;

        particle.Play();
    }

    public void ShowTankRelatedFeedback(Item.ItemType type, bool play)
    {
        ParticleSystem particle = null;

        // Maps each pickup type to its particle type; other item types or a missing entry leave
        // particle null and nothing plays.
        switch(type)
        {
			case Item.ItemType.FixPackItem:
			{
				SpawnableParticle spawnable = _particles.Find(x => x._particleType == SpawnableParticle.ParticleType.FixPack);
				if (null != spawnable)
				{
					particle = spawnable.Particle;
				}
				break;
			}
			case Item.ItemType.DamagePowerUpItem:
			{
                SpawnableParticle spawnable = _particles.Find(x => x._particleType == SpawnableParticle.ParticleType.DamagePowerUp);
                if (null != spawnable)
                {
                    particle = spawnable.Particle;
                }
				break;
			}
			case Item.ItemType.FireRatePowerUpItem:
			{
                SpawnableParticle spawnable = _particles.Find(x => x._particleType == SpawnableParticle.ParticleType.FireRatePowerUp);
                if (null != spawnable)
                {
                    particle = spawnable.Particle;
                }
				break;
			}
        }

        if (particle != null)
        {
            if (play)
            {
                particle.Play();
            }
            else
            {
                particle.Stop();
            }
        }
    }

    /// <summary>
    /// Shows or hides the smoke objects themselves, separately from the Play/Stop handling in
    /// SetEngineState.
    /// </summary>
    public void SetSmokeState(bool active)
    {
        if(_smokes != null)
        {
            for(int i = 0; i < _smokes.Length; i++)
            {
                _smokes[i].gameObject.SetActive(active);
            }
        }
    }

    /// <summary>
    /// Inspector entry pairing a particle prefab with the type that ShowParticle and
    /// ShowTankRelatedFeedback look up; Awake reads _isChild to decide parenting.
    /// </summary>
    [Serializable]
    public class SpawnableParticle
    {
        [SerializeField]
        private GameObject _prefab;

        public enum ParticleType
        {
            HitEffetc,
            FixPack,
            DamagePowerUp,
            FireRatePowerUp,
            None
        }

        public bool _isChild;

        public ParticleType _particleType;

        private ParticleSystem _particleSystem;

        public ParticleSystem Particle
        {
            get { return _particleSystem; }
        }

        /// <summary>
        /// Each call spawns a new instance and replaces the stored ParticleSystem; Particle is null
        /// until this has run.
        /// </summary>
        public void InstatiateParticle()
        {
            var instance = GameObject.Instantiate(_prefab);

            _particleSystem = instance.GetComponent<ParticleSystem>();
        }
    }
}
