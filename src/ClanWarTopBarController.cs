/*
 * Top bar for the current clan war, driven by App.ClanWar. Setup fills in names, scores, medals,
 * badges and the chest sprites of the reached reward tier, then passes the clan's score share to
 * UpdateStatusBar. UpdateStatusBar sizes the green and red bars, moves the glows, chests and
 * markers to fixed fractions of the bar, and arms a flash when the share rises past one of those
 * fractions. Update counts down to the stored end date and plays that flash on the green bar's
 * color. Setup re-runs on ClanWarUpdated and ServerSyncDone, and ClanWarResultsPopUp calls
 * UpdateStatusBar directly to animate the bar.
 */
using Framework;
using System;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarTopBarController : MonoBehaviour
{
  [SerializeField]
  private Text _clanName;

  [SerializeField]
  private Text _opponentName;

  [SerializeField]
  private Text _clanScoreLabel;

  [SerializeField]
  private Text _opponentScoreLabel;

  [SerializeField]
  private Text _warEndingLabel;

  [SerializeField]
  private Text _remainingTimeLabel;

  [SerializeField]
  private Text _victoryLabel;

  [SerializeField]
  private Text _defeatLabel;

  [SerializeField]
  private Text _clanMedalsLabel;

  [SerializeField]
  private Text _opponentMedalsLabel;

  [SerializeField]
  private BadgeItemUI _clanBadge;

  [SerializeField]
  private BadgeItemUI _opponentBadge;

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
  private Image _smallChestLeftImg;

  [SerializeField]
  private Image _smallChestRightImg;

  [SerializeField]
  private Image _bigChestImg;

  [SerializeField]
  private Image _smallChestLeftTeam;

  [SerializeField]
  private Image _smallChestRightTeam;

  [SerializeField]
  private Image _bigChestTeam;

  [SerializeField]
  private RectTransform _smallChestLeft;

  [SerializeField]
  private RectTransform _smallChestRight;

  [SerializeField]
  private RectTransform _bigChest;

  [SerializeField]
  private Sprite _allyBoxFill;

  [SerializeField]
  private Sprite _opponentBoxFill;

  [SerializeField]
  private RectTransform _leftRewardIndicator;

  [SerializeField]
  private RectTransform _rightRewardIndicator;

  [SerializeField]
  private RectTransform _centerRewardIndicator;

  [SerializeField]
  private GameObject _clanNameBg = null;

  [SerializeField]
  private GameObject _opponentNameBg = null;

  /// <summary>
  /// Keeps the chest icons visible even before the bar reaches them.
  /// </summary>
  [SerializeField]
  private bool _alwaysShowChests = false;

  [SerializeField]
  private bool _showScores;

  /// <summary>
  /// Forces the green glow on and the red glow off, whatever the share.
  /// </summary>
  [SerializeField]
  private bool _alwaysLeftGlow = false;

  /// <summary>
  /// End date copied from the war by Setup; UpdateWarEndLabel does nothing while it is empty.
  /// </summary>
  private DateTime? _warEndingDate;
  private Color _greenBarOriginalColor;
  private Image _greenBarImg;
  private float _flashAnimationProgress;

  /// <summary>
  /// Share passed to the previous UpdateStatusBar call; the -1 starting value means the first call
  /// never flashes.
  /// </summary>
  private float _lastPercentage = -1.0f;
  private float _flashDuration = 0.25f;
  private Color _flashColor = Color.white;
  /// <summary>
  /// Flash phase: UP brightens toward _flashColor, DOWN fades back, and NONE leaves the color
  /// alone.
  /// </summary>
  private FlashType _flashType = FlashType.NONE;

  private enum FlashType
  {
    NONE,
    UP,
    DOWN
  }

  /// <summary>
  /// Hides this object and returns 0 when there is no war or no end date. Otherwise 30 against 10
  /// gives 0.75, and the result is 0.5 when both scores are zero.
  /// </summary>
  public float GetWarPercentageResult()
  {
    var clanWar = App.ClanWar;
    if ((clanWar == null) || !clanWar.endDate.HasValue)
    {
      gameObject.SetActive(false);
      return 0f;
    }

    long totalScore = clanWar.ClanModifiedScore + clanWar.OpponentModifiedScore;
    bool noScoreOccurred = totalScore == 0;
    if (noScoreOccurred)
      return 0.5f;

    return clanWar.ClanModifiedScore / (float)totalScore;
  }

  public void Setup()
  {
    var clanWar = App.ClanWar;
    if ((clanWar == null) || !clanWar.endDate.HasValue)
    {
      gameObject.SetActive(false);
      return;
    }
    gameObject.SetActive(true);

    _clanName.text = clanWar.clanName.ToUpper();
    _opponentName.text = clanWar.opponentName.ToUpper();

    // Stored for the per-frame countdown in UpdateWarEndLabel.
    _warEndingDate = clanWar.endDate;

    var clanSyncBattleWins = clanWar.clanSyncBattleWins;
    var opponentSyncBattleWins = clanWar.opponentSyncBattleWins;

    var clanWinBonusPercentaje = 1.0f + ((App.SyncBattleConfig.winBonusPercentage * clanSyncBattleWins) / 100.0f);
    var opponentWinBonusPercentaje = 1.0f + ((App.SyncBattleConfig.winBonusPercentage * opponentSyncBattleWins) / 100.0f);

    if (_clanScoreLabel)
      _clanScoreLabel.text = clanWar.ClanModifiedScore.ToString();

    if (_opponentScoreLabel)
      _opponentScoreLabel.text = clanWar.OpponentModifiedScore.ToString();

    if (_clanMedalsLabel)
      _clanMedalsLabel.text = clanWar.clanMedals.ToString();
    if (_opponentMedalsLabel)
      _opponentMedalsLabel.text = clanWar.opponentMedals.ToString();

    // The texts are written first and then hidden when scores are turned off.
    if (!_showScores)
    {
      _clanScoreLabel.gameObject.SetActive(false);
      _opponentScoreLabel.gameObject.SetActive(false);
    }

    _clanBadge.UpdateBadge(
      App.ClanBadgeBackgrounds.Get(clanWar.clanBadgeBg),
      App.ClanBadgePatterns.Get(clanWar.clanBadgePattern));

    _opponentBadge.UpdateBadge(
       App.ClanBadgeBackgrounds.Get(clanWar.opponentBadgeBg),
       App.ClanBadgePatterns.Get(clanWar.opponentBadgePattern));

    UpdateStatusBar(GetWarPercentageResult());

    //update chests
    HandlerResponses.Metagame.ClanWarChestReward rewardsByScore = null;
    // Keeps the last tier whose minScore the clan's unmodified score reaches, relying on the tiers
    // being sorted by ascending minScore. For example, minimums of 0, 100 and 500 with a score of
    // 250 pick the second tier.
    for (int i = 0; i < App.ClanWarChestRewards.Length; i++)
    {
      var rewardData = App.ClanWarChestRewards[i];
      if (clanWar.clanScore < rewardData.minScore)
        break;

      rewardsByScore = App.ClanWarChestRewards[i];
    }

    var smallChestData = App.Chests.Get(rewardsByScore.smallChestId);
    var bigChestData = App.Chests.Get(rewardsByScore.bigChestId);

    if (_smallChestLeftImg)
      _smallChestLeftImg.sprite = smallChestData.Thumbnail;

    if (_smallChestRightImg)
      _smallChestRightImg.sprite = smallChestData.Thumbnail;

    if (_bigChestImg)
      _bigChestImg.sprite = bigChestData.Thumbnail;

    // On a tie, both name backgrounds are shown.
    if (_clanNameBg)
    {
      _clanNameBg.SetActive(clanWar.ClanModifiedScore >= clanWar.OpponentModifiedScore);
    }

    if (_opponentNameBg)
    {
      _opponentNameBg.SetActive(clanWar.OpponentModifiedScore >= clanWar.ClanModifiedScore);
    }
  }

  public void UpdateStatusBar(float greenPercent)
  {
    // Clamped so a share outside 0..1 cannot overflow the bar. With a background 206.5 wide and a
    // share of 0.75, green is 150 wide and red is 50.
    greenPercent = Mathf.Clamp01(greenPercent);

    // The bars in the editor are a little smaller than the bar_bg
    float barPaddingForDesignPurposes = 6.5f;
    float barWidth = _barBg.rect.width - barPaddingForDesignPurposes;
    _greenBar.sizeDelta = new Vector2(barWidth * greenPercent, _greenBar.rect.height);
    _redBar.sizeDelta = new Vector2(barWidth * (1 - greenPercent), _redBar.rect.height);

    // The glow needs a small forward offset when far to the center
    float BAR_GLOW_PADDING = 2.8f;

    // At 0.75 on a usable width of 200, the green glow goes to 150 - 200 + 2.8 = -47.2 and the red
    // glow to 150 - 2.8 = 147.2.
    if (_grenGlow)
      _grenGlow.anchoredPosition = new Vector2(barWidth * greenPercent - barWidth + BAR_GLOW_PADDING, _grenGlow.anchoredPosition.y);

    if (_redGlow)
      _redGlow.anchoredPosition = new Vector2(barWidth * greenPercent - BAR_GLOW_PADDING, _redGlow.anchoredPosition.y);

    if (_alwaysLeftGlow)
    {
      if (_grenGlow)
        _grenGlow.gameObject.SetActive(true);

      if (_redGlow)
        _redGlow.gameObject.SetActive(false);
    }
    else
    {
      // At exactly one half both glows are on; otherwise only the glow of the leading side is on.
      bool isOnCenter = Mathf.Approximately(greenPercent, 0.5f);

      if (_grenGlow)
        _grenGlow.gameObject.SetActive(isOnCenter || greenPercent > 0.5f);

      if (_redGlow)
        _redGlow.gameObject.SetActive(isOnCenter || greenPercent < 0.5f);
    }

    if (_bigChest)
    {
      // The big chest sits at half the bar, offset by the background's left edge rect.x, so a
      // 200-wide bar puts it 100 units in.
      _bigChest.anchoredPosition = new Vector2(barWidth / 2 + _barBg.rect.x, _bigChest.anchoredPosition.y);

      bool bigChestReached = greenPercent > 0.5f;
      _bigChest.gameObject.SetActive(bigChestReached || _alwaysShowChests);
      // The team fill shows the ally sprite once the share is past this chest, the opponent sprite
      // below it, and nothing exactly on it.
      if (_bigChestTeam)
      {
        _bigChestTeam.enabled = true;
        if (bigChestReached)
          _bigChestTeam.sprite = _allyBoxFill;
        else if (greenPercent < 0.5f)
          _bigChestTeam.sprite = _opponentBoxFill;
        else
          _bigChestTeam.enabled = false;
      }
    }

    if (_smallChestRight)
    {
      // The right small chest sits at two thirds of the bar, 133.3 units in on a width of 200, and
      // uses the same team-fill rule against 2/3.
      _smallChestRight.anchoredPosition = new Vector2((2 * barWidth) / 3 + _barBg.rect.x, _smallChestRight.anchoredPosition.y);

      bool smallRightChestReached = greenPercent > 0.6666667f;
      _smallChestRight.gameObject.SetActive(smallRightChestReached || _alwaysShowChests);
      if (_smallChestRightTeam)
      {
        _smallChestRightTeam.enabled = true;
        if (smallRightChestReached)
          _smallChestRightTeam.sprite = _allyBoxFill;
        else if (greenPercent < 0.6666667f)
          _smallChestRightTeam.sprite = _opponentBoxFill;
        else
          _smallChestRightTeam.enabled = false;
      }
    }

    if (_smallChestLeft)
    {
      // The left small chest sits at one third, 66.7 units in on a width of 200, and uses the same
      // rule against 1/3.
      _smallChestLeft.anchoredPosition = new Vector2(barWidth / 3 + _barBg.rect.x, _smallChestLeft.anchoredPosition.y);

      bool smallLeftChestReached = greenPercent > 0.33333334f;
      _smallChestLeft.gameObject.SetActive(smallLeftChestReached || _alwaysShowChests);
      if (_smallChestLeftTeam)
      {
        _smallChestLeftTeam.enabled = true;
        if (smallLeftChestReached)
          _smallChestLeftTeam.sprite = _allyBoxFill;
        else if (greenPercent < 0.33333334f)
          _smallChestLeftTeam.sprite = _opponentBoxFill;
        else
          _smallChestLeftTeam.enabled = false;
      }
    }

    // The markers use the same positions as the chests, so they line up even when the chest icons
    // are hidden.
    if (_centerRewardIndicator)
    {
      _centerRewardIndicator.anchoredPosition = new Vector2(barWidth / 2 + _barBg.rect.x, _centerRewardIndicator.anchoredPosition.y);
    }

    if (_leftRewardIndicator)
    {
      _leftRewardIndicator.anchoredPosition = new Vector2(barWidth / 3 + _barBg.rect.x, _leftRewardIndicator.anchoredPosition.y);
    }

    if (_rightRewardIndicator)
    {
      _rightRewardIndicator.anchoredPosition = new Vector2((2 * barWidth) / 3 + _barBg.rect.x, _rightRewardIndicator.anchoredPosition.y);
    }

    //flash
    {
      var percentThresholds = new float[] { 0.33333334f, 0.5f, 0.6666667f };
      // Arms a flash only on an upward crossing: going from 0.45 to 0.55 crosses one half, while a
      // fall, or a previous share of 0 or less, never flashes.
      if(_lastPercentage > 0.0f)
      {
        foreach (var p in percentThresholds)
        {
          if(greenPercent >= p && _lastPercentage < p)
          {
            _flashType = FlashType.UP;
            break;
          }
        }
      }

      // Saved after the check so the next call compares against this value.
      _lastPercentage = greenPercent;
    }
  }

  private void Start()
  {
    // Setup runs once here and again on each war update or server sync; OnDestroy removes both
    // handlers unless the App singleton is no longer valid.
    Setup();
    App.ClanWarUpdated += Setup;
    App.ServerSyncDone += Setup;
  }

  private void Awake()
  {
    // Caches the green bar's Image and its starting color before Start or Update use them, so the
    // flash can lerp away from that color and return to it.
    _greenBarImg = _greenBar.GetComponent<Image>();
    _greenBarOriginalColor = _greenBarImg.color;
  }

  private void OnDestroy()
  {
    if (!Singleton<App>.IsValid)
    {
      return;
    }
    App.ClanWarUpdated -= Setup;
    App.ServerSyncDone -= Setup;
  }

  private void UpdateWarEndLabel()
  {
    // Returns before touching the war when there is no end date or no countdown label.
    if (!_warEndingDate.HasValue || _remainingTimeLabel == null)
      return;

    var remainingTime = _warEndingDate - App.ServerTime;

    var clanWar = App.ClanWar;
    if (clanWar == null)
    {
      gameObject.SetActive(false);
      return;
    }
    // An invalid war or an elapsed end date shows the result labels, with a tie counting as
    // victory; only a positive remaining time shows the countdown.
    if (!clanWar.valid)
    {
      ShowTimeLabels(false);
      ShowResultLabels(clanWar.ClanModifiedScore >= clanWar.OpponentModifiedScore);
    }
    else if (remainingTime.HasValue && remainingTime.Value > TimeSpan.Zero)
    {
      _remainingTimeLabel.text = Utils.FormatTimeSpanShorter(remainingTime.Value);
      ShowTimeLabels(true);
      HideResultLabels();
    }
    else
    {
      ShowTimeLabels(false);
      ShowResultLabels(clanWar.ClanModifiedScore >= clanWar.OpponentModifiedScore);
    }
  }

  private void ShowTimeLabels(bool show)
  {
    if (_remainingTimeLabel)
      _remainingTimeLabel.gameObject.SetActive(show);

    if (_warEndingLabel)
      _warEndingLabel.gameObject.SetActive(show);
  }

  private void HideResultLabels()
  {
    if (_victoryLabel)
      _victoryLabel.gameObject.SetActive(false);

    if (_defeatLabel)
      _defeatLabel.gameObject.SetActive(false);
  }

  private void ShowResultLabels(bool victory)
  {
    if (_victoryLabel)
      _victoryLabel.gameObject.SetActive(victory);

    if (_defeatLabel)
      _defeatLabel.gameObject.SetActive(!victory);
  }

  private void Update()
  {
    UpdateWarEndLabel();

    // Score color flashing logic
    if (_flashType == FlashType.UP)
    {
      // Each phase lasts half of _flashDuration, so 0.125 s up and then 0.125 s down. Color.Lerp
      // clamps its factor, and progress is pinned to 1 or 0 before the phase switches.
      _flashAnimationProgress += Time.deltaTime / (_flashDuration / 2.0f);
      _greenBarImg.color = Color.Lerp(_greenBarOriginalColor, _flashColor, _flashAnimationProgress);
      if (_flashAnimationProgress >= 1.0f)
      {
        _flashAnimationProgress = 1.0f;
        _flashType = FlashType.DOWN;
      }
    }
    else if (_flashType == FlashType.DOWN)
    {
      // A crossing armed during this phase switches back to UP from the current progress, not from
      // zero.
      _flashAnimationProgress -= Time.deltaTime / (_flashDuration / 2.0f);
      _greenBarImg.color = Color.Lerp(_greenBarOriginalColor, _flashColor, _flashAnimationProgress);
      if (_flashAnimationProgress <= 0.0f)
      {
        _flashAnimationProgress = 0.0f;
        _flashType = FlashType.NONE;
      }
    }
  }
}
