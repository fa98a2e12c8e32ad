/*
 * Each frame while enabled, sets the z rotation to the curve value at the elapsed time multiplied
 * by _angle. OnDisable restores the rotation captured in OnEnable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class RotateLerpAnimator : MonoBehaviour 
{
	[SerializeField] private AnimationCurve _curve;
	[SerializeField] private float _angle;

	private float _elapsed;
	private Image _image;

	private void OnEnable()
	{
		_startEulerAngles = transform.eulerAngles;
	}

	private void Update()
	{
		_elapsed += Time.deltaTime;
		Vector3 newAngles = transform.eulerAngles;
		newAngles.z = _curve.Evaluate(_elapsed) * _angle;
		transform.eulerAngles = newAngles;
	}

	private void OnDisable()
	{
		transform.eulerAngles = _startEulerAngles;
	}
}
