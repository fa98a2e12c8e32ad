/*
 * Each frame sets the local position between two stored points, using the curve at the seconds
 * elapsed so far.
 */
using UnityEngine;

public partial class LerpPositionNoTransform : MonoBehaviour
{
    [SerializeField]
    private AnimationCurve _curve;

    private float _timer;
    private void Update()
    {
        transform.localPosition = Vector3.Lerp(_startPosition, _endPosition, _curve.Evaluate(_timer += Time.deltaTime));
    }

}
