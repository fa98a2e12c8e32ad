using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Anchors a local object to a point offset from the screen. Useful for interface elements less willing to join in
    /// with the standardized canvas system.
    /// </summary>
    [AddComponentMenu("Framework/Camera Screen Anchor")]
    [ExecuteInEditMode]
    public class CameraScreenAnchor : MonoBehaviour
    {
        /// <summary>
        /// The source game object to copy the position from.
        /// </summary>
        [SerializeField]
        private Transform _source;
        /// <summary>
        /// The camera used to render the source game object. Defaults to the main camera.
        /// </summary>
        [SerializeField]
        private Camera _sourceCamera;
        /// <summary>
        /// Whether or not to set the depth of the target when updating. If not set, the depth of the target is kept
        /// intact.
        /// </summary>
        [SerializeField]
        private bool _setDepth = true;
        /// <summary>
        /// The target to update with the source's position. If no target is known, the current game object is taken.
        /// </summary>
        [SerializeField]
        private Transform _target;
        /// <summary>
        /// The camera used to render the target game object. If no camera is given, but the root object of this game
        /// object has a camera child, it is used instead.
        /// </summary>
        [SerializeField]
        private Camera _targetCamera;
        /// <summary>
        /// The relative depth of the target and source objects when setting the target depth is used.
        /// </summary>
        [SerializeField]
        private float _depth;
        /// <summary>
        /// The camera automatically found when the root is examined for a camera, since finding and analyzing
        /// a hierarchy is relatively expensive.
        /// </summary>
        Camera _autoTargetCamera;
        /// <summary>
        /// The cached transform if no target is defined.
        /// </summary>
        Transform _transform;

        /// <summary>
        /// Transforms the specified source position from one camera to another.
        /// </summary>
        /// <param name="sourceCamera">The source camera.</param>
        /// <param name="sourcePosition">The source position.</param>
        /// <param name="targetCamera">The target camera.</param>
        public static Vector3 Transform(Camera sourceCamera, Vector3 sourcePosition, Camera targetCamera)
        {
            // Maps a world point seen by one camera to the same viewport spot for another camera;
            // the depth is carried over from the source camera's distance unless it is replaced.
            return targetCamera.ViewportToWorldPoint(sourceCamera.WorldToViewportPoint(sourcePosition));
        }

        /// <summary>
        /// Gets the camera used to render the target.
        /// </summary>
        /// <value>The target camera.</value>
        Camera TargetCamera
        {
            get
            {
                // Return the target camera if it exists
                if (_targetCamera)
                {
                    return _targetCamera;
                }
                // Returned the auto camera if it exists
                if (_autoTargetCamera)
                {
                    return _autoTargetCamera;
                }
                // Query the auto camera and return that
                _autoTargetCamera = transform.root.gameObject.GetComponentInChildren<Camera>();
                return _autoTargetCamera;
            }
        }

        /// <summary>
        /// Gets the target to adjust the position of.
        /// </summary>
        /// <value>The target.</value>
        Transform Target
        {
            get
            {
                if (_target)
                {
                    return _target;
                }
                if (_transform)
                {
                    return _transform;
                }
                _transform = GetComponent<Transform>();
                return _transform;
            }
        }

        /// <summary>
        /// Gets the source camera.
        /// </summary>
        /// <value>The source camera.</value>
        Camera SourceCamera
        {
            get
            {
                if (_sourceCamera)
                {
                    return _sourceCamera;
                }
                // Camera.main may be null, for example when no camera is tagged MainCamera, and
                // the update then does nothing.
                return Camera.main;
            }
        }

        // Use LateUpdate for good practice in case objects are being updated
        void LateUpdate()
        {
            // Validate the required state for this component to function
            if (!Target || !TargetCamera || !_source || !SourceCamera)
            {
                // Any missing reference skips the frame instead of throwing, which also matters
                // while this runs in edit mode.
                return;
            }
            // Get the new position
            var newPosition = Transform(SourceCamera, _source.position, TargetCamera);
            // Use the specified depth instead of the default
            if (_setDepth)
            {
                // Overrides the projected world z with a fixed value, which assumes the target
                // camera looks along the z axis.
                newPosition.z = _depth;
            }
            // Apply the new position
            Target.position = newPosition;
        }
    }
}
