using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Defines a mix of objects and texts
/// to expect some clicks to change his state between enabled/disabled
/// </summary>
public class Toogler : MonoBehaviour
{
	[SerializeField]
	private GameObject 	_toogleButtonA;
	
	[SerializeField]
	private Text		_labelA;

	[SerializeField]
	private GameObject	_toogleButtonB;

	[SerializeField]
	private Text		_labelB;

	/// <summary>
	/// Method used as pointer up event button
	/// </summary>
	public void Toogle()
	{
		// Each button flips on its own; A and B alternate only if they start in opposite states.
		_toogleButtonA.SetActive( ! _toogleButtonA.activeInHierarchy );
		Color col = _labelA.color;
		// An inactive parent also dims the label.
		col.a = _toogleButtonA.activeInHierarchy ? 1f : 0.5f;
		_labelA.color = col;
		_toogleButtonB.SetActive( ! _toogleButtonB.activeInHierarchy );
		col = _labelB.color;
		col.a = _toogleButtonB.activeInHierarchy ? 1f : 0.5f;
		_labelB.color = col;
	}
}
