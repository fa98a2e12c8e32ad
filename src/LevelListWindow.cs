/*
 * Builds a fixed number of mode slots from the app's playing modes, after dropping rotative modes
 * that have ended or start more than a day ahead, and keeps one mode selected across them. A
 * selection comes from a slot click, a slot going inactive, the last played mode at start, or the
 * party's mode and map when the controller reports a party map change. SetSelected can block some
 * modes with a warning while in a party, marks the matching slot and hands the mode to the level
 * select controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using UnityEngine;
using UnityEngine.Events;

public class LevelListWindow : MonoBehaviour
{
	[SerializeField]
	private GameObject _listItem;
	[SerializeField]
	private RectTransform _content;
	[SerializeField]
	private LevelSelectController _levelSelectController;
	[SerializeField]
	private UnityEvent _showPartyWarning;
	[SerializeField]
	private UnityEvent _showPartyFreeForAllWarning;

	//number of modes that display in carousal
	[SerializeField]
	private int maxModes = 4;

	/// <summary>
	/// Filled once in Awake with exactly maxModes slots; Start and ModeInactivated read index 0, so
	/// maxModes must be at least 1.
	/// </summary>
	List<ModeListItem> _listItems;
	private CurrentPlayingModes.PlayingMode _selected;

	public CurrentPlayingModes.PlayingMode Selected
	{
		get
		{
			return _selected;
		}
	}

	void Awake()
	{
		_listItems = new List<ModeListItem>();

		_levelSelectController.EventPartyMapChanged +=  PartyMapChanged;
		List<CurrentPlayingModes.PlayingMode> modes = App.PlayingModes.PlayingModes;

		Debug.Log("modes" + modes.Count());

		//remove any rotational map that has ended or is not going to come up in the next 24hrs
		modes.RemoveAll(x => x.IsRotative &&
		                (x.EndDate.Value < App.UserProfileData.UtcNow ||
		                 x.StartDate.Value  - App.UserProfileData.UtcNow > TimeSpan.FromDays(1)));

		// Slots past the available modes are still created and set up with null, e.g. 2 modes with
		// maxModes 4 give two empty slots.
		for ( int i = 0; i < maxModes; i++ )
		{
			GameObject go = InstantiateListItem(_listItem, _content.transform);
			ModeListItem modeListItem = go.GetComponent<ModeListItem>();
			modeListItem.Setup(i < modes.Count() ? modes[i] : null);
			modeListItem.EventItemSelected += LevelSelected;
			modeListItem.EventModeInactivated += ModeInactivated;
			_listItems.Add(modeListItem);
		}
	}

	void Start()
	{
		_selected = App.UserProfile.LastPlay;
		// The last played mode is kept only if a slot holds that same object; otherwise selection
		// falls back below.
		if ( _selected != null && _listItems.Find(x => x.PlayingMode == _selected) == null )
		{
			_selected = null;
		}

		//force current party
		if ( App.UserProfile.CurrentParty != null )
		{
			// In a party, the party's mode and map decide the selection instead of the last played
			// mode.
			PartyMapChanged();
		}
		else if ( _selected != null )
		{
			SetSelected(_selected);
		}
		else
		{
			// If slot 0 is empty its mode is null, which SetSelected ignores, so nothing ends up
			// selected.
			SetSelected(_listItems[0].PlayingMode);
		}
	}

	void OnDestroy()
	{
		if ( _levelSelectController != null )
		{
			_levelSelectController.EventPartyMapChanged -=  PartyMapChanged;
		}
	}

	void PartyMapChanged()
	{
		if ( App.UserProfile.CurrentParty == null )
		{
			RefreshItems();
		}
		else
		{
			// If no mode matches both the party's mode id and its map, the selection and slots
			// stay as they are.
			CurrentPlayingModes.PlayingMode playModeForParty = App.PlayingModes.PlayingModes.FirstOrDefault(m => m.ModeData.UniqueId == App.UserProfile.CurrentParty.modeId && CheckMapIdForParty(m));

			if ( playModeForParty != null )
			{   //The map is active in the game - Select it.
				// Passing false skips the party warnings, since this mode is the one the party
				// already uses.
				SetSelected(playModeForParty, false);
				RefreshItems();
			}
		}
	}

	/// <summary>
	/// True when neither the party map id nor the play data exists, or both exist with equal map
	/// ids; a party map id with no play data gives false.
	/// </summary>
	bool CheckMapIdForParty(CurrentPlayingModes.PlayingMode playMode)
	{
		if ( !App.UserProfile.CurrentParty.mapId.HasValue && playMode.PlayData == null )
		{
			return true;
		}

		if ( !App.UserProfile.CurrentParty.mapId.HasValue && playMode.PlayData != null )
		{
			return false;
		}

		if ( App.UserProfile.CurrentParty.mapId.HasValue && playMode.PlayData != null && App.UserProfile.CurrentParty.mapId.Value == playMode.PlayData.MapSceneId )
		{
			return true;
		}
		return false;
	}

	void RefreshItems()
	{
		foreach ( var item in _listItems )
		{
			// While in a party, free-for-all and last-man-standing slots are hidden; the other
			// slots are set up again and stay shown.
			bool ffa_lms = App.UserProfile.CurrentParty != null &&
				(item.PlayingMode != null && new GameMode[] { GameMode.FreeForAll, GameMode.LastManStanding }.Contains(item.PlayingMode.ModeData.GameMode));
			item.gameObject.SetActive(!ffa_lms);

			item.Setup(item.PlayingMode);
			item.SetSelected(item.PlayingMode == _selected);
		}
	}

	GameObject InstantiateListItem(GameObject item, Transform parent)
	{
		GameObject go = Instantiate(item);
		go.transform.SetParent(parent);
		go.transform.localPosition = Vector3.zero;
		go.transform.localScale = Vector3.one;
		go.SetActive(true);

		return go;
	}

	void LevelSelected( ModeListItem listItem )
	{
		SetSelected(listItem.PlayingMode);
	}

	void ModeInactivated( ModeListItem listItem )
	{
		// Falls back to the first slot, applying the party checks only when the user is in a
		// party.
		SetSelected(_listItems[0].PlayingMode, App.UserProfile.CurrentParty != null);
	}

	void SetSelected( CurrentPlayingModes.PlayingMode mode, bool party = true )
	{
		// An empty or inactivated slot has no mode to select.
		if ( mode == null || mode.ModeData == null )
		{
			return;
		}

		if ( party )
		{
			switch ( mode.ModeData.GameMode )
			{
				case GameMode.FreeForAll:
					{
						//Warn the user if they are in a party.
						if ( App.UserProfile.CurrentParty != null )
						{
							_showPartyFreeForAllWarning.Invoke();
							return;
						}
					}
					break;
				case GameMode.DeathMatch:
				case GameMode.Conquest:
				case GameMode.CaptureTheFlag:
					{
						// These modes warn only party members, while free-for-all warns anyone in
						// a party; other modes, last-man-standing included, pass unchecked.
						if ( App.UserProfile.CurrentParty != null && App.UserProfile.IsMemberOfParty )
						{
							_showPartyWarning.Invoke();
							return;
						}
					}
					break;
			}
		}

		_selected = mode;
		foreach ( var item in _listItems )
		{
			item.SetSelected(item.PlayingMode == _selected);
		}

		_levelSelectController.LevelSelect(mode, party);
	}

	public static void SetMapPlayedKey( UniqueId data )
	{
		// The key holds both the id text and the player's public id, so each player on the device
		// keeps a separate played flag.
		string key = data.ToString() + "_" + App.UserProfile.PublicId + "_played";
		PlayerPrefs.SetInt(key, 1);
		PlayerPrefs.Save();
	}
}
