/*
 * A plane that, on Spawn, is placed at a random x within ±_xOffset with y and z at zero and turned
 * to a random yaw. It reports back through EventFinished when its animation clip ends.
 */
using UnityEngine;

public class Plane : MonoBehaviour {
	[SerializeField] float _xOffset;
	[SerializeField] AnimationClip _clip;

	float _randRot;
	float _randX;

	bool _alive;

	public bool Alive {
		get {return _alive;}
	}

	public System.Action<Plane> EventFinished;

	// Use this for initialization
	void Start () {
		// Adds an animation event that calls FinishedAnimation at the clip's end; this check keeps
		// it from being added twice to the same clip.
		foreach (AnimationEvent existing in _clip.events) {
			if (existing.functionName == "FinishedAnimation") return;
		}
		AnimationEvent functionCall = new AnimationEvent();
		functionCall.functionName = "FinishedAnimation";
		functionCall.time = _clip.length;
		_clip.AddEvent(functionCall);
	}
	
	public void Spawn() {
		_randRot = Random.Range(0f, 360f);
		_randX = Random.Range(-_xOffset, _xOffset);
		Vector3 worldPos = Vector3.zero;
		worldPos.x = _randX;
		transform.position = worldPos;
		Vector3 rot = Vector3.zero;
		rot.y = _randRot;
		transform.eulerAngles = rot;

		_alive = true;
	}

	public void FinishedAnimation() {
		// With no listener, the plane stays marked alive.
		if(EventFinished != null) {
			_alive = false;
			EventFinished(this);
		}
	}
}
