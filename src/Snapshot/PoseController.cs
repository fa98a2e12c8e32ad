/*
 * Routes touch input to a tank in the snapshot scene. Nothing happens until the SnapshotController
 * reports a tank through TankSpawned. After that, each frame passes the TouchDrag state to a
 * GestureController, with an angle threshold of 5, and to a RaycastTranslate. A tap hands its
 * position and the tank to RaycastTranslate.InstantTranslate. Handlers attached in Awake are
 * detached in OnDestroy.
 */
using UnityEngine;

using Gesture;

namespace Snapshot
{
    public class PoseController : MonoBehaviour
    {
        [SerializeField]
        private TouchDrag _touchDrag;

        [SerializeField]
        private SnapshotController _snapshotController;

        private GestureController _gestureController;

        private RaycastTranslate _raycastTranslate;

        private SnapshotTankController _tankController;

        private bool _initialized = false;

        private float _angleThresholg = 5;

        /// <summary>
        /// True only after a tank has spawned and while this component is enabled.
        /// </summary>
        private bool Enabled
        {
            get
            {
                return _initialized && enabled;
            }
        }

        void Awake()
        {
            _gestureController = new GestureController();
            _raycastTranslate = new RaycastTranslate();

            _touchDrag.TapHappened += OnTapHappened;

            if (_snapshotController)
            {
                _snapshotController.TankSpawned += OnTankSpawned;
            }
        }

        void OnDestroy()
        {
            // With the helpers nulled, Update and OnTapHappened skip their work.
            _gestureController = null;
            _raycastTranslate = null;

            if (_touchDrag)
            {
                _touchDrag.TapHappened -= OnTapHappened;
            }

            if (_snapshotController)
            {
                _snapshotController.TankSpawned -= OnTankSpawned;
            }
        }

        private void OnTapHappened(Vector2 tapPosition)
        {
            if (Enabled && _gestureController != null)
            {
                _raycastTranslate.InstantTranslate(tapPosition, _tankController);
            }
        }

        /// <summary>
        /// A later spawn replaces the tank being driven.
        /// </summary>
        private void OnTankSpawned(SnapshotTankController controller)
        {
            _tankController = controller;
            _initialized = true;
        }

        void Update()
        {
            if (Enabled && _gestureController != null)
            {
                _gestureController.Update(_touchDrag, _tankController, _angleThresholg);
                _raycastTranslate.Update(_touchDrag, _tankController, Time.deltaTime);
            }
        }
    }
}
