/*
 * Drives a tank locally from player input. Start loads the equipped tank's attributes, creates a
 * UserInput and registers with the InputController. Input callbacks write into that UserInput, and
 * FixedUpdate turns it into yaw, forward motion and turret rotation. It does this by integrating
 * force-minus-friction equations and setting the transform directly. Until Start has run,
 * _userInput is null, so input callbacks and physics steps are skipped.
 */
using Snapshot;
using UnityEngine;

namespace Snapshot
{
    public class SnapshotTankController : MonoBehaviour, Controllable, ILogicSync
    {
        [SerializeField]
        private Transform _turretPivot;

        [SerializeField]
        private Rigidbody _rigidbody;

        [SerializeField]
        private Collider _collider;

        private UnityEngine.Camera _mainCamera;
        private float _turretRotation, _turretTargetRotation, _turretVelocity;
        /// <summary>
        /// _rotation is the tank's accumulated yaw in degrees, and _turnVelocity is its rate in
        /// degrees per second.
        /// </summary>
        private float _rotation, _turnVelocity;
        /// <summary>
        /// _velocity is the forward speed along the tank's facing, before scaling by localScale.x.
        /// </summary>
        private float _velocity, _verticalVelocity;
        private UserInput _userInput;

        private TankData.Item Tank { get; set; }

        private TankData.Attributes TankAttributes { get; set; }

        public TankBody TankBody { get; set; }

        public Collider Collider { get { return _collider; } }

        private void Start()
        {
            _mainCamera = UnityEngine.Camera.main;
            Tank = App.UserProfile.EquippedTank;
            TankAttributes = Tank.CurrentAttributes;
            _userInput = new UserInput();
            var inputController = Utils.FindTypeTag<InputController>();
            inputController.RegisterControlable(this);
        }

        private void OnDisable()
        {
            if (_userInput == null)
            {
                return;
            }
            // Zeroes the held direction so the tank does not resume driving in the last direction
            // when it is re-enabled.
            _userInput.Direction = Vector2.zero;
        }

        private bool DepenetrateFromGround(out float depenetration)
        {
            depenetration = 0;
            const float height = 0.005f;

            var y = transform.position.y;
            if (0 < y && y < height)
            {
                return false;
            }

            var delta = 0f;
            if (y > height)
            {
                _verticalVelocity += Physics.gravity.y * Time.fixedDeltaTime;
                delta = _verticalVelocity * Time.fixedDeltaTime;
                y += delta;
            }

            if (y < height)
            {
                delta = -transform.position.y + height / 2;
                _verticalVelocity = 0;
            }

            depenetration = delta;
            return true;
        }

        private void FixedUpdate()
        {
            if (_userInput != null)
            {
                ApplyInput(_userInput);
            }
        }

        private void ApplyInput(UserInput userInput)
        {
            var tankDirection = Vector2.ClampMagnitude(userInput.Direction, 1.0f);

            var cameraForward = _mainCamera.transform.forward;
            // The camera and tank forwards are flattened to the XZ plane so the stick direction
            // can be measured relative to the camera's view.
            var cameraForward2D = new Vector2(_mainCamera.transform.forward.x, _mainCamera.transform.forward.z).normalized;

            var tankForward = Quaternion.AngleAxis(_rotation, Vector3.up) * Vector3.forward;
            var tankForward2D = new Vector2(tankForward.x, tankForward.z);

            var tankMagnitude = tankDirection.magnitude;
            var angle = 0f;
            if (tankMagnitude > 0)
            {
                // Gives the signed angle of the stick from straight up. Vector2.Angle is unsigned,
                // so the sign of -x makes a push to the right negative; e.g. stick (1,0) gives
                // -90.
                angle = Vector2.Angle(Vector2.up, tankDirection) * Mathf.Sign(-tankDirection.x);
            }
            var cross = Vector3.Cross(cameraForward, tankForward);
            var relativeAngleToCamera = Vector2.Angle(cameraForward2D, tankForward2D) * Mathf.Sign(cross.y);

            var finalAngle = relativeAngleToCamera + angle;
            // The result is the stick expressed in the tank's frame: x drives turning and y drives
            // forward motion. E.g. with camera and tank aligned and stick (1,0), finalAngle is -90
            // and Rotate2D((0,1), -π/2) gives (1,0), so full turn and no forward push.
            tankDirection = Rotate2D(Vector2.up * tankMagnitude, finalAngle * Mathf.Deg2Rad);

            var turnForce = TankAttributes.TurnForce * tankDirection.x / _rigidbody.mass;
            turnForce -= TankAttributes.RotationFriction * _turnVelocity;
            _turnVelocity += turnForce * Time.fixedDeltaTime;
            // Turning stops at once when there is no lateral input, instead of slowing down
            // through friction.
            if (Mathf.Approximately(tankDirection.x, 0))
            {
                _turnVelocity = 0;
            }
            _rotation += _turnVelocity * Time.fixedDeltaTime;
            var rotation = Quaternion.AngleAxis(_rotation, Vector3.up);
            transform.rotation = rotation;

            var move = TankAttributes.Force * tankDirection.y / _rigidbody.mass;
            move -= TankAttributes.ForwardFriction * _velocity;
            _velocity += move * Time.fixedDeltaTime;
            var velocity = (rotation * Vector3.forward * _velocity * Time.fixedDeltaTime);
            // Moves the transform directly, scaled by localScale.x so scaled tanks travel
            // proportionally.
            transform.position += velocity * transform.localScale.x;

            // TurretAngle is relative to the hull, so the turret target follows the tank's yaw.
            _turretTargetRotation = _rotation + userInput.TurretAngle;
            // Eases toward the target with a 0.1 s smoothing time, capped at TurretSpeed.
            _turretRotation = Mathf.SmoothDampAngle(_turretRotation, _turretTargetRotation, ref _turretVelocity, 0.1f, TankAttributes.TurretSpeed, Time.fixedDeltaTime);
            _turretPivot.rotation = Quaternion.AngleAxis(_turretRotation, Vector3.up);
        }

        public void FireButtonState(bool pressed)
        {
        }

        public void MoveDirection(Vector2 direction)
        {
            if (_userInput == null)
            {
                return;
            }
            // Clamped to length 1, so a diagonal push is no stronger than a straight one.
            direction = Vector2.ClampMagnitude(direction, 1.0f);
            _userInput.Direction = direction;
        }

        public void RegisterNetworkInput(UserInput input)
        {
        }

        public void ScopeButtonState(bool pressed)
        {
        }

        public void TouchedScreen(bool touched)
        {
        }

        public void TurretAngle(float angle)
        {
            if (_userInput == null)
            {
                return;
            }
            _userInput.TurretAngle = angle;
        }

        public void RegisterNetworkInput(TankNetwork.UserInput input)
        {
        }

        #region ILogicSync implementation

        public Transform TankTransform
        {
            get
            {
                return transform;
            }
        }

        public Transform TurretTransform
        {
            get
            {
                return _turretPivot;
            }
        }

        public float Velocity
        {
            get
            {
                return _velocity;
            }
        }

        public float MaxSpeed
        {
            get
            {
                // Terminal forward speed. ApplyInput's acceleration Force/mass minus
                // ForwardFriction*velocity is zero when velocity equals
                // Force/(ForwardFriction*mass); e.g. Force 100, friction 2 and mass 10 give 5.
                // Here the mass comes from Tank.Data.Mass.
                return TankAttributes.Force / (TankAttributes.ForwardFriction * Tank.Data.Mass);
            }
        }

        public bool IsAlive
        {
            get
            {
                return true;
            }
        }

        public float LerpFactor
        {
            get
            {
                // Six times the frame time, e.g. about 0.1 at 60 frames per second.
                return Time.deltaTime * 6;
            }
        }

        #endregion

        /// <summary>
        /// Rotates v counterclockwise by angle radians using the standard 2D rotation matrix; e.g.
        /// (0,1) rotated by π/2 gives (-1,0).
        /// </summary>
        public Vector2 Rotate2D(Vector2 v, float angle)
        {
            var sin = Mathf.Sin(angle);
            var cos = Mathf.Cos(angle);
            var tx = v.x;
            var ty = v.y;
            return new Vector2(cos * tx - sin * ty, cos * ty + sin * tx);
        }

        public void SetLocalScale(float localScale)
        {
            // Clamps the scale to the range 0.01 to 3 and applies it uniformly to the tank and,
            // when assigned, to its TankBody.
            if (localScale < .01f)
            {
                localScale = .01f;
            }
            else if (localScale > 3f)
            {
                localScale = 3;
            }

            transform.localScale = localScale * Vector3.one;

            if (TankBody)
            {
                TankBody.transform.localScale = localScale * Vector3.one;
            }
        }

        public void RotateBy(float delta)
        {
            // Snaps hull and turret together without smoothing. It sets both the target and the
            // current turret yaw so SmoothDampAngle does not swing back on the next step. It must
            // be called after Start, because it reads _userInput.
            _rotation += delta;
            var rotation = Quaternion.AngleAxis(_rotation, Vector3.up);
            transform.rotation = rotation;
            _turretTargetRotation = _rotation + _userInput.TurretAngle;
            _turretRotation = _rotation + _userInput.TurretAngle;
            _turretPivot.rotation = Quaternion.AngleAxis(_turretRotation, Vector3.up);
        }

    }
}
