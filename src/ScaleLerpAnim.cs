/*
 * A coroutine lerps localScale from _from to _to along _curve over _time seconds, then invokes
 * _OnFinish and, when looping, starts again. OnEnable stops any earlier run and starts one if
 * _autoStart is set.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Events;

public partial class ScaleLerpAnim : MonoBehaviour
{
	[SerializeField] private float _time = 1f;
	[SerializeField] private AnimationCurve _curve;
	[SerializeField] private bool _autoStart;
	[SerializeField] private bool _loop;
	[SerializeField] private UnityEvent _OnFinish;

	private float _elapsed;
	private Image _image;

	private void OnEnable()
	{
		StopAllCoroutines();
		if (_autoStart)
		{
			StartLerp();
		}
	}

	public void StartLerp()
    {
        StartCoroutine(StartLerpCoroutine());
    }

	IEnumerator StartLerpCoroutine()
	{
		float goneTime = 0f;
		float time2 = 0;
        // Runs until normalized time passes 1, so the last frame samples the curve just beyond 1;
        // at 60 fps with _time 1, that is about 61 frames.
        while (time2 <= 1.0f)
        {
            goneTime += Time.deltaTime;
			time2 = goneTime / _time;
			transform.localScale = Vector3.Lerp(_from, _to, _curve.Evaluate(time2));
			yield return new WaitForEndOfFrame();
        }
		_OnFinish.Invoke();
		if(_loop)
		{
			StartLerp();
		}
	}
}
