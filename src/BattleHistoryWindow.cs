/*
 * Fills one scoreboard row of a past battle's results and reports clicks on it.
 * BattleStatusPlayerInfo holds the row's serialized text and image references, exposes them as
 * properties and sets the team side bar. BattleStatusPlayerHistory derives from it and writes a
 * ResultInfo into those widgets, or dashes when the result is empty. It also remembers the row's
 * public id so OnClick can raise _playerSelected with it.
 */
using System;
using GameScreen;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class BattleStatusPlayerHistory : BattleStatusPlayerInfo
{
	[SerializeField]
	PlayerStatusSelectEvent _playerSelected;

	[Serializable]
	public class PlayerStatusSelectEvent : UnityEvent<UniqueId>
	{
	}

	/// <summary>
	/// Set from each non-empty result; OnClick fires the event only when this differs from
	/// UniqueId.Empty.
	/// </summary>
	private UniqueId _publicId;

	private string _emptySign = "-";

	/// <summary>
	/// Blank-row state: hides flag, rank and side bar, puts the dash in every name and number field
	/// and clears the clan name. It also resets all text to white so an owner highlight from an
	/// earlier Setup does not remain.
	/// </summary>
	private void SetEmpty()
	{
		FlagImage.gameObject.SetActive(false);
		RankImage.gameObject.SetActive(false);
		TeamSideBar.gameObject.SetActive(false);
		RankText.text = _emptySign;
		NameText.text = _emptySign;
		ClanNameText.text = string.Empty;
		ScoreText.text = _emptySign;
		KillsText.text = _emptySign;
		DeathsText.text = _emptySign;

		var color = Color.white;
		RankText.color = color;
		NameText.color = color;
		ScoreText.color = color;
		KillsText.color = color;
		DeathsText.color = color;
	}

	public void Setup(UserBattleHistoryScoreboard.ResultInfo result, bool isTeams, int scoreboardIndex)
	{
		FlagImage.gameObject.SetActive(!result.isEmptyResult);
		RankImage.gameObject.SetActive(!result.isEmptyResult);

		if(result.isEmptyResult)
		{
			SetEmpty();

			return;
		}

		_publicId = result.publicId;

		SetSideBarSprite(result.isAlly);

		if(isTeams)
		{
			// In team mode the shown rank is the position within a block of four rows, i.e. index
			// modulo 4 plus 1: index 5 gives 5 + 1 - 4 = 2, index 3 gives 4.
			RankText.text = string.Format("{0}", (scoreboardIndex + 1 - scoreboardIndex / 4 * 4));
		}
		else
		{
			RankText.text = result.result.battlefieldRank.ToString();
		}

		// Entry 0 of the flag and rank lists is passed as the fallback argument for an id that is
		// not found.
		FlagImage.sprite = App.Flags.Get(result.result.flagId, App.Flags[0]).Sprite; 		
		RankImage.sprite = App.Ranks.Get(result.result.rankId, App.Ranks[0]).Sprite;		
        NameText.text = result.result.nickname;
		// A clan "ABC" is shown as "[ABC]"; a null or empty clan name leaves the field blank.
		ClanNameText.text = string.IsNullOrEmpty(result.result.clanName) ? string.Empty : string.Format("[{0}]", result.result.clanName);
		ScoreText.text = result.result.battleHistoryScore.ToString();
		KillsText.text = result.result.kills.ToString();
		DeathsText.text = result.result.deaths.ToString();

		var color = Color.white;
		// Only the history owner's row is tinted with the allies colour; every other row stays
		// white.
		if(result.isHistoryOwner)
		{
			color = TankNetwork.TeamsColor.Allies;
		}

		RankText.color = color;
		NameText.color = color;
		ScoreText.color = color;
		KillsText.color = color;
		DeathsText.color = color;
	}

	public void OnClick()
	{
		if(_publicId != UniqueId.Empty)
		{
			_playerSelected.Invoke(_publicId);
		}
	}
}

public class BattleStatusPlayerInfo : MonoBehaviour
{
	#region Serialized fields

	[SerializeField]
	private Sprite _redTeamSprite;

	[SerializeField]
	private Sprite _blueTeamSprite;

	[SerializeField]
	private Image _teamSideBar;

	[SerializeField]
	private Text _rank;

	[SerializeField]
	private Image _flag;

	[SerializeField]
	private Image _rankImage;

	[SerializeField]
	private Image _revenge;

	[SerializeField]
	private Text _name;

	[SerializeField]
	private Text _clanName;

	[SerializeField]
	private Image _arrow;

	[SerializeField]
	private Text _score;

	[SerializeField]
	private Text _kills;

	[SerializeField]
	private Text _deaths;

	#endregion Serialized fields

	#region Properties

	public Image TeamSideBar { get { return _teamSideBar; } }

	public Text RankText { get { return _rank; } }

	public Image FlagImage { get { return _flag; } }

	public Image RankImage { get { return _rankImage; } }

	public Image Revenge { get { return _revenge; } }

	public Text NameText { get { return _name; } }

	public Text ClanNameText { get { return _clanName; } }	

	public Image ArrowImage { get { return _arrow; } }

	public Text ScoreText { get { return _score; } }

	public Text KillsText { get { return _kills; } }

	public Text DeathsText { get { return _deaths; } }

	#endregion

	#region Public methods
	/// <summary>
	/// Also re-enables the bar, which SetEmpty hides; allies get the blue sprite, everyone else the
	/// red one.
	/// </summary>
	public void SetSideBarSprite(bool isAlly)
	{
		_teamSideBar.gameObject.SetActive(true);
		if(isAlly)
		{
			_teamSideBar.sprite = _blueTeamSprite;
		}
		else
		{
			_teamSideBar.sprite = _redTeamSprite;
		}
	}
	#endregion
}
