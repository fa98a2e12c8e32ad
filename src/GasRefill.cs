/*
 * Draws a refill preview with three images sharing one sprite. _current shows the player's energy,
 * and _fill shows the energy after a refill of _toFill units, or full when _full is set. For
 * example, with 4 of 10 energy and _toFill 3, _current is 0.4 and _fill is 0.7. The component
 * subscribes to energy changes while it is enabled and removes the subscription when it is
 * disabled.
 */
using Framework;
using UnityEngine;
using UnityEngine.UI;

public class GasRefill : MonoBehaviour
{
	[SerializeField]
	private Image _base;
	[SerializeField]
	private Image _current;
	[SerializeField]
	private Image _fill;
	[SerializeField]
	private int _toFill;
	[SerializeField]
	private bool _full;
	[SerializeField]
	private Sprite _10;
	[SerializeField]
	private Sprite _12;

	private void OnEnable ()
	{
		App.ServerSyncDone += RegisterEvents;
		// If the profile is already loaded, the subscription and first draw happen at once instead
		// of waiting for the next sync.
		if (Singleton<App>.IsValid && App.UserProfile != null)
		{
			RegisterEvents();
		}
	}

	private void RegisterEvents()
	{
		App.UserProfile.EvergyChanged += UpdateEnergy;
		UpdateEnergy();
	}

	private void OnDisable ()
	{
		if(Singleton<App>.IsValid)
		{
			App.ServerSyncDone -= RegisterEvents;
			
			if (App.UserProfile != null)
				App.UserProfile.EvergyChanged -= UpdateEnergy;
		}
	}

	private void UpdateEnergy ()
	{
		// Unity's overloaded checks skip the update once this object or the images have been
		// destroyed.
		if (gameObject && _fill && _current)
		{
			Sprite sprite;

			if (App.UserProfile.Paying)
			{
				sprite = _12;
				_base.sprite = sprite;
				_current.sprite = sprite;
				_fill.sprite = sprite;
			}
			else
			{
				sprite = _10;
				_base.sprite = sprite;
				_current.sprite = sprite;
				_fill.sprite = sprite;
			}

			_current.fillAmount = (float)App.UserProfile.Energy / App.UserProfile.MaxEnergy;

			if (_full)
			{
				_fill.fillAmount = 1f;
			}
			else
			{
				_fill.fillAmount = (float)(App.UserProfile.Energy + _toFill) / App.UserProfile.MaxEnergy;
			}
		}
	}
}
