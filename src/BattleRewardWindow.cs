/*
 * Shows the post-battle reward summary with animated counters, battle stats and a battles-based
 * level bar, and plays a level-up reward animation before any rank-up popup. LeveledUp and
 * RankedUp set flags that Init reads to pick the bar range. Init and SetReward fill the stat texts
 * and cache the totals, and Show then counts each from zero and starts the bar animation.
 * FinishCounters skips the running animations to their end state and replays the popups still
 * pending.
 */
using System.Collections;
using System.Collections.Generic;
using GameScreen;
using UnityEngine;
using UnityEngine.UI;

public class BattleRewardWindow : MonoBehaviour
{
    [SerializeField] private RankUpWindow _rankUpWindow;
    [SerializeField] private NumberCounter _score;
    [SerializeField] private NumberCounter _diamonds;
    [SerializeField] private NumberCounter _gas;
    [SerializeField] private NumberCounter _coinLoot;
    [SerializeField] private Text _currentLeague;
    [SerializeField] private NumberCounter _coinLeague;
    [SerializeField] private NumberCounter _coinTotal;
    [SerializeField] private Slider _levelSlider;
    [SerializeField] private Text _nextLevel;

    [SerializeField] private Text _kills;
    [SerializeField] private Text _combos;
    [SerializeField] private Text _revenges;
    [SerializeField] private Text _drops;
    [SerializeField] private Text _oneShots;
    [SerializeField] private Text _deaths;
    [SerializeField] private Text _accuracy;
    [SerializeField] private Text _km;

    [SerializeField] private GameObject _rewardLevelUp;
    [SerializeField] private Image[] _toFade;
    [SerializeField] private Image _gasFill;

    private int _nScore;
    private int _nDiamonds;
    private int _nGas;
    private int _nCoinLoot;
    private int _nCoinLeague;
    private int _nCoinTotal;
    private bool _leveledUp;
    private bool _rankedUp;

    public void Show()
    {
        gameObject.SetActive(true);

        // Reads the cached totals, so Init and SetReward must run first.
        _score.StartCounting(0, _nScore);
        _diamonds.StartCounting(0, _nDiamonds);
        _gas.StartCounting(0, _nGas);
        _coinLoot.StartCounting(0, _nCoinLoot);
        _coinLeague.StartCounting(0, _nCoinLeague);
        _currentLeague.text = App.UserProfile.League.Title;
        _coinTotal.StartCounting(0, _nCoinTotal);

        StartCoroutine(StartCounting((App.UserProfile.Stats.Battles - 1) * 100 , App.UserProfile.Stats.Battles * 100, 0f, 1f));
    }

    public void LeveledUp()
    {
        _leveledUp = true;
    }

    public void RankedUp()
    {
        _rankedUp = true;
    }

    public void Init(TankController controller)
    {
        _kills.text = controller.nKills.ToString();
        _combos.text = controller.nCombos.ToString();
        _oneShots.text = controller.nOneShotKills.ToString();
        _revenges.text = controller.nRevenge.ToString();
        _deaths.text = controller.UserProfile.Deaths.ToString();
        _km.text = (controller.UserProfile.DistanceDriven / 1000f).ToString("F1");
        _drops.text = controller.nDropsTotal.ToString();

        _accuracy.text = controller.UserProfile.ShotsFired > 0
            ? (((int)((float)(controller.UserProfile.ShotsHit) / controller.UserProfile.ShotsFired * 100))).ToString() + '%'
            : 0 + "%";

        // Added to rather than set, and SetReward also adds the score packs, so the shown score is
        // the battle score plus packs.
        _nScore += controller.UserProfile.Score;

        if (App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel) == null)
            _nextLevel.text = "MAX";
        else
            _nextLevel.text = _leveledUp ? App.UserProfile.PlayerLevel.Title : App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel).Title;

        // The bar range is previous-to-current level after a level-up, otherwise current-to-next
        // level, at 100 units per battle; at the top level the maximum is int.MaxValue.
        var prev = _leveledUp ? App.PlayerLevels.GetPrev(App.UserProfile.PlayerLevel) : App.UserProfile.PlayerLevel;
        var next = _leveledUp ? App.UserProfile.PlayerLevel : App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel);
        _levelSlider.minValue = prev ? prev.BattlesNeeded * 100 : 0;
        if (next != null)
            _levelSlider.maxValue = next.BattlesNeeded * 100;
        else
            _levelSlider.maxValue = int.MaxValue;
        _levelSlider.value = (App.UserProfile.Stats.Battles - 1) * 100;
    }

    public void SetReward(int softCurrencyReward, int hardCurrencyReward, int nSoftPacks, int nHardPacks, int nGasPacks, int nScorePacks)
    {
        _nDiamonds = hardCurrencyReward +  nHardPacks;
        _nGas = nGasPacks;
        _nCoinLoot = nSoftPacks;
        _nCoinLeague = softCurrencyReward;
        _nCoinTotal = softCurrencyReward + nSoftPacks;
        _nScore += nScorePacks;
    }

    private IEnumerator StartCounting(int start, int end, float waitTime, float time)
    {
        var timer = 0f;
        while(timer < time + waitTime)
        {
            timer += Time.deltaTime;
            if (timer >= waitTime)
                _levelSlider.value = (int) Mathf.Lerp(start, end, (timer - waitTime) / time);

            yield return new WaitForFixedUpdate();
        }

        // The rank-up popup is started as well but waits until the level-up reward animation
        // clears _leveledUp.
        if (_leveledUp)
        {
            ShowLevelUpWindow();
        }

        if (_rankedUp)
        {
            StartCoroutine(ShowRankUpWindow());
        }
    }

    private void ShowLevelUpWindow()
    {
        _levelSlider.value = _levelSlider.minValue;
        var nextLevel = App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel);
        _nextLevel.text = nextLevel == null ? "MAX" : nextLevel.Title;
        StartCoroutine(LevelUpReward());
    }

    private IEnumerator ShowRankUpWindow()
    {
        while (_leveledUp)
        {
            yield return null;
        }

        // Cleared as soon as the rank window opens, so a later FinishCounters does not reopen it.
        _rankedUp = false;
        _rankUpWindow.Init(App.UserProfile.Rank);
    }

    public void FinishCounters()
    {
        // Stops the bar animation, the level-up reward and the rank-up waiter before restarting
        // whatever is still pending.
        StopAllCoroutines();
        _score.FinishCounting();
        _diamonds.FinishCounting();
        _gas.FinishCounting();
        _coinLoot.FinishCounting();
        _coinLeague.FinishCounting();
        _coinTotal.FinishCounting();

        // A pending level-up replays its reward from the start; otherwise the bar jumps to the end
        // of this battle's segment, e.g. 12 battles gives 1200.
        if (_leveledUp)
        {
            ShowLevelUpWindow();
        }
        else
        {
            _levelSlider.value = App.UserProfile.Stats.Battles * 100;
        }

        if (_rankedUp)
        {
            StartCoroutine(ShowRankUpWindow());
        }
    }

    private IEnumerator LevelUpReward(float time = 2.5f)
    {
        _rewardLevelUp.gameObject.SetActive(true);

        var timer = 0f;
        while (timer < time)
        {
            // The gas fill rises from 0 to 1 during the first second, after which Lerp clamps it;
            // from 1.5 s each image fades from alpha 1 to 0 until 2.5 s, e.g. at 2.0 s alpha is
            // 0.5.
            _gasFill.fillAmount = Mathf.Lerp(0, 1, timer);
            if (timer >= 1.5f)
            {
                foreach (var image in _toFade)
                {
                    image.color = Color.Lerp(new Color(image.color.r, image.color.g, image.color.b, 1), new Color(image.color.r, image.color.g, image.color.b, 0), timer - 1.5f);
                }
            }
            timer += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        // Clearing the flag here releases the waiting rank-up popup.
        _leveledUp = false;
        _rewardLevelUp.gameObject.SetActive(false);
    }
}
