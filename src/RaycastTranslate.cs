/*
 * Watches a one-finger drag on the tank and steps through capture states. Update moves None to
 * Capturing, Capturing to Captured once a raycast from the finger hits the tank's collider, then
 * Captured to Translating, each on its own frame. Any frame without a one-finger drag on a live
 * tank resets the state to None.
 */
using UnityEngine;
using static Utils;

public class RaycastTranslate {
    enum State {
        None = -1,
        Capturing = 0,
        Captured,
        Translating
    }

    State _currentState = State.None;

    float _captureRoutineTimer = 0f;
    float _translatingRoutineTimer = 0f;

    public void Update(TouchDrag touchDrag, Snapshot.SnapshotTankController tankController, float deltaTime) {
        
        if ((tankController) && (touchDrag.IsDragging && touchDrag.Fingers.Count == 1)) {
            switch(_currentState) {
            case State.None:
                _currentState = State.Capturing;
                break;
            case State.Capturing:
                CaptureRoutine(touchDrag, tankController.Collider, deltaTime);
                break;
            case State.Captured:
                _currentState = State.Translating;
                break;
            case State.Translating:
                TranslatingRoutine(touchDrag, tankController, deltaTime);
                break;
            }
        }
        else {
            _currentState = State.None;
        }
    }

    void CaptureRoutine(TouchDrag touchDrag, Collider collider, float deltaTime) {
        _captureRoutineTimer += deltaTime;
        // Raycasts once per 0.3 s of accumulated time, hit or miss. The timer is not cleared on
        // reset to None, so leftover time carries into the next drag.
        if (_captureRoutineTimer > 0.3f) {
            var finger = touchDrag.Fingers[0];
            var ray = Camera.main.ScreenPointToRay(finger.LastPosition);
            RaycastHit hit;
            if (collider.Raycast(ray, out hit, 100.0f)) {
                _currentState = State.Captured;
            }
            _captureRoutineTimer = 0.0f;
        }
    }

    void TranslatingRoutine(TouchDrag touchDrag, Snapshot.SnapshotTankController tank, float deltaTime) {
    }

    public void InstantTranslate(Vector2 tapPosition, Snapshot.SnapshotTankController tank) {
    }
}
