/*
 * One finger sample: position, movement, frame time and its inverse rate.
 */
namespace Gesture {
	using UnityEngine;
    
	internal struct Fingerprint
	{
    	public Vector2 	Position;
	    public Vector2 	Delta;
		public float 	DeltaTime;
		public float 	IPS;
	}
}
