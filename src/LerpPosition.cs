/*
 * Moves _target along a curve from the position of one transform to another over _time seconds,
 * advancing once per frame, then raises _OnFinish.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public partial class LerpPosition : MonoBehaviour
{
    [SerializeField]
    private float _time = 0.0f;

    [SerializeField]
    private AnimationCurve _curve;

    [SerializeField]
    private Transform _from;

    [SerializeField]
    private Transform _to;

    [SerializeField]
    private Transform _target;

    [SerializeField]
    private UnityEvent _OnFinish;
    public void StartLerp()
    {
        // Endpoints are captured at start, so later moves of _from or _to do not change a run
        // already going.
        _fromPos = _from.position;
        _toPos = _to.position;

        StartCoroutine(StartLerpCoroutine());
    }

    private IEnumerator StartLerpCoroutine()
    {
        float timer = 0;
        float procent = 0;
        // The last pass applies the curve at a value just above 1. With _time 2 and 0.5-second
        // frames, progress runs 0.25, 0.5, 0.75, 1.0 and then 1.25 before the loop exits.
        while (procent <= 1)
        {
            timer += Time.deltaTime;
            procent = (timer / _time);

            _target.position = Vector3.Lerp(_fromPos, _toPos, _curve.Evaluate(procent));

            yield return new WaitForEndOfFrame();
        }

        _OnFinish.Invoke();
    }
}
