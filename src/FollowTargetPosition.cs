using UnityEngine;

public class FollowTargetPosition : MonoBehaviour {
	[SerializeField] RectTransform _target;

	RectTransform _rectTransform;

	// Use this for initialization
	void Start () {
		_rectTransform = GetComponent<RectTransform>();
	}
	
	// Update is called once per frame
	void Update () {
		// Copies local position, so it lines up only when both share the same parent space.
		_rectTransform.localPosition = _target.localPosition;
	}
}
