using UnityEngine;

/// <summary>
/// Camera image effect that blurs outwards from the screen centre; the kill cam drives its strength.
/// </summary>
[RequireComponent(typeof(Camera))]
public class RadialBlur : MonoBehaviour
{
	public float blurStrengh = 2.2f;
}
