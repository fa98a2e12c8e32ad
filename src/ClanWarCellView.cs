/*
 * Fills one row of a clan war history scroller from a ClanWarResult: names, badges, modified
 * scores, a win or loss panel, a date range and a two-color ratio bar. Setup gets the clan's share
 * of the combined score from GetWarPercentageResult and passes it to UpdateStatusBar to size the
 * bars and glows. It then places three reward markers at one third, one half and two thirds of the
 * bar.
 */
using UnityEngine;
using UnityEngine.UI;
using EnhancedUI;
using EnhancedUI.EnhancedScroller;
using System;

public class ClanWarCellView : EnhancedScrollerCellView
{
  [SerializeField]
  private Text _opponentName;

  [SerializeField]
  private Text _clanName;

  [SerializeField]
  private Text _date;

  [SerializeField]
  private GameObject _victoryPanel;

  [SerializeField]
  private GameObject _defeatPanel;

  [SerializeField]
  private BadgeItemUI _opponentBadge;

  [SerializeField]
  private BadgeItemUI _clanBadge;

  [SerializeField]
  private RectTransform _barBg;

  [SerializeField]
  private RectTransform _greenBar;

  [SerializeField]
  private RectTransform _redBar;

  [SerializeField]
  private RectTransform _grenGlow;

  [SerializeField]
  private RectTransform _redGlow;

  [SerializeField]
  private RectTransform _leftRewardIndicator;

  [SerializeField]
  private RectTransform _rightRewardIndicator;

  [SerializeField]
  private RectTransform _centerRewardIndicator;

  [SerializeField]
  private Text _clanScore;

  [SerializeField]
  private Text _opponentScore;

  private void Start()
  {
  }

  /// <summary>
  /// Opponent name, opponent badge, both score texts and the bar fields are used without null
  /// checks, so they must be assigned; the date, clan name, clan badge and the two panels may be
  /// left empty.
  /// </summary>
  public void Setup(HandlerResponses.ClanWrapper.ClanWarResult result)
  {
    _opponentName.text = result.opponentName.ToUpper();
    _opponentBadge.UpdateBadge(
      App.ClanBadgeBackgrounds.Get(result.opponentBadgeBg),
      App.ClanBadgePatterns.Get(result.opponentBadgePattern));

    UpdateStatusBar(GetWarPercentageResult(result));

    // The panels use strict comparisons, so on a tied score neither the victory panel nor the
    // defeat panel is shown.
    if (_victoryPanel)
      _victoryPanel.SetActive(result.ClanModifiedScore > result.OpponentModifiedScore);

    if (_defeatPanel)
      _defeatPanel.SetActive(result.ClanModifiedScore < result.OpponentModifiedScore);

    _clanScore.text = result.ClanModifiedScore.ToString();
    _opponentScore.text = result.OpponentModifiedScore.ToString();
    
    if (_date != null)
    {
      _date.gameObject.SetActive(true);
      var resultdate = result.endDate;


      // The label shows the day before endDate and then endDate itself, each formatted by
      // GetDateString in local time.
      var warEndString = GetDateString((resultdate.AddDays(-1)));
      var warStartString = GetDateString(resultdate);

      _date.text = warEndString + " - " + warStartString;
    }
    if (_clanName != null)
    {
      _clanName.text = result.clanName;
    }

    if (_clanBadge != null)
    {
      _clanBadge.UpdateBadge(
        App.ClanBadgeBackgrounds.Get(result.clanBadgeBg),
        App.ClanBadgePatterns.Get(result.clanBadgePattern));
    }

    // This is the same usable width that UpdateStatusBar uses, offset by rect.x, the background's
    // left edge relative to its pivot. With a usable width of 200, the markers sit 66.7, 100 and
    // 133.3 units in from that edge.
    float barPaddingForDesignPurposes = 6.5f;
    float barWidth = _barBg.rect.width - barPaddingForDesignPurposes;
    _centerRewardIndicator.anchoredPosition = new Vector2(barWidth / 2 + _barBg.rect.x, _centerRewardIndicator.anchoredPosition.y);
    _leftRewardIndicator.anchoredPosition = new Vector2(barWidth / 3 + _barBg.rect.x, _leftRewardIndicator.anchoredPosition.y);
    _rightRewardIndicator.anchoredPosition = new Vector2((2 * barWidth) / 3 + _barBg.rect.x, _rightRewardIndicator.anchoredPosition.y);
  }

  /// <summary>
  /// The format is month-first for en, zh-CN and zh-TW, and day-first for every other language
  /// code.
  /// </summary>
  string GetDateString(DateTime date)
  {

    string format = "dd/MM";
    if (BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == "en"
      || BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == "zh-CN"
      || BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == "zh-TW")
      format = "MM/dd";
    return date.ToLocalTime().ToString(format);
  }
  /// <summary>
  /// Clamps the share to 0..1 and splits the usable width: with a background 206.5 wide and a share
  /// of 0.75, green is 150 wide and red is 50.
  /// </summary>
  public void UpdateStatusBar(float greenPercent)
  {
    greenPercent = Mathf.Clamp01(greenPercent);

    // The bars in the editor are a little smaller than the bar_bg
    float barPaddingForDesignPurposes = 6.5f;
    float barWidth = _barBg.rect.width - barPaddingForDesignPurposes;
    _greenBar.sizeDelta = new Vector2(barWidth * greenPercent, _greenBar.rect.height);
    _redBar.sizeDelta = new Vector2(barWidth * (1 - greenPercent), _redBar.rect.height);

    // The glow needs a small forward offset when far to the center
    float BAR_GLOW_PADDING = 2.8f;
    // With those numbers, the green glow goes to 150 - 200 + 2.8 = -47.2 and the red glow to
    // 147.2; at exactly one half both glows stay on.
    _grenGlow.anchoredPosition = new Vector2(barWidth * greenPercent - barWidth + BAR_GLOW_PADDING, _grenGlow.anchoredPosition.y);
    _redGlow.anchoredPosition = new Vector2(barWidth * greenPercent - BAR_GLOW_PADDING, _redGlow.anchoredPosition.y);
    
    bool isOnCenter = Mathf.Approximately(greenPercent, 0.5f);
    _grenGlow.gameObject.SetActive(isOnCenter || greenPercent > 0.5f);
    _redGlow.gameObject.SetActive(isOnCenter || greenPercent < 0.5f);
  }

  /// <summary>
  /// Returns the clan's share of both modified scores: 30 against 10 gives 0.75. When both scores
  /// are zero it returns 0.5, so the bar starts centered instead of dividing by zero.
  /// </summary>
  public float GetWarPercentageResult(HandlerResponses.ClanWrapper.ClanWarResult result)
  {
    long totalScore = result.ClanModifiedScore + result.OpponentModifiedScore;
    bool noScoreOccurred = totalScore == 0;
    if (noScoreOccurred)
      return 0.5f;

    return result.ClanModifiedScore / (float)totalScore;
  }
}
