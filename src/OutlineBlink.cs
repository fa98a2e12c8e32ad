/*
 * When enabled, pulses a UI Outline's offset between a minimum and a maximum for a set time. It
 * then raises _OnFinish and disables itself, so enabling it again replays the effect.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;

public class OutlineBlink : MonoBehaviour
{
	[SerializeField] private float _blinkingTime;
	[SerializeField] private float _minEffectDistance;
    [SerializeField] private float _maxEffectDistance;
	[SerializeField] private float _blinkFrequencyHz;

	[SerializeField] private Outline _outline;

	[SerializeField] private UnityEvent _OnFinish;

	private void OnEnable()
	{
		StartCoroutine(StartBlinkCoroutine());
	}

	private IEnumerator StartBlinkCoroutine()
	{
		_outline.enabled = true;	
		float elapsed = 0;
		float current = 0;
		while(current <= 1)
		{
			elapsed += Time.deltaTime;
			current = elapsed / _blinkingTime;

			// The absolute sine peaks twice per cycle; 1 Hz gives peaks at 0.25 s and 0.75 s, so
			// the outline pulses at twice _blinkFrequencyHz.
			var effectDistance = Mathf.Lerp(_minEffectDistance,
											_maxEffectDistance,
											Mathf.Abs(Mathf.Sin(Mathf.PI * 2 * _blinkFrequencyHz * elapsed)));

			// Same magnitude on both axes, so the outline is offset right and down.
			_outline.effectDistance = new Vector2(effectDistance, -effectDistance);
            yield return new WaitForEndOfFrame();
        }
		
		_OnFinish.Invoke();

        enabled = false;
	}
}
