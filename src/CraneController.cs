/*
 * Animates a crane in two steps. First the engine slides along x to a requested slot at 5 units
 * per second, easing in and out. Then the hook follows a height-over-time curve down and back up.
 * EventPlayAudio fires when the slide ends, and EventFinishedCraneAnim fires after the hook
 * reaches the curve's last key. The pivot properties expose per-tier transforms.
 */
using System.Collections;
using UnityEngine;

public partial class CraneController : MonoBehaviour {

	[SerializeField] Transform _engine;
	[SerializeField] Transform _hook;

	[SerializeField] Transform _bronzePivot;
	[SerializeField] Transform _silverPivot;
	[SerializeField] Transform _goldPivot;
	[SerializeField] Transform _platinumPivot;
	[SerializeField] Transform _diamondPivot;

	[SerializeField] AnimationCurve _curve;

	public Transform BronzePivot {
		get {return _bronzePivot;}
	}

	public Transform SilverPivot {
		get {return _silverPivot;}
	}

	public Transform GoldPivot {
		get {return _goldPivot;}
	}

	public Transform PlatinumPivot {
		get {return _platinumPivot;}
	}

	public Transform DiamondPivot {
		get {return _diamondPivot;}
	}

	float _timer;

	public System.Action EventFinishedCraneAnim;
	public System.Action EventPlayAudio;

	public void PlayAnimation(Vector3 slotPosition) {
		// Only x comes from the slot; y and z stay the engine's own, so it moves along one axis.
		_sidePosition = new Vector3(slotPosition.x, _engine.transform.position.y, _engine.transform.position.z);
		StartCoroutine(Anim());
	}

	IEnumerator Anim() {
		Vector3 enginePos = _engine.position;
		float distance = (_sidePosition - enginePos).magnitude;
		// For example, a slot 10 units away takes 2 seconds, and the ease curve spans 0..2, so it
		// is sampled with raw seconds.
		float travelTime = distance / 5f;
		AnimationCurve engineCurve = AnimationCurve.EaseInOut(0f, 0f, travelTime, 1f);
		while(_timer <= travelTime) {
			_timer += Time.deltaTime;
			_engine.position = Vector3.Lerp(enginePos, _sidePosition, engineCurve.Evaluate(_timer));
			yield return null;
		}
		_timer = 0f;

		if (EventPlayAudio != null) {
			EventPlayAudio();
		}

		while(_timer <= _curve.keys[_curve.keys.Length-1].time) {
			_timer += Time.deltaTime;
			_hook.localPosition = new Vector3(_hook.localPosition.x, _curve.Evaluate(_timer), _hook.localPosition.z);
			yield return null;
		}


		_hook.localPosition = new Vector3(_hook.localPosition.x, _curve.Evaluate(_timer), _hook.localPosition.z);
		yield return new WaitForSeconds(0.5f);

		if (EventFinishedCraneAnim != null) {
			EventFinishedCraneAnim();
		}

		yield return new WaitForSeconds(0.5f);

		// Plays the hook curve in reverse, from its last key back to time 0, to lift the hook.
		_timer = _curve.keys[_curve.keys.Length-1].time;
		while(_timer >= 0f) {
			_timer -= Time.deltaTime;
			_hook.localPosition = new Vector3(_hook.localPosition.x, _curve.Evaluate(_timer), _hook.localPosition.z);
			yield return null;
		}
	}

}
