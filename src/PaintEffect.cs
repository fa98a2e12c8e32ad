/*
 * Shows the target, slides it from _from to _to along a curve over the given seconds, then hides
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class PaintEffect : MonoBehaviour {
	[SerializeField] Transform _target;
	[SerializeField] AnimationCurve _slideCurve;

	public void PlayAnim(float seconds){
		StartCoroutine(Animate(seconds));
	}

	IEnumerator Animate(float seconds) {
		
		float t = 0f;
		float normalizedT = 0f;
		_target.gameObject.SetActive(true);
		while(normalizedT <= 1) {

			_target.transform.position = Vector3.Lerp(_from, _to, _slideCurve.Evaluate(normalizedT));
			t += Time.deltaTime;
			// Dividing by seconds normalizes progress; for example, 0.5 s into 2 s gives 0.25.
			normalizedT = t / seconds;
			yield return new WaitForEndOfFrame();
		}
		_target.gameObject.SetActive(false);
	}
}
