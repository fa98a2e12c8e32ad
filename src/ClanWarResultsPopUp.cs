/*
 * Result popup for a finished clan war. Each time it is enabled, Setup picks the victory or defeat
 * label, finds the reward tier for the clan score and spaces one chest per granted reward. It then
 * starts a coroutine that eases the shared status bar up to the clan's score share and reveals
 * chests as the bar passes them. ClaimRewards asks App to claim and swaps this window for the
 * claim popup.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarResultsPopUp : GameScreen.Window
{
  [SerializeField]
  private GameObject _victoryLabel;

  [SerializeField]
  private GameObject _defeatLabel;

  [SerializeField]
  private ClanWarChestDetails[] _chests;

  [SerializeField]
  private RectTransform _chestsPanel;

  [SerializeField]
  private ClanWarTopBarController _statusBar;

  [SerializeField]
  private Button _claimButton;

  private long _warLevel;

  private void Setup()
  {
    // A tie counts as a victory here.
    var isVictory = (App.ClanWar.ClanModifiedScore >= App.ClanWar.OpponentModifiedScore);
    _victoryLabel.SetActive(isVictory);
    _defeatLabel.SetActive(!isVictory);

    HandlerResponses.Metagame.ClanWarChestReward rewardsByScore = null;
    // Assumes ClanWarChestRewards is sorted by ascending minScore; the last tier reached wins. If
    // clanScore is below the first tier, rewardsByScore stays null and the level defaults to 0.
    for (int i = 0; i < App.ClanWarChestRewards.Length; i++)
    {
      var rewardData = App.ClanWarChestRewards[i];
      if (App.ClanWar.clanScore < rewardData.minScore)
        break;

      rewardsByScore = App.ClanWarChestRewards[i];
    }

    // For example, tiers with minScore 0, 100 and 500 and a clanScore of 250 stop the loop at the
    // third tier, so the level comes from the second tier.
    _warLevel = rewardsByScore != null ? rewardsByScore.level : 0;

    //Chests
    for (var i = 0; i < _chests.Length; ++i)
    {
      int chestCount = App.ClanWarRewards.chests.Count;
      var chest = _chests[i];
      chest.gameObject.SetActive(i < chestCount);

      if (i < chestCount)
      {
        chest.gameObject.SetActive(true);
        chest.Setup(App.Chests.Get(App.ClanWarRewards.chests[i]), _warLevel);

        float panelWidth = _chestsPanel.rect.width;
        float offset = _chestsPanel.rect.width * 0.1f;
        // Spaces the active chests evenly across the panel: a 300-wide panel with two chests gives
        // a step of 100, placing them at x 100 and x 200.
        var panelHalfWidth = panelWidth / (chestCount + 1);

        float xPosition = (panelHalfWidth * (i + 1));
        var rt = chest.GetComponent<RectTransform>();
        rt.localPosition = new Vector2(xPosition, rt.localPosition.y);
      }
      else
      {
        chest.gameObject.SetActive(false);
      }
    }

    StartCoroutine(Animation());
  }

  private void HideRewards()
  {
    foreach (var chest in _chests)
    {
      chest.gameObject.SetActive(false);
    }
  }

  private void ShowClaimButton(bool show)
  {
    _claimButton.gameObject.SetActive(show);
  }

  /// <summary>
  /// Needs at least three entries in _chests, because it indexes them directly.
  /// </summary>
  private IEnumerator Animation()
  {
    HideRewards();
    ShowClaimButton(false);

    var result = _statusBar.GetWarPercentageResult();
    const float startingValue = 0.0f;
    _statusBar.UpdateStatusBar(startingValue);

    int nSteps = 200;
    float duration = 1.5f;

    // Eases from 0 to the result over 1.5 seconds in 200 steps of 0.0075 s each. Each wait lasts
    // at least one frame, so on screen the animation can run longer.
    var curve = AnimationCurve.EaseInOut(0, startingValue, duration, result);
    var stepDuration = duration / nSteps;
    int rewardChestCount = App.ClanWarRewards.chests.Count;

    for (int i = 0; i < nSteps; ++i)
    {
      var currentPercent = curve.Evaluate(i * stepDuration);
      _statusBar.UpdateStatusBar(currentPercent);

      // A chest appears once the bar passes its marker, and only if the rewards include that
      // chest: at 0.6 with three rewards, chests 0 and 1 show and chest 2 stays hidden.
      _chests[0].gameObject.SetActive(currentPercent > 0.33333334f && 0 < rewardChestCount);
      _chests[1].gameObject.SetActive(currentPercent > 0.5f && 1 < rewardChestCount);
      _chests[2].gameObject.SetActive(currentPercent > 0.6666667f && 2 < rewardChestCount);

      yield return new WaitForSeconds(stepDuration);
    }

    yield return new WaitForSeconds(0.2f);

    ShowClaimButton(true);
  }

  private void Start()
  {
  }

  private void OnEnable()
  {
    Setup();
  }

  private void Update()
  {
  }

  public void ClaimRewards()
  {
    StartCoroutine(ClaimRewardsInternal());
  }

  private IEnumerator ClaimRewardsInternal()
  {
    var response = App.ClaimClanWarRewards();
    yield return response;

    // On a faulted request or an empty result, the popup stays open and App.ClanWarRewards is left
    // as it was.
    if (response.IsFaulted || response.Result == null)
    {
      yield break;
    }

    var claimResult = response.Result;
    Analytics.ClaimClanWarRewards(claimResult, _warLevel);

    var screenManager = FindObjectOfType<GameScreen.ScreenManager>();
    screenManager.Back();

    var clanWarClaimRewardPopUp = screenManager.ClanWarClaimRewardPopUp;
    clanWarClaimRewardPopUp.Setup(claimResult, _warLevel);

    screenManager.AppendWindow(clanWarClaimRewardPopUp);

    // Cleared last, after the claim popup has been set up with the result and the level.
    App.ClanWarRewards = null;
  }
}
