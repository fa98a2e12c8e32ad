/*
 * Moves _target between two transforms' positions and changes its local scale between _scaleFrom
 * and _scaleTo over _time seconds. Each runs on its own curve, and _OnFinish is raised at the end.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public partial class LerpPositionAndScale : MonoBehaviour
{
    [SerializeField]
    private float _time = 0.0f;

    [SerializeField]
    private AnimationCurve _positionCurve;

    [SerializeField]
    private AnimationCurve _scaleCurve;

    [SerializeField]
    private Transform _positionFrom;

    [SerializeField]
    private Transform _positionTo;

    [SerializeField]
    private Transform _target;

    [SerializeField]
    private UnityEvent _OnFinish;

    public void StartLerp()
    {
        // Only the positions are captured here. The scale endpoints come from the _scaleFrom and
        // _scaleTo fields.
        _fromPos = _positionFrom.position;
        _toPos = _positionTo.position;

        StartCoroutine(StartLerpCoroutine());
    }

    private IEnumerator StartLerpCoroutine()
    {
        float timer = 0;
        float procent = 0;
        while (procent <= 1)
        {
            timer += Time.deltaTime;
            procent = (timer / _time);


            // Both curves read the same progress value, so scale and position start and end
            // together while easing differently.
            _target.localScale = Vector3.Lerp(_scaleFrom, _scaleTo, _scaleCurve.Evaluate(procent));
            _target.position = Vector3.Lerp(_fromPos, _toPos, _positionCurve.Evaluate(procent));


            yield return new WaitForEndOfFrame();
        }

        _OnFinish.Invoke();
    }
}
