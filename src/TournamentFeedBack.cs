/*
 * Shows a player's tournament standing after a battle and animates the result. Setup fills the
 * title, icon, sliders and count texts from the stored wins and losses, then remembers the new
 * count and its total. Update waits 1.5 seconds before showing that count on the win or loss
 * slider and text, and after 2 seconds shows the close control.
 */
using HandlerResponses;
using BRIBEVEL.Modules;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TournamentFeedBack : MonoBehaviour
{
	[SerializeField]
	private Text _tournamentProgress;

	[SerializeField]
	private LocalizationKey _tournamentProgressKey;

	[SerializeField]
	private Slider _progressSlider;

	[SerializeField]
	private Text _tournamentLoses;

	[SerializeField]
	private LocalizationKey _tournamentLosesKey;

	[SerializeField]
	private Slider _losesSlider;

	[SerializeField]
	private DynamicTournamentProgress _wins;

	[SerializeField]
	private DynamicTournamentProgress _loses;

	[SerializeField]
	private ColorLerpAnim _winLerp;

	[SerializeField]
	private ColorLerpAnim _loseLerp;

	[SerializeField]
	private GameObject _closeWindow;

	[SerializeField]
	private Text _tournamentTitle;

	[SerializeField]
	private Image _tournamentIcon;

	private bool _victory;

	private float _timer;

	private int _val;

	private int _total;

	public void Setup(UniqueId tournamentId, bool victory)
	{
		// If the profile holds no entry for this tournament, only the title, icon, colour
		// animation and remembered count are set.
		TournamentData tournamentData = App.Tournaments.Get(tournamentId);
		_tournamentTitle.text = tournamentData.Title;
		_tournamentIcon.sprite = tournamentData.Thumbnail;
		UserTournament tourneyUserInfo = null;
		if (App.UserProfile.Tournaments != null && App.UserProfile.Tournaments.tournaments != null)
		{
			tourneyUserInfo = App.UserProfile.Tournaments.tournaments.Find((UserTournament x) => x.tournamentId == tournamentId);
		}
		if (tourneyUserInfo != null)
		{
			_progressSlider.value = tourneyUserInfo.currentWins;
			_losesSlider.value = tourneyUserInfo.currentLoses;
			// Win progress is marked at MinWins and at WinsNeeded; the loss bar has a single mark
			// at MaxLoses.
			List<int> winnerSegmentations = new List<int>();
			winnerSegmentations.Add(tournamentData.MinWins);
			winnerSegmentations.Add(tournamentData.WinsNeeded);
			_wins.Init(tournamentData.WinsNeeded, winnerSegmentations);
			List<int> loserSegmentations = new List<int>();
			loserSegmentations.Add(tournamentData.MaxLoses);
			_loses.Init(tournamentData.MaxLoses, loserSegmentations);
			_tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(), tourneyUserInfo.currentWins, tournamentData.WinsNeeded);
			_tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(), tourneyUserInfo.currentLoses, tournamentData.MaxLoses);
		}
		_victory = victory;
		// Only one of the two colour animations is switched on, matching the result.
		if (_victory)
		{
			_winLerp.enabled = true;
		}
		else
		{
			_loseLerp.enabled = true;
		}
		// With no entry for this tournament the stored counts are taken as zero. For example, 3
		// stored wins plus a victory gives a shown value of 4 out of WinsNeeded.
		_val = ((!_victory) ? (tourneyUserInfo?.currentLoses ?? 0) : (tourneyUserInfo?.currentWins ?? 0)) + 1;
		_total = ((!_victory) ? tournamentData.MaxLoses : tournamentData.WinsNeeded);
	}

	private void Update()
	{
		if (_timer < 2f)
		{
			_timer += Time.deltaTime;
			// From 1.5 seconds on, the new value is written every frame until the timer passes 2
			// seconds.
			if (_timer >= 1.5f)
			{
				if (_victory)
				{
					_progressSlider.value = _val;
					_tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(), _val, _total);
				}
				else
				{
					_losesSlider.value = _val;
					_tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(), _val, _total);
				}
			}
			// Once the timer passes 2 seconds the close object is shown, and later frames change
			// nothing.
			if (_timer > 2f)
			{
				_closeWindow.SetActive(true);
			}
		}
	}
}
