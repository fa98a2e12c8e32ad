/*
 * Recognises a two-finger drag as rotation or zoom and applies it to the tank. For each finger's
 * TrackId it keeps a 10-sample FingerprintRing and classifies the gesture once both rings have
 * cycled. After that, each frame turns or scales the tank at a fixed rate in the direction the
 * fingers show. Any frame without a two-finger drag on a live tank resets the state to None.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Gesture {
    public class GestureController {
        private Dictionary<int, FingerprintRing> _fingerprints;
        private GestureState _currentGesture = GestureState.None;

        /// <summary>
        /// Compared with a squared distance, so 4 means the newest position is more than 2 units
        /// from the recent average.
        /// </summary>
        public float _pixelThreshold = 4.0f;
        private float _zoomingSpeed = 0.2f;
        private float _rotationSpeed = Mathf.PI * 30.0f;

        public GestureController() {
            _fingerprints = new Dictionary<int, FingerprintRing>(2);
        }

        ~GestureController() {
            _fingerprints.Clear();
            _fingerprints = null;
        }

        public void Update(TouchDrag touchDrag, Snapshot.SnapshotTankController tankController, float angleThreshold) {

            if ((tankController) && (touchDrag.IsDragging && touchDrag.Fingers.Count == 2)) {
                var a = touchDrag.Fingers[0];
                var b = touchDrag.Fingers[1];

                bool atLeastOnFingerMoved = false;
                bool bothFingersMoved = false;

                if (_currentGesture != GestureState.None) {
                    _fingerprints[a.TrackId].Add(new Fingerprint { Position = a.LastPosition, Delta = a.InputDelta, DeltaTime = a.DeltaTime, IPS = 1.0f/a.DeltaTime });
                    _fingerprints[b.TrackId].Add(new Fingerprint { Position = b.LastPosition, Delta = b.InputDelta, DeltaTime = b.DeltaTime, IPS = 1.0f/b.DeltaTime });

                    // The averaging window comes from finger a's input rate: at 60 per second, (60
                    // - 10) / 10 gives 5 samples. At 10 or below the result is 0 or less, and
                    // BeyondMoveThreshold raises it to 1.
                    float inputSamples = _fingerprints[a.TrackId].Newest().IPS - 10.0f;
                    int samples = Mathf.RoundToInt(inputSamples / 10.0f);

                    bool beyondMoveThrehsoldFingerA = (_fingerprints[a.TrackId].BeyondMoveThreshold(samples, _pixelThreshold) && a.Phase == TouchPhase.Moved);
                    bool beyondMoveThrehsoldFingerB = (_fingerprints[b.TrackId].BeyondMoveThreshold(samples, _pixelThreshold) && b.Phase == TouchPhase.Moved);

                    atLeastOnFingerMoved = beyondMoveThrehsoldFingerA || beyondMoveThrehsoldFingerB;
                    bothFingersMoved = beyondMoveThrehsoldFingerA && beyondMoveThrehsoldFingerB;
                }

                switch (_currentGesture) {
                case GestureState.None:
                    // Sampling starts on the next frame, once the state has left None.
                    _fingerprints[a.TrackId] = new FingerprintRing(10, new Fingerprint { Position = a.LastPosition, Delta = a.InputDelta, DeltaTime = a.DeltaTime, IPS = 1.0f/a.DeltaTime });
                    _fingerprints[b.TrackId] = new FingerprintRing(10, new Fingerprint { Position = b.LastPosition, Delta = b.InputDelta, DeltaTime = b.DeltaTime, IPS = 1.0f/b.DeltaTime });

                    _currentGesture = GestureState.Identifying;
                    break;
                case GestureState.Identifying:
                    FingerprintRing ringA = _fingerprints[a.TrackId];
                    FingerprintRing ringB = _fingerprints[b.TrackId];

                    // Both rings get one Add per frame, so they loop together on the ninth
                    // Identifying frame.
                    if (ringA.Looped && ringB.Looped) {
                        Vector2 ringADistance = ringA.RingDistance();
                        Vector2 ringBDistance = ringB.RingDistance();

                        float ringAngularVelocity = ringB.RingAngularVelocity(ringA);

                        float dot = Vector2.Dot(ringADistance.normalized, ringBDistance.normalized);

                        // Rotation is tested first. A dot below -0.6 means the fingers travelled
                        // in roughly opposite directions over the window, more than about 127
                        // degrees apart.
                        if (ringAngularVelocity > angleThreshold) {
                            _currentGesture = GestureState.Rotating;
                        }
                        else if (dot < -0.6f) {
                            _currentGesture = GestureState.Zooming;
                        }
                        else {
                            // The next frame builds fresh rings, and identification starts over.
                            _currentGesture = GestureState.None;
                        }
                    }
                    break;
                case GestureState.Zooming:
                    if (bothFingersMoved) {
                        Vector2 inputDelta = b.InputDelta - a.InputDelta;
                        Vector2 hypothenuse = b.LastPosition - a.LastPosition;

                        // A positive dot means the fingers are separating, so the scale grows by
                        // _zoomingSpeed per second; zero or negative shrinks it, whatever the
                        // finger speed.
                        float s = Vector2.Dot(inputDelta, hypothenuse);
                        float scale = tankController.transform.localScale.x + (((s > 0.0f) ? 1 : -1) * Time.deltaTime * _zoomingSpeed);
                        tankController.SetLocalScale(scale);
                    }
                    break;
                case GestureState.Rotating:
                    if (atLeastOnFingerMoved) {
                        Vector2 inputCenter = 0.5f * (a.LastPosition + b.LastPosition);

                        // The 2D vectors get z = 0, so each cross product has only a z part,
                        // giving that finger's turning sense about the midpoint. Only the sign of
                        // the sum is used, and the tank turns at a fixed _rotationSpeed per
                        // second.
                        Vector3 a_angularMomentum = Vector3.Cross(a.LastPosition - inputCenter, a.InputDelta);
                        Vector3 b_angularMomentum = Vector3.Cross(b.LastPosition - inputCenter, b.InputDelta);

                        Vector3 momentum = a_angularMomentum + b_angularMomentum;
                        float bearing = (Mathf.Sign(-momentum.z) * Time.deltaTime * _rotationSpeed);
                        tankController.RotateBy(bearing);
                    }
                    break;
                }
            }
            else {
                _currentGesture = GestureState.None;
            }
        }
    }
}
