/*
 * One row in the tournament list, showing the title, rewards and a thumbnail plus one state badge.
 * Setup reads the user's profile to decide the greyscale, the lock and the status badge. Refresh
 * runs Setup again with the stored data, and TournamentSelected raises EventItemSelected with this
 * row.
 */
using HandlerResponses;
using BRIBEVEL.Modules;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TournamentItem : MonoBehaviour
{
	[SerializeField]
	private Text _title;

	[SerializeField]
	private Text _status;

	[SerializeField]
	private Text _softReward;

	[SerializeField]
	private Text _cardsReward;

	[SerializeField]
	private Image _thumb;

	[SerializeField]
	private Image _selected;

	[SerializeField]
	private GameObject _freeLabel;

	[SerializeField]
	private GameObject _statusBg;

	[SerializeField]
	private GameObject _lockedBg;

	[SerializeField]
	private LocalizationKey _inProgressKey;

	[SerializeField]
	private LocalizationKey _rewardKey;

	[SerializeField]
	private Material _bw;

	private TournamentData _tournamentData;

	public Action<TournamentItem> EventItemSelected;

	public TournamentData Data
	{
		get
		{
			return _tournamentData;
		}
	}

	public void Setup(TournamentData data)
	{
		_tournamentData = data;
		_title.text = _tournamentData.Title;
		_softReward.text = _tournamentData.RewardSoft.ToString();
		_cardsReward.text = _tournamentData.RewardCards.ToString();
		_thumb.sprite = _tournamentData.Thumbnail;
		_freeLabel.SetActive(false);
		UserTournament userTourney = null;
		if (App.UserProfile.Tournaments != null && App.UserProfile.Tournaments.tournaments != null)
		{
			userTourney = App.UserProfile.Tournaments.tournaments.Find((UserTournament x) => x != null && x.tournamentId == data.UniqueId);
		}
		// The thumbnail is greyed out unless the user has an entry for this tournament and also
		// owns its medal.
		if (userTourney == null || App.UserProfile.Medals.Find((MedalData x) => x != null && x.UniqueId == _tournamentData.Medal.UniqueId) == null)
		{
			_thumb.material = _bw;
		}
		else
		{
			_thumb.material = null;
		}
		// The row is locked when the required tournament's medal is missing, or, failing that,
		// when TournamentPanel reports no tank of this tier.
		bool locked = false;
		if (_tournamentData.RequiredTournament != null)
		{
			bool unlocked = App.UserProfile.Medals.Find((MedalData x) => x != null && x.UniqueId == _tournamentData.RequiredTournament.Medal.UniqueId) != null;
			locked = !unlocked;
		}
		if (!locked)
		{
			locked = !TournamentPanel.HasAnyTankOfTier(_tournamentData.Tier);
		}
		// Badges have a fixed priority: locked first, then no entry (free label), then in
		// progress, then a pending reward, and otherwise the free label only if the entry is free.
		if (locked)
		{
			_lockedBg.SetActive(true);
			_statusBg.SetActive(false);
			_freeLabel.SetActive(false);
		}
		else if (userTourney == null)
		{
			_statusBg.SetActive(false);
			_freeLabel.SetActive(true);
			_lockedBg.SetActive(false);
		}
		else if (userTourney.isInTournament)
		{
			_status.text = _inProgressKey.GetLocalized();
			_statusBg.SetActive(true);
			_lockedBg.SetActive(false);
			_freeLabel.SetActive(false);
		}
		else if (userTourney.pendingAcknowledgeEnd)
		{
			_status.text = _rewardKey.GetLocalized();
			_statusBg.SetActive(true);
			_lockedBg.SetActive(false);
			_freeLabel.SetActive(false);
		}
		else
		{
			_statusBg.SetActive(false);
			_lockedBg.SetActive(false);
			_freeLabel.SetActive(userTourney.IsFree);
		}
	}

	public void TournamentSelected()
	{
		if (EventItemSelected != null)
		{
			EventItemSelected(this);
		}
	}

	public void SetSelected(bool selected)
	{
		_selected.gameObject.SetActive(selected);
	}

	/// <summary>
	/// Rereads the profile, so the badges follow changes to the user's tournaments.
	/// </summary>
	public void Refresh()
	{
		Setup(_tournamentData);
	}
}
