/*
 * Shows the end-of-battle summary: stats, soft, hard and gas rewards for the regular and premium
 * tiers, and a battle-progress bar. Callers flag level or rank changes with LeveledUp/RankedUp,
 * fill stats with Init and rewards with SetReward, then call StartToCountLevelSlider. When the bar
 * animation ends, the level-up, rank-up, chest and piggy bank popups are started together, each
 * polling the flags of the earlier ones. Each Finish* method clears its flag to let the chain
 * proceed, and the continue button comes last. Piggy bank events arrive through the two delegate
 * properties and only set a flag here.
 */
using System.Collections;
using System.Collections.Generic;
using GameScreen;
using HandlerResponses;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class BattleResultsWindow : MonoBehaviour, PiggyBank.IPiggyEventReceiver
{
    [SerializeField] private RankUpWindow _rankUpWindow;
    [SerializeField] private GameObject _rewardLevelUp;

    [SerializeField] private PiggyBankBattleReward _piggyBattleReward;
    [SerializeField] private Text _noPremiumBattleLoot;
    [SerializeField] private Text _noPremiumLeagueReward;
    [SerializeField] private Text _noPremiumTotalReward;
    [SerializeField] private GameObject _noPremiumAlpha;
    [SerializeField] private GameObject _buyPremiumButton;
    [SerializeField] private GameObject _buySubscriptionButton;
    [SerializeField] private GameObject _noPremiumOutline;
    [SerializeField] private Text _premiumBattleLoot;
    [SerializeField] private Text _premiumLeagueReward;
    [SerializeField] private Text _premiumTotalReward;
    [SerializeField] private GameObject _premiumAlpha;
    [SerializeField] private GameObject _renewPremiumButton;
    [SerializeField] private GameObject _premiumOutline;
    [SerializeField] private Text _vipTimeLeft;

    [SerializeField] private Text _scoreLoot;
    [SerializeField] private Text _hardCurrencyLoot;
    [SerializeField] private Text _gasLoot;

    [SerializeField] private Slider _levelSlider;
    [SerializeField] private Text _nextLevel;
    [SerializeField] private Text _killsText;
    [SerializeField] private Text _deathsText;
    [SerializeField] private Text _combosText;
    [SerializeField] private Text _revengesText;
    [SerializeField] private Text _oneShotText;
    [SerializeField] private Text _dropsText;
    [SerializeField] private Text _accuracyText;
    [SerializeField] private Text _kmText;
    [SerializeField] private LocalizationKey _max;

    [SerializeField] private OffersController _offersController;

    [SerializeField] private Button _continueButton;
    [SerializeField] private GameHud _gameHud;

    [SerializeField] private GameObject _showLastWarningOffer;

    [SerializeField] private Image _blurredImage;
    
    [SerializeField] private GameObject _chestReward;
    [SerializeField] private Image _chestThumb;
    [SerializeField] private Text _chestTitle;

    private int _nScore;
    private int _nDiamonds;
    private int _nGas;
    private int _nCoinLoot;
    private int _nCoinLeague;
    private int _nCoinTotal;
    private int _nCoinLootPremium;
    private int _nCoinLeaguePremium;
    private int _nCoinTotalPremium;
    /// <summary>
    /// Popup flags: set when something must be shown and cleared by the matching Finish* method;
    /// the coroutines below wait on them to keep the popup order.
    /// </summary>
    private bool _leveledUp;
    private bool _rankedUp;
    private bool _chestGained;
    private bool _piggyBankUpdated;
    private bool _playerHasVip;

    private void OnDestroy()
    {
        // Stops the popup waiters and the endless VIP clock when the window goes away.
        StopAllCoroutines();
    }

    /// <summary>
    /// A new delegate is created on every read, each bound to this window's handler.
    /// </summary>
    public PiggyBank.DepositEvent DepositDelegate { get { return new PiggyBank.DepositEvent(OnPiggyBattleDeposit); } }
    public PiggyBank.SyncEvent SyncDelegate { get { return new PiggyBank.SyncEvent(OnPiggyBankSync); } }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void StartToCountLevelSlider()
    {
        // The bar is scaled at 100 units per battle and animates the battle just played: with 12
        // battles it runs from 1100 to 1200 over one second with no delay.
        StartCoroutine(StartCounting((App.UserProfile.Stats.Battles - 1) * 100, App.UserProfile.Stats.Battles * 100, 0f, 1f));
    }

    public void LeveledUp()
    {
        _leveledUp = true;
        // Analytics gets the level before and after the change, the former taken from the list
        // entry preceding the current level.
        Analytics.LevelUp(App.UserProfileData.PlayerLevels.GetPrev(App.UserProfile.PlayerLevel).Level,
            App.UserProfile.PlayerLevel.Level);
    }

    public void RankedUp()
    {
        _rankedUp = true;
        Analytics.RankUp(App.UserProfileData.Ranks.GetPrev(App.UserProfile.Rank).UniqueId,
            App.UserProfile.Rank.UniqueId);
    }

    public void Init(TankController controller)
    {
        // Stays hidden until SetStoreButton has waited through all popups and one more second.
        _continueButton.gameObject.SetActive(false);

        _playerHasVip = App.UserProfile.HasVip;
        // With VIP the regular panel is dimmed and the premium panel outlined; without VIP it is
        // the other way round.
        _noPremiumAlpha.SetActive(_playerHasVip);
        _noPremiumOutline.SetActive(!_playerHasVip);

        _premiumAlpha.SetActive(!_playerHasVip);
        _premiumOutline.SetActive(_playerHasVip);

        _killsText.text = controller.nKills.ToString();
        _combosText.text = controller.nCombos.ToString();
        _oneShotText.text = controller.nOneShotKills.ToString();
        _revengesText.text = controller.nRevenge.ToString();
        _deathsText.text = controller.UserProfile.Deaths.ToString();
        _kmText.text = (controller.UserProfile.DistanceDriven / 1000f).ToString("F1");
        _dropsText.text = controller.nDropsTotal.ToString();

        // Accuracy is truncated to a whole percent, e.g. 7 hits of 9 shots gives 77%; with no
        // shots fired it shows 0% instead of dividing by zero.
        _accuracyText.text = controller.UserProfile.ShotsFired > 0
                                 ? (((int)((float)(controller.UserProfile.ShotsHit) /
                                           controller.UserProfile.ShotsFired * 100))).ToString() + '%'
                                 : 0 + "%";

        _nScore += controller.UserProfile.Score;
        _scoreLoot.text = _nScore.ToString();

        // At the top level the label shows the localized max text; otherwise a level-up has
        // already made the current level the target, so its title is shown, else the next level's.
        if (App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel) == null)
            _nextLevel.text = _max.GetLocalized();
        else
            _nextLevel.text = _leveledUp
                                  ? App.UserProfile.PlayerLevel.Title
                                  : App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel).Title;

       // The bar range spans the level being worked towards: after a level-up it runs from the
       // previous level to the current one, so LeveledUp must be called before Init for this to
       // apply.
       var prev = _leveledUp ?  App.PlayerLevels.GetPrev(App.UserProfile.PlayerLevel) : App.UserProfile.PlayerLevel;
       var next = _leveledUp ? App.UserProfile.PlayerLevel : App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel); 
        // A missing previous level starts the range at 0, and at the top level the maximum is
        // int.MaxValue so the bar barely moves.
        _levelSlider.minValue = prev ? prev.BattlesNeeded * 100 : 0;
        if (next != null)
            _levelSlider.maxValue = next.BattlesNeeded * 100;
        else
            _levelSlider.maxValue = int.MaxValue;
        _levelSlider.value = (App.UserProfile.Stats.Battles - 1) * 100;

        var mapInfo = Utils.FindTypeTag<MapInfo>();
        _blurredImage.sprite = mapInfo.BlurredImage;
    }

    public void SetReward(int softCurrencyReward, int softCurrencyRewardPremium, int hardCurrencyReward, int nSoftPacks, int nSoftPacksPremium, int nHardPacks, int nGasPacks, int nScorePacks, bool gainedChest)
    {
        // Diamonds add the hard currency reward and hard packs; each tier's coin total adds its
        // league reward and loot packs, e.g. league 50 plus loot 20 shows 70.
        _nGas = nGasPacks;
        _nDiamonds = hardCurrencyReward + nHardPacks;
        _nCoinLoot = nSoftPacks;
        _nCoinLeague = softCurrencyReward;
        _nCoinTotal = softCurrencyReward + nSoftPacks;
        
        _nCoinLootPremium = nSoftPacksPremium;
        _nCoinLeaguePremium = softCurrencyRewardPremium;
        _nCoinTotalPremium = _nCoinLootPremium + _nCoinLeaguePremium;

        _noPremiumBattleLoot.text = _nCoinLoot.ToString();
        _noPremiumLeagueReward.text = _nCoinLeague.ToString();
        _noPremiumTotalReward.text = _nCoinTotal.ToString();

        _premiumBattleLoot.text = _nCoinLootPremium.ToString();
        _premiumLeagueReward.text = _nCoinLeaguePremium.ToString();
        _premiumTotalReward.text = _nCoinTotalPremium.ToString();

        _hardCurrencyLoot.text = _nDiamonds.ToString();
        _gasLoot.text = _nGas.ToString();

        // A real chest takes priority; otherwise, from the third battle on and while the chest
        // tutorial is unfinished, the tutorial chest is queued into slot 0 and the chest popup is
        // armed.
        if (gainedChest)
        {
            SetChestReward();
        }
        else if (App.UserProfile.Stats.Battles >= 3 && !App.UserProfile.ChestsTutorialDone) {
            _chestGained = true;
            _chestThumb.sprite = App.TutorialChestData.Thumbnail;
            _chestTitle.text = App.TutorialChestData.Title;
            App.UserProfile.ChestSlots.GainedChest = new KeyValuePair<int, ChestData>(0, App.TutorialChestData);
        }
    }

    private IEnumerator StartCounting(int start, int end, float waitTime, float time)
    {
        var timer = 0f;
        // After waitTime the value lerps from start to end; Mathf.Lerp clamps its factor, so the
        // final step that overshoots still lands exactly on end.
        while (timer < time + waitTime)
        {
            timer += Time.deltaTime;
            if (timer >= waitTime)
                _levelSlider.value = (int)Mathf.Lerp(start, end, (timer - waitTime) / time);

            yield return new WaitForFixedUpdate();
        }

        // Every popup is started here at once; each waits on the earlier flags, so they appear in
        // the order level-up, rank-up, chest, piggy bank, then store buttons.
        if (_leveledUp)
            ShowLevelUpWindow();

        if (_rankedUp)
            StartCoroutine(ShowRankUpWindow());

        if (_chestGained)
            StartCoroutine(ShowChestWindow());

        if (_piggyBankUpdated)
            StartCoroutine(ShowPiggyBankWindow());

        StartCoroutine(SetStoreButton());
    }

    private void ShowLevelUpWindow()
    {
        _levelSlider.value = _levelSlider.minValue;
        var nextLevel = App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel);
        _nextLevel.text = nextLevel == null ? _max.GetLocalized() : nextLevel.Title;
        _rewardLevelUp.SetActive(true);
    }

    private void OnPiggyBattleDeposit(PiggyBank.PiggyEvent type, int amount)
    {
        // A battle deposit only counts when the manager asks for the battle reward to be announced
        // at battle end.
        if (type == PiggyBank.PiggyEvent.Battle && App.PiggyBankManager.NotifyBattleRewardAtBattleEnd())
            _piggyBankUpdated = true;
    }

    private void OnPiggyBankSync(PiggyBank.PiggyEvent type)
    {
        // OR-assigned so a later sync of another kind does not clear a Filled notice that is
        // already pending.
        _piggyBankUpdated |= type == PiggyBank.PiggyEvent.Filled;
    }

    public void FinishLevelUpWindow()
    {
        _rewardLevelUp.SetActive(false);
        _leveledUp = false;
    }

    public void FinishRankUpWindow()
    {
        _rankUpWindow.CloseWindow();
        _rankedUp = false;
    }

    public void FinishChestWindow()
    {
        _chestReward.SetActive(false);
        _chestGained = false;
    }

    public void FinishPiggyRewardWindow()
    {
        _piggyBattleReward.CloseWindow();
        _piggyBankUpdated = false;
    }

    private IEnumerator ShowRankUpWindow()
    {
        // Waits until FinishLevelUpWindow clears the level-up flag; _rankedUp itself stays set
        // until FinishRankUpWindow.
        while (_leveledUp)
        {
            yield return null;
        }

        _rankUpWindow.Init(App.UserProfile.Rank);
    }

    private IEnumerator ShowChestWindow()
    {
        while (_leveledUp || _rankedUp)
            yield return null;

        _chestReward.SetActive(true);
    }

    private IEnumerator ShowPiggyBankWindow()
    {
        while (_leveledUp || _rankedUp || _chestGained)
            yield return null;

        _piggyBattleReward.Show();
    }

    private IEnumerator SetStoreButton()
    {
        // Runs last, once every popup flag has been cleared by its Finish* method.
        while (_leveledUp || _rankedUp || _chestGained || _piggyBankUpdated)
            yield return null;

        // IAP groups get buy or renew premium buttons, and the buy button is also hidden while an
        // offer is showing; subscription groups get a subscribe button instead.
        if (TempAABB.AABBExtensions.HasFlag(App.AABBGroup, TempAABB.AABB.IAP))
        {
            _buyPremiumButton.SetActive(!_playerHasVip && !_offersController.IsShowing);
            _renewPremiumButton.SetActive(_playerHasVip);

            if (_playerHasVip)
            {
                _vipTimeLeft.text = Utils.FormatTimeSpanShorter(App.UserProfile.VipEndingDate -
                                                                       App.UserProfileData.UtcNow);
                // ClockVipTime refreshes the remaining VIP time every frame until OnDestroy stops
                // the coroutines.
                StartCoroutine(ClockVipTime());
            }
        }
        else if(TempAABB.AABBExtensions.HasFlag(App.AABBGroup, TempAABB.AABB.Subscription))
        {
            _buySubscriptionButton.SetActive(!_playerHasVip);
        }


        yield return new WaitForSeconds(1f);

        _continueButton.gameObject.SetActive(true);
    }

    private IEnumerator ClockVipTime()
    {
        while (true)
        {
            _vipTimeLeft.text = Utils.FormatTimeSpanShorter(App.UserProfile.VipEndingDate - App.UserProfileData.UtcNow);
            yield return null;
        }
    }

    public void ContinuePressed()
    {
        // A pending offer is shown first; the HUD exit happens only when no offer is showing.
        if (_offersController.IsShowing)
            _offersController.ShowOffer();
        else
            _gameHud.Exit();
    }

    private void SetChestReward()
    {
        // Without an empty slot or a next chest nothing happens and no chest popup is armed;
        // otherwise the chest is recorded against the empty slot's index and counted as received.
        if (App.UserProfile.ChestSlots.HasEmptySlot)
        {
            var chest = App.UserProfile.GetNextChest();
            if (chest != null)
            {
                var index = App.UserProfile.ChestSlots.GetEmpty();
                App.UserProfile.ChestSlots.GainedChest = new KeyValuePair<int, ChestData>(index, chest);
                _chestGained = true;
                _chestThumb.sprite = chest.Thumbnail;
                _chestTitle.text = chest.Title;
                App.UserProfile.ChestsReceived++;
            }
        }
    }
}
