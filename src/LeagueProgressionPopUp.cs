/*
 * Fills a league overview window from the configured league rows and keeps its countdown to the
 * next league reset up to date. Start writes each row's sprite, title and reward. It marks the row
 * whose title matches the profile's current league with the current colour, the indicator, the
 * highlight and the number sprite, and shows any reward difference. It then turns on one number
 * highlight chosen from the league level. Update rewrites the time-left text every frame from
 * LeagueController.TimeToNextReset.
 */
using System;
using GameScreen;
using UnityEngine.UI;
using UnityEngine;

public class LeagueProgressionPopUp : Window
{
    /// <summary>
    /// Serializable so each row's league data and UI references can be set in the inspector. The
    /// foreach works on copies of the struct, but they hold the same component references, so the
    /// UI changes still apply.
    /// </summary>
    [System.Serializable]
    public struct LeagueProgressionItem
    {
        public LeagueData leagueData;
        public Image leagueImage;
        public Image leagueNumberImage;
        public Text leagueTitle;
        public Text leagueReward;
        public Image highlight;
        public Image backgroundGradient;
        public Text yourLeagueIndication;
    }

    [SerializeField] private Image[] _leagueNumbersHighlight = default;
    [SerializeField] private LeagueProgressionItem[] _leagues = default;
    [SerializeField] private Text _currentReward = default;
    [SerializeField] private Text _timeLeft = default;
    [SerializeField] private Text _moneyIncrease = default;
    [SerializeField] private Color _otherLeagueColor = default;
    [SerializeField] private Color _currentLeagueColor = default;


    void Start()
    {
        LeagueData myLeague = App.UserProfile.League;
        foreach (LeagueProgressionItem item in _leagues)
        {
            item.leagueImage.sprite = item.leagueData.Sprite;
            item.leagueTitle.text = item.leagueData.Title;
            // N0 adds group separators and no decimals, so 25000 becomes "25,000" in an en-US
            // culture.
            item.leagueReward.text = item.leagueData.RewardWin.ToString("N0");

            // Rows are matched to the profile's league by title, not by reference, so every row
            // with a matching title is marked current.
            if (myLeague.Title == item.leagueData.Title)
            {
                item.backgroundGradient.color = _currentLeagueColor;
                item.yourLeagueIndication.gameObject.SetActive(true);
                item.highlight.gameObject.SetActive(true);
                item.leagueNumberImage.sprite = App.UserProfile.League.NumberSprite;
                item.leagueNumberImage.gameObject.SetActive(true);

                // Both values come from leagues with the same title, so this is positive only when
                // the profile's league pays more than the row's data. For example, 1200 against
                // 1000 shows 200.
                int diff = myLeague.RewardWin - item.leagueData.RewardWin;
                if (diff > 0)
                {
                    _moneyIncrease.gameObject.SetActive(true);
                    _moneyIncrease.text = diff.ToString("N0");
                }
                else _moneyIncrease.gameObject.SetActive(false);
            }
            else
            {
                item.yourLeagueIndication.gameObject.SetActive(false);
                item.backgroundGradient.color = _otherLeagueColor;
                item.highlight.gameObject.SetActive(false);
                item.leagueNumberImage.gameObject.SetActive(false);
            }
        }

        // Maps levels 1 to 5 onto indices 0 to 4 and then wraps, so level 7 gives index 1. A level
        // of 0 or below gives a negative index.
        int highlightIndex = ((myLeague.Level - 1) % 5);
        _leagueNumbersHighlight[highlightIndex].gameObject.SetActive(true);
        _currentReward.text = myLeague.RewardWin.ToString("N0");
    }

    private void Update()
    {
        // Read every frame so the countdown keeps moving. A negative span after the reset is
        // passed to the formatter unchanged.
        TimeSpan left = LeagueController.TimeToNextReset;
        string value = string.Empty;

        value = Utils.FormatTimeSpanShorterTimeLeft(left);

        _timeLeft.text = value;
    }
}
