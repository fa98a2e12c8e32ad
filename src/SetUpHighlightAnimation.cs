using UnityEngine;

/// <summary>
/// Looping highlight over a button that the tutorial points at.
/// </summary>
public class SetUpHighlightAnimation : MonoBehaviour
{
	[SerializeField] private GameObject _highlight;
	[SerializeField] private Animator _animator;

	private const string HighlightParameter = "Highlight";

	public void Init()
	{
		_highlight.SetActive(true);
		if (_animator != null)
		{
			_animator.SetBool(HighlightParameter, true);
		}
	}

	public void RemoveAnimation()
	{
		if (_animator != null)
		{
			_animator.SetBool(HighlightParameter, false);
		}
		_highlight.SetActive(false);
	}
}
