/*
 * Changes _target's local scale between _scaleFrom and _scaleTo along a curve over _time seconds,
 * optionally starting on Start, then raises _OnFinish.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public partial class LerpScale : MonoBehaviour
{
    [SerializeField]
    private bool _lerpOnStart;

    [SerializeField]
    private float _time = 0.0f;

    [SerializeField]
    private AnimationCurve _scaleCurve;

    [SerializeField]
    private Transform _target;

    [SerializeField]
    private UnityEvent _OnFinish;

    void Start()
    {
        // With _lerpOnStart off, the scale change waits for an outside call to StartLerp.
        if (_lerpOnStart)
        {
            StartLerp();
        }
    }
    public void StartLerp()
    {
        StartCoroutine(StartLerpCoroutine());
    }

    private IEnumerator StartLerpCoroutine()
    {
        float timer = 0;
        float procent = 0;
        while (procent <= 1)
        {
            timer += Time.deltaTime;
            // Progress is elapsed time over duration. With _time 0.5 and 0.1-second frames it
            // reaches 1.0 after five frames, runs once more, then ends.
            procent = (timer / _time);


            _target.localScale = Vector3.Lerp(_scaleFrom, _scaleTo, _scaleCurve.Evaluate(procent));
            yield return new WaitForEndOfFrame();
        }

        _OnFinish.Invoke();
    }
}
