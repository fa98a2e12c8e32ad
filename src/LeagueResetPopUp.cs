/*
 * Fills the pop-up shown after a league reset, using last week's tournament position and score.
 * Setup draws the previous and new leagues and picks a promoted, demoted or same-league message.
 * When the score is positive, it sums the diamond rewards and picks up a medal from every reward
 * range that contains the position. It then shows either the rewards panel or a no-rewards panel
 * listing the possible reward ranges. ShowTournamentReport switches to the tournament panel and
 * uses the position stored by Setup.
 */
using GameScreen;
using UnityEngine;
using UnityEngine.UI;

public class LeagueResetPopUp : Window
{
    [SerializeField] private Text _leagueMessage = default;

    [SerializeField] private Image _previousLeague = default;
    [SerializeField] private Image _previousLeagueNumber = default;
    [SerializeField] private Text _previousLeagueTitle = default;

    [SerializeField] private Image _newLeague = default;
    [SerializeField] private Image _newLeagueNumber = default;
    [SerializeField] private Text _newLeagueTitle = default;
    [SerializeField] private Text _leagueReward = default;
    [SerializeField] private GameObject _rewards = default;
    [SerializeField] private GameObject _noRewards = default;
    [SerializeField] private Text _diamondsPrize = default;
    [SerializeField] private GameObject _diamonds = default;
    [SerializeField] private GameObject _tournamentMedalPanel = default;
    [SerializeField] private Image _tournamentMedalIcon = default;
    [SerializeField] private Text _tournamentMedalTitle = default;
    [SerializeField] private NumberCounter _lastWeekPosition = default;
    [SerializeField] private GameObject _tournamentReport = default;
    [SerializeField] private GameObject _leagueReport = default;
    [SerializeField] private Text _tournamentMedalRange = default;
    [SerializeField] private Text _tournamentMedalSilverRange = default;
    [SerializeField] private Text _tournamentMedalBronzeRange = default;
    [SerializeField] private Text _hcTier1Range = default;
    [SerializeField] private Text _hcTier1Prize = default;
    [SerializeField] private Text _hcTier2Range = default;
    [SerializeField] private Text _hcTier2Prize = default;
    [SerializeField] private Text _hcTier3Range = default;
    [SerializeField] private Text _hcTier3Prize = default;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _notRanked = default;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _promotedKey = default;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _demotedKey = default;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _sameLeagueKey = default;

    /// <summary>
    /// Stored by Setup for ShowTournamentReport. If Setup never ran, both stay 0, and the
    /// tournament report then shows the not-ranked text.
    /// </summary>
    private int _previousLeguePosition;
    private int _previousLeagueScore;

    public void Setup(int previousLeaguePos, int previousLeagueScore)
    {
        _leagueReport.SetActive(true);
        _tournamentReport.SetActive(false);
        _previousLeague.sprite = App.UserProfile.PreviousLeague.Sprite;
        _previousLeagueNumber.sprite = App.UserProfile.PreviousLeague.NumberSprite;
        _previousLeagueTitle.text = App.UserProfile.PreviousLeague.Title + " " + App.UserProfile.PreviousLeague.DisplayLabel;

        _newLeague.sprite = App.UserProfile.League.Sprite;
        _newLeagueNumber.sprite = App.UserProfile.League.NumberSprite;
        _newLeagueTitle.text = App.UserProfile.League.Title + " " + App.UserProfile.League.DisplayLabel;
        _leagueReward.text = App.UserProfile.League.RewardWin.ToString("N0");

        string msg = string.Empty;
        // Uses LeagueData's comparison operators. When neither greater nor less holds, the
        // same-league message is chosen.
        if (App.UserProfile.League > App.UserProfile.PreviousLeague)
        {
            msg = _promotedKey.GetLocalized(null);
        }
        else if (App.UserProfile.League < App.UserProfile.PreviousLeague)
        {
            msg = _demotedKey.GetLocalized(null);
        }
        else
        {
            msg = _sameLeagueKey.GetLocalized(null);
        }
        _leagueMessage.text = msg;

        _previousLeguePosition = previousLeaguePos;
        _previousLeagueScore = previousLeagueScore;

        bool qualifyTournament = false;

        // A score of 0 or less skips every reward range, so qualifyTournament stays false and the
        // no-rewards panel is shown.
        if (previousLeagueScore > 0)
        {
            int totalHcDiamonds = 0;
            foreach (TournamentRewardData reward in App.TournamentRewards)
            {
                // Bounds are inclusive and every matching entry counts. For example, position 3
                // with ranges 1-3 worth 50 and 1-10 worth 20 gives 70 diamonds.
                if (_previousLeguePosition >= reward.FromPosition && _previousLeguePosition <= reward.ToPosition)
                {
                    qualifyTournament = true;
                    totalHcDiamonds += reward.HCReward;

                    // When several matching entries carry a medal, the last one processed sets the
                    // icon and title.
                    if (reward.Medal)
                    {
                        // This class only turns the medal panel and diamonds on and never turns
                        // them off, so they keep whatever state an earlier Setup left.
                        _tournamentMedalPanel.SetActive(true);
                        _tournamentMedalIcon.sprite = reward.Medal.Sprite;
                        _tournamentMedalTitle.text = reward.Medal.Title;
                    }
                }
            }

            if (totalHcDiamonds > 0)
            {
                _diamondsPrize.text = totalHcDiamonds.ToString();
                _diamonds.SetActive(true);
            }
        }

        // Exactly one of the two panels is active after Setup.
        _rewards.SetActive(qualifyTournament);
        _noRewards.SetActive(!qualifyTournament);

        if (!qualifyTournament)
        {
            FillUpPossibleRewards();
        }
    }

    /// <summary>
    /// Reads fixed indices: 0 for the medal range, 4 for silver, 5 for bronze and 1 to 3 for the
    /// diamond tiers. TournamentRewards must therefore hold at least six entries in that order.
    /// </summary>
    private void FillUpPossibleRewards()
    {
        _tournamentMedalRange.text = string.Format("{0}-{1}", App.TournamentRewards[0].FromPosition, App.TournamentRewards[0].ToPosition);
        _tournamentMedalSilverRange.text = string.Format("{0}-{1}", App.TournamentRewards[4].FromPosition, App.TournamentRewards[4].ToPosition);
        _tournamentMedalBronzeRange.text = string.Format("{0}-{1}", App.TournamentRewards[5].FromPosition, App.TournamentRewards[5].ToPosition);
        _hcTier1Range.text = string.Format("{0}-{1}", App.TournamentRewards[1].FromPosition, App.TournamentRewards[1].ToPosition);
        // Formatted without N0, so prizes show no group separators.
        _hcTier1Prize.text = string.Format("{0}", App.TournamentRewards[1].HCReward);
        _hcTier2Range.text = string.Format("{0}-{1}", App.TournamentRewards[2].FromPosition, App.TournamentRewards[2].ToPosition);
        _hcTier2Prize.text = string.Format("{0}", App.TournamentRewards[2].HCReward);
        _hcTier3Range.text = string.Format("{0}-{1}", App.TournamentRewards[3].FromPosition, App.TournamentRewards[3].ToPosition);
        _hcTier3Prize.text = string.Format("{0}", App.TournamentRewards[3].HCReward);
    }

    /// <summary>
    /// Depends on values stored by an earlier Setup call and replaces the league report with the
    /// tournament report.
    /// </summary>
    public void ShowTournamentReport()
    {
        _leagueReport.SetActive(false);
        _tournamentReport.SetActive(true);

        // Uses the same score test as Setup, so a player with no positive score sees the localized
        // not-ranked text instead of a position.
        if (_previousLeagueScore > 0)
        {
            // Hands the counter 999999999 and the stored position as its two arguments.
            _lastWeekPosition.StartCounting(999999999, _previousLeguePosition);
        }
        else
        {
            _lastWeekPosition.Text.text = _notRanked.GetLocalized(null);
        }
    }
}
