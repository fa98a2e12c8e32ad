/*
 * Each frame, sets only the Y scale of a target from a curve sampled at this object's distance to
 * the main camera, keeping X and Z.
 */
using UnityEngine;

public class SizeByDistance : MonoBehaviour
{
    [SerializeField]
    AnimationCurve _scalingCurve;

    [SerializeField]
    Transform _objectToScale;

    Camera _main;

    void Start()
    {
        // Cached once; if no main camera exists now, Update does nothing.
        _main = Camera.main;
    }

    void Update()
    {
        if (_main && _objectToScale)
        {
            var distance = (transform.position - _main.transform.position).magnitude;

            _objectToScale.localScale = new Vector3(
                _objectToScale.localScale.x,
                _scalingCurve.Evaluate(distance),
                _objectToScale.localScale.z);
        }
    }
}
