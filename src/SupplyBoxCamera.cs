/*
 * Flies this object from the main camera's current pose to a target transform while blending the
 * main camera's field of view to _targetFov, then calls an optional callback. ViewSupplyBoxes
 * records the start and end values and starts one coroutine, and is ignored while a flight is
 * running. Each frame the main camera's view matrix is rebuilt from this transform, so the view
 * follows the flight. CancelView stops the flight without calling the callback.
 */
using UnityEngine;
using System.Collections;

public partial class SupplyBoxCamera : MonoBehaviour
{
    [SerializeField]
    GarageTankSelectController _tankSelectController;

    [SerializeField]
    Transform _boxesOverview;

    [SerializeField]
    AnimationCurve _curve;

    [SerializeField]
    float _time;

    [SerializeField]
    float _targetFov = 37f;
    float _fromFov;
    float _toFov;

    bool _lerping;
    System.Action _onFinish;

    public void ViewSupplyBoxes(Transform target, System.Action onFinish = null)
    {
        if(!_lerping)
        {
            StopAllCoroutines();

            if(Camera.main)
            {
                _fromPos = Camera.main.transform.position;
                _toPos = target.position;

                _fromRot = Camera.main.transform.rotation;
                _toRot = target.rotation;

                _fromFov = Camera.main.fieldOfView;
                _toFov = _targetFov;

                _onFinish = onFinish;

                StartCoroutine(StartLerpCoroutine());
            }
        }
    }

    public void CancelView()
    {
        StopAllCoroutines();
        _lerping = false;
    }

    IEnumerator StartLerpCoroutine()
    {
        _lerping = true;

        float elapsed = 0;
        float current = 0;
        // The <= test keeps the loop running one frame after progress reaches 1, so the last
        // sample can fall slightly past the curve's end.
        while (current <= 1)
        {
            elapsed += Time.deltaTime;
            current = elapsed / _time;

            Camera.main.ResetWorldToCameraMatrix();

            float factor = _curve.Evaluate(current);
            transform.position = Vector3.Lerp(_fromPos, _toPos, factor);
            transform.rotation = Quaternion.Lerp(_fromRot, _toRot, factor);
            Camera.main.fieldOfView = Mathf.Lerp(_fromFov, _toFov, factor);

            // Flipping z matches the view-space convention where the camera looks down negative z,
            // so the camera renders from this transform's pose.
            Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f));
            Camera.main.worldToCameraMatrix = m * transform.worldToLocalMatrix;

            yield return new WaitForEndOfFrame();
        }
        _lerping = false;

        if(_onFinish != null)
            _onFinish();
    }
}
