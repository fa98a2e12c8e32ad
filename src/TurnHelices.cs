/*
 * Spins the object every frame about its local x, y, then z axes at the configured degrees per
 * second; a value of 90 with a 0.02 s frame turns it 1.8 degrees.
 */
using UnityEngine;

public class TurnHelices : MonoBehaviour
{
	[SerializeField]
	private float _xRotation;
	
	[SerializeField]
	private float _yRotation;

	[SerializeField]
	private float _zRotation;

	// Update is called once per frame
	void Update ()
	{
		transform.Rotate(Vector3.right * _xRotation * Time.deltaTime,  Space.Self);
		transform.Rotate(Vector3.up * _yRotation * Time.deltaTime,  Space.Self);
		transform.Rotate(Vector3.forward * _zRotation * Time.deltaTime,  Space.Self);
	}

}
