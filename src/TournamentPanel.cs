/*
 * Drives one tournament card. Setup reads the tournament definition and the player's saved
 * progress, derives a TournamentState, and sets panels, sliders, prize labels and buttons to match
 * it. ButtonPressed acts on that stored state: it pays for or takes a free entry, finds a match,
 * opens the garage, or collects rewards. The server calls run as coroutines that update
 * App.UserProfile and then run Setup again or show the rewards. Update polls the free-entry timer
 * each frame, shows the countdown, and runs Setup again once the timer has elapsed while the
 * free-entry label is hidden.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Framework;
using GameScreen;
using BRIBEVEL.Modules;
using static User.Inventory;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TournamentPanel : MonoBehaviour
{
    /// <summary>
    /// Receives the current tournament id after a successful entry or reward collection. It is
    /// null-checked before each call, so subscribing is optional.
    /// </summary>
    public System.Action<UniqueId> EventTournamentAction;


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
    private GameObject _lockPanel;
    [SerializeField]
    private Text _tournamentTitle;
    [SerializeField]
    private GameObject _tournamentRequirementTank;
    [SerializeField]
    private Text _tournamentRequirementTankText;
    [SerializeField]
    private Image _checkMarkTank;
    [SerializeField]
    private LocalizationKey _tournamentRequirementTankTierkey;
    [SerializeField]
    private GameObject _tournamentRequirementMedal;
    [SerializeField]
    private Text _tournamentRequirementMedalText;
    [SerializeField]
    private Image _checkMarkMedal;
    [SerializeField]
    private GameObject _buttonBattle;
    [SerializeField]
    private GameObject _buttonEntry;
    [SerializeField]
    private GameObject _buttonGarage;
    [SerializeField]
    private Text _freeEntry;
    [SerializeField]
    private Text _entryPrice;
    [SerializeField]
    private Text _requiredTierOnGarageButton;
    [SerializeField]
    private Text _equipGarageButton;
    [SerializeField]
    private LocalizationKey _requiredTierOnGarageButtonTipKey;
    [SerializeField]
    private LocalizationKey _requiredTierOnGarageButtonEquipKey;
    [SerializeField]
    private ScreenManager _screenManager;
    [SerializeField]
    private UIScreen _garageScreen;
    [SerializeField]
    private DynamicTournamentProgress _wins;
    [SerializeField]
    private DynamicTournamentProgress _loses;
    [SerializeField]
    private GameObject _currentPrize;
    [SerializeField]
    private Text _currentPrizeWins;
    [SerializeField]
    private Text _currentPrizeCards;
    [SerializeField]
    private Text _currentPrizeSoft;
    [SerializeField]
    private GameObject _nextPrize;
    [SerializeField]
    private Text _nextPrizeWins;
    [SerializeField]
    private Text _nextPrizeCards;
    [SerializeField]
    private Text _nextPrizeSoft;

    [SerializeField]
    private GameObject _rewardPanel;
    [SerializeField]
    private GameObject _loseImage;
    [SerializeField]
    private GameObject _winImage;
    [SerializeField]
    private Image _medalImage;
    [SerializeField]
    private Text _rewardPanelSoft;
    [SerializeField]
    private Text _rewardPanelCards;

    [SerializeField]
    private OutOfEnergy _outOfEnergyPopUp;
    [SerializeField]
    private JoinMatchWindow _connectingWindow;
    [SerializeField]
    private GasBar _gasBar;
    [SerializeField]
    private StartBattleController _startBattleController;

    [SerializeField]
    private GameObject _tournamentPanel;
    [SerializeField]
    private GameObject _hasRewardsContainer;
    [SerializeField]
    private GameObject _rewardsContainer;
    [SerializeField]
    private RectTransform _rewardCardsContainer;
    [SerializeField]
    private GameObject _cardItem;
    [SerializeField]
    private Text _softPrize;
    [SerializeField]
    private GameObject _softPanel;
    [SerializeField]
    private GameObject _hardPanel;
    [SerializeField]
    private Text _hardPrize;
    [SerializeField]
    private Text _winText;
    [SerializeField]
    private Text _loseText;
    [SerializeField]
    private Text _youWonText;
    [SerializeField]
    private LocalizationKey _youWonKey;

    [SerializeField]
    private GameObject _collectRewardsButtonLabel;
    [SerializeField]
    private GameObject _acknowledgeLossButtonLabel;
    [SerializeField]
    private TankListWindow _tankListWindow;
    [SerializeField]
    private MedalRewardWindow _medalReward;
    [SerializeField]
    private GameObject _battleButtonHighlight;
    [SerializeField]
    private AlertPopupWindow _currecyPopUp;

    [SerializeField]
    private UnityEvent _purchaseFail;
    [SerializeField]
    private UnityEvent _tryedToJoinMatchWithParty;

    [SerializeField]
    private Text _nextResetLabel;
    [SerializeField]
    private LocalizationKey _nextResetInKey;

    /// <summary>
    /// Id from the last Setup. Refresh, the price checks and both coroutines reuse it.
    /// </summary>
    private UniqueId _currentTournament;
    public UniqueId GetCurrentTournament { get { return _currentTournament; } }

    private TournamentData _tournamentData;
    /// <summary>
    /// The player's progress record for this tournament, or null when the profile has none. Setup
    /// treats null as never entered, which means CanEnter with a free entry.
    /// </summary>
    private HandlerResponses.UserTournament _userTournament;

    private AssetSystem.AssetManager.BundlesLoadTask _scenesDownloadTask;

    /// <summary>
    /// Set by Setup and read by ButtonPressed, so a press acts on the state from the latest Setup.
    /// </summary>
    private TournamentState _state;
    /// <summary>
    /// Locked means the required medal or any owned tank of the tier is missing. InTournament means
    /// an active run with a tank of that tier equipped, while RequiredTankNeeded means an active
    /// run with another tier equipped. RewardCollect means the run ended and awaits
    /// acknowledgement.
    /// </summary>
    public enum TournamentState
    {
        Locked,
        CanEnter,
        InTournament,
        RequiredTankNeeded,
        RewardCollect,
    }

    public void Setup(UniqueId tournamentId)
    {
        _currentTournament = tournamentId;
        _tournamentData = App.Tournaments.Get(_currentTournament);

        // Cleared first so a record from a previously shown tournament is not kept when the
        // profile has no match.
        _userTournament = null;
        if(App.UserProfile.Tournaments != null && App.UserProfile.Tournaments.tournaments != null)
        {
            _userTournament = App.UserProfile.Tournaments.tournaments.Find(x => x.tournamentId == tournamentId);
        }

        // The required tournament's medal is checked first and tank ownership only after it, so
        // either one missing locks the tournament.
        bool locked = false;
        if (_tournamentData.RequiredTournament != null)
        {
            var medal = App.UserProfile.Medals.Find(x => x != null && x.UniqueId == _tournamentData.RequiredTournament.Medal.UniqueId);
            locked = medal == null;
        }

        if(!locked)
        {
            locked = !HasAnyTankOfTier(_tournamentData.Tier);
        }

        // Order matters: the lock wins over everything, and an active run (isInTournament) wins
        // over pendingAcknowledgeEnd. A record with neither flag set falls back to CanEnter, the
        // same as a missing record.
        if (locked)
        {
            _state = TournamentState.Locked;
        }
        else if (_userTournament == null)
        {
            _state = TournamentState.CanEnter;
        }
        else if(_userTournament.isInTournament)
        {
            // Only the equipped tank's tier is compared here; owning a tank of the tier is enough
            // to unlock but not to battle.
            if (App.UserProfile.EquippedTank.Tier == _tournamentData.Tier)
            {
                _state = TournamentState.InTournament;
            }
            else
            {
                _state = TournamentState.RequiredTankNeeded;
            }
        }
        else if(_userTournament.pendingAcknowledgeEnd)
        {
            _state = TournamentState.RewardCollect;
        }
        else
        {
            _state = TournamentState.CanEnter;
        }

        switch (_state)
        {
            case TournamentState.Locked:
                _rewardPanel.SetActive(false);
                _lockPanel.SetActive(true);
                _tournamentTitle.text = _tournamentData.Title;

                // Without a required tournament the lock can only come from the tank tier, so the
                // tank check mark stays off. With one, both rows show and each check mark reflects
                // its own requirement.
                if (_tournamentData.RequiredTournament == null)
                {
                    _tournamentRequirementTank.SetActive(true);
                    _tournamentRequirementMedal.SetActive(false);
                    _tournamentRequirementTankText.text = string.Format(_tournamentRequirementTankTierkey.GetLocalized(), _tournamentData.Tier);
                    _checkMarkTank.gameObject.SetActive(false);
                }
                else
                {
                    _tournamentRequirementTank.SetActive(true);
                    _tournamentRequirementMedal.SetActive(true);
                    _tournamentRequirementTankText.text = string.Format(_tournamentRequirementTankTierkey.GetLocalized(), _tournamentData.Tier);
                    _checkMarkTank.gameObject.SetActive(HasAnyTankOfTier(_tournamentData.Tier));
                    _tournamentRequirementMedalText.text = _tournamentData.RequiredTournament.Medal.Title;
                    _checkMarkMedal.gameObject.SetActive(App.UserProfile.Medals.Find(x => x != null && x.UniqueId == _tournamentData.RequiredTournament.Medal.UniqueId) != null);
                }

                _tournamentPanel.SetActive(false);
            break;
            case TournamentState.CanEnter:
                _tournamentPanel.SetActive(true);
                _rewardPanel.SetActive(false);
                _lockPanel.SetActive(false);

                _progressSlider.value = 0;
                _losesSlider.value = 0;

                // The wins bar is marked at MinWins and WinsNeeded, and the losses bar only at
                // MaxLoses.
                _wins.Init(_tournamentData.WinsNeeded, new List<int>() { _tournamentData.MinWins, _tournamentData.WinsNeeded});
                _loses.Init(_tournamentData.MaxLoses, new List<int>() { _tournamentData.MaxLoses });

                // The format receives the wins so far and the target, here 0 and WinsNeeded
                // because no run has started.
                _tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(null), 0, _tournamentData.WinsNeeded);
                _tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(null), 0, _tournamentData.MaxLoses);

                _buttonEntry.SetActive(true);
                _buttonBattle.SetActive(false);
                _buttonGarage.SetActive(false);
                _buttonGarage.SetActive(false);

                // A missing record counts as free entry. Otherwise the doubled price from
                // GetEntryPrice and the reset countdown are shown.
                if (_userTournament == null || _userTournament.IsFree)
                {
                    _freeEntry.gameObject.SetActive(true);
                    _entryPrice.gameObject.SetActive(false);
                    _nextResetLabel.gameObject.SetActive(false);
                }
                else
                {
                    _freeEntry.gameObject.SetActive(false);

                    _entryPrice.text = GetEntryPrice(_userTournament).ToString();
                    _entryPrice.gameObject.SetActive(true);
                    _nextResetLabel.gameObject.SetActive(true);
                }

                _currentPrize.SetActive(false);
                _nextPrize.SetActive(false);

                break;
            case TournamentState.InTournament:
                _tournamentPanel.SetActive(true);
                _rewardPanel.SetActive(false);
                _lockPanel.SetActive(false);

                _progressSlider.value = _userTournament.currentWins;
                _losesSlider.value = _userTournament.currentLoses;

                _wins.Init(_tournamentData.WinsNeeded, new List<int>() { _tournamentData.MinWins, _tournamentData.WinsNeeded });
                _loses.Init(_tournamentData.MaxLoses, new List<int>() { _tournamentData.MaxLoses });

                _tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(null), _userTournament.currentWins, _tournamentData.WinsNeeded);
                _tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(null), _userTournament.currentLoses, _tournamentData.MaxLoses);

                _buttonBattle.SetActive(true);
                _buttonEntry.SetActive(false);
                _buttonGarage.SetActive(false);


                // Below MinWins, only the next prize (the minimum reward) shows. At or above
                // MinWins, the earned minimum reward becomes current and the full reward for
                // WinsNeeded becomes next. E.g. MinWins 3, WinsNeeded 7 and 4 wins give a current
                // prize at 3 wins and a next prize at 7.
                if (_userTournament.currentWins >= _tournamentData.MinWins)
                {
                    _currentPrize.SetActive(true);
                    _currentPrizeWins.text = _tournamentData.MinWins.ToString();
                    _currentPrizeSoft.text = _tournamentData.MinRewardSoft.ToString();
                    _currentPrizeCards.text = _tournamentData.MinRewardCards.ToString();

                    _nextPrize.SetActive(true);
                    _nextPrizeWins.text = _tournamentData.WinsNeeded.ToString();
                    _nextPrizeSoft.text = _tournamentData.RewardSoft.ToString();
                    _nextPrizeCards.text = _tournamentData.RewardCards.ToString();                

                }
                else
                {
                    _nextPrize.SetActive(true);
                    _nextPrizeWins.text = _tournamentData.MinWins.ToString();
                    _nextPrizeSoft.text = _tournamentData.MinRewardSoft.ToString();
                    _nextPrizeCards.text = _tournamentData.MinRewardCards.ToString();

                    _currentPrize.SetActive(false);
                }

                break;
            case TournamentState.RequiredTankNeeded:
                _tournamentPanel.SetActive(true);
                _rewardPanel.SetActive(false);
                _lockPanel.SetActive(false);

                _progressSlider.value = _userTournament.currentWins;
                _losesSlider.value = _userTournament.currentLoses;

                _wins.Init(_tournamentData.WinsNeeded, new List<int>() { _tournamentData.MinWins, _tournamentData.WinsNeeded });
                _loses.Init(_tournamentData.MaxLoses, new List<int>() { _tournamentData.MaxLoses });

                _tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(null), _userTournament.currentWins, _tournamentData.WinsNeeded);
                _tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(null), _userTournament.currentLoses, _tournamentData.MaxLoses);

                // Same progress and prize display as InTournament; only the action differs. The
                // garage button is shown and both of its labels name the tier to equip.
                _buttonEntry.SetActive(false);
                _buttonBattle.SetActive(false);
                _buttonGarage.SetActive(true);
                
                _requiredTierOnGarageButton.text = string.Format(_requiredTierOnGarageButtonTipKey.GetLocalized(), _tournamentData.Tier);
                _equipGarageButton.text = string.Format(_requiredTierOnGarageButtonEquipKey.GetLocalized(), _tournamentData.Tier);

                if (_userTournament.currentWins >= _tournamentData.MinWins)
                {
                    _currentPrize.SetActive(true);
                    _currentPrizeWins.text = _tournamentData.MinWins.ToString();
                    _currentPrizeSoft.text = _tournamentData.MinRewardSoft.ToString();
                    _currentPrizeCards.text = _tournamentData.MinRewardCards.ToString();

                    _nextPrize.SetActive(true);
                    _nextPrizeWins.text = _tournamentData.WinsNeeded.ToString();
                    _nextPrizeSoft.text = _tournamentData.RewardSoft.ToString();
                    _nextPrizeCards.text = _tournamentData.RewardCards.ToString();

                }
                else
                {
                    _nextPrize.SetActive(true);
                    _nextPrizeWins.text = _tournamentData.MinWins.ToString();
                    _nextPrizeSoft.text = _tournamentData.MinRewardSoft.ToString();
                    _nextPrizeCards.text = _tournamentData.MinRewardCards.ToString();

                    _currentPrize.SetActive(false);
                }
                break;
            case TournamentState.RewardCollect:
                // The tournament panel is hidden and the reward panel shows the pending summary,
                // which ShowRewards later replaces with the collected items.
                _tournamentPanel.SetActive(false);
                _lockPanel.SetActive(false);
                _rewardPanel.SetActive(true);
                _hasRewardsContainer.SetActive(true);

                _progressSlider.value = _userTournament.currentWins;
                _losesSlider.value = _userTournament.currentLoses;

                _tournamentProgress.text = string.Format(_tournamentProgressKey.GetLocalized(null), _userTournament.currentWins, _tournamentData.WinsNeeded);
                _tournamentLoses.text = string.Format(_tournamentLosesKey.GetLocalized(null), _userTournament.currentLoses, _tournamentData.MaxLoses);

                _buttonEntry.SetActive(false);
                _buttonBattle.SetActive(false);
                _buttonGarage.SetActive(false);


                // The win text requires exactly WinsNeeded wins, while the lose text shows for any
                // count below it.
                _winText.gameObject.SetActive(_userTournament.currentWins == _tournamentData.WinsNeeded);
                _loseText.gameObject.SetActive(_userTournament.currentWins < _tournamentData.WinsNeeded);

                _youWonText.text = string.Format(_youWonKey.GetLocalized(), _userTournament.currentWins);
                
                // Below MinWins nothing was earned, so the amounts hide and the button label reads
                // as acknowledging the loss. Otherwise the minimum reward shows unless WinsNeeded
                // was reached. E.g. with MinWins 3 and WinsNeeded 7: 2 wins give the loss label, 5
                // give the minimum reward, and 7 give the full reward.
                if (_userTournament.currentWins < _tournamentData.MinWins)
                {
                    _rewardPanelSoft.gameObject.SetActive(false);
                    _rewardPanelCards.gameObject.SetActive(false);
                    _acknowledgeLossButtonLabel.SetActive(true);
                    _collectRewardsButtonLabel.SetActive(false);
                }                
                else
                { 
                    _rewardPanelSoft.text = _userTournament.currentWins < _tournamentData.WinsNeeded ? _tournamentData.MinRewardSoft.ToString() : _tournamentData.RewardSoft.ToString();
                    _rewardPanelCards.text = _userTournament.currentWins < _tournamentData.WinsNeeded ? _tournamentData.MinRewardCards.ToString() : _tournamentData.RewardCards.ToString();

                    _rewardPanelSoft.gameObject.SetActive(true);
                    _rewardPanelCards.gameObject.SetActive(true);

                    _collectRewardsButtonLabel.SetActive(true);
                    _acknowledgeLossButtonLabel.SetActive(false);
                }


                // The medal image, taken from the tournament thumbnail, shows only when exactly
                // WinsNeeded was reached.
                if (_userTournament.currentWins == _tournamentData.WinsNeeded)
                {
                    _loseImage.SetActive(false);
                    _winImage.SetActive(true);
                    _medalImage.sprite = _tournamentData.Thumbnail;
                }
                else
                {
                    _loseImage.SetActive(true);
                    _winImage.SetActive(false);
                }
                break;
       }

    }

    /// <summary>
    /// Dispatches on the state from the last Setup. Locked and RequiredTankNeeded both open the
    /// garage.
    /// </summary>
    public void ButtonPressed()
    {
        switch (_state)
        {          
            case TournamentState.CanEnter:
                // Only a paid entry checks hard currency, using the same GetEntryPrice that
                // EnterTournament later deducts. A shortfall fills the currency popup with the
                // missing price and raises _purchaseFail instead of entering.
                var isPaid = _userTournament != null && !_userTournament.IsFree;
                if (isPaid && App.UserProfile.HardCurrency < GetEntryPrice(_userTournament))
                {
                    _currecyPopUp.SetCurrencyHCForAmount(GetEntryPrice(_userTournament));
                    _purchaseFail.Invoke();
                }
                else
                {
                    StartCoroutine(EnterTournament());
                }
                break;
            case TournamentState.InTournament:
                // A player in a party does not start a tournament match here;
                // _tryedToJoinMatchWithParty is raised instead.
                if (App.UserProfile.CurrentParty != null) { _tryedToJoinMatchWithParty.Invoke(); }
                else{ FindMatch(); }
                break;
            case TournamentState.Locked:
            case TournamentState.RequiredTankNeeded:
                StartCoroutine(GoToGarage());
                break;
            case TournamentState.RewardCollect:
                StartCoroutine(CollectRewards());
                break;
        }
    }

    /// <summary>
    /// Looks up the network mode bound to this tournament to read its energy cost. Too little
    /// energy appends the out-of-energy popup. Otherwise the connecting window is appended and
    /// StartBattleController is asked to match on this tournament's id.
    /// </summary>
    void FindMatch()
    {
        var currentMode = App.NetworkManager.Modes.FirstOrDefault(x => x.Tournament == _tournamentData);
        if (App.UserProfile.Energy < currentMode.EnergyCost)
        {
            _screenManager.AppendWindow(_outOfEnergyPopUp);
        }
        else
        {
            _screenManager.AppendWindow(_connectingWindow);
            _startBattleController.FindTournamentMatchNow(_tournamentData.UniqueId);
        }
    }

    /// <summary>
    /// Waits for the server entry call. On a fault or a null result nothing changes: no currency is
    /// taken and the panel stays as it was.
    /// </summary>
    private IEnumerator EnterTournament()
    {
        var tournament = App.EnterTournament(App.UserProfile.PublicId, _currentTournament);
        yield return tournament;

        if(!tournament.IsFaulted && tournament.Result != null)
        {
            // The paid flag and price are read from _userTournament before UpdateTournament and
            // Setup reload the record, so the deduction and the analytics amount use the price
            // shown at press time.
            bool hasPaid = _userTournament != null && !_userTournament.IsFree;
            if (hasPaid)
            {
                App.UserProfile.HardCurrency -= GetEntryPrice(_userTournament);
            }

            Analytics.EnteredTournament(_tournamentData, !hasPaid, hasPaid ? GetEntryPrice(_userTournament) : 0);

            // Stores the server's record in the profile, then rebuilds the panel from it and
            // highlights the battle button.
            App.UserProfile.UpdateTournament(tournament.Result);
            Setup(_currentTournament);
            _battleButtonHighlight.SetActive(true);
            if (EventTournamentAction != null)
            {
                EventTournamentAction(_currentTournament);
            }
        }
    }

    /// <summary>
    /// Posts the collection, then clears pendingAcknowledgeEnd on the profile record so that a
    /// later Setup no longer picks RewardCollect.
    /// </summary>
    private IEnumerator CollectRewards()
    {
        var rewards = App.CollectTournamentRewards(App.UserProfile.PublicId, _currentTournament);
        yield return rewards;

        if(!rewards.IsFaulted)
        {
            HandlerResponses.UserTournament userTournament = App.UserProfile.Tournaments.tournaments.Find(x => x.tournamentId == _currentTournament);
            userTournament.pendingAcknowledgeEnd = false;
            App.UserProfile.UpdateTournament(userTournament);

            // A not_enough_wins error means there is nothing to grant, so only the panel is
            // rebuilt with the acknowledgement cleared.
            if (rewards.Result.error != null && rewards.Result.error.Contains("not_enough_wins"))
            {
                Refresh();
            }
            else
            {
                // The server's result is added to the profile on the client: both currencies, then
                // each card.
                App.UserProfile.SoftCurrency += rewards.Result.softCurrency;
                App.UserProfile.HardCurrency += rewards.Result.hardCurrency;

                foreach(var card in rewards.Result.cards)
                {
                    // Each card entry maps a card id to an amount. The card's data creates an
                    // inventory item, which is added with that amount.
                    App.UserProfile.Inventory.Add(App.NetworkManager.GetPowerUpCardData(card.Key).CreateItem() as IItem,card.Value.amount);
                }

                // AddMedal runs only for a full win, and the medal window opens only when it
                // returns true.
                if(_userTournament.currentWins >= _tournamentData.WinsNeeded && App.UserProfile.AddMedal(_tournamentData.Medal.UniqueId))
                {
                    _medalReward.Setup(_tournamentData.Medal);
                    _medalReward.gameObject.SetActive(true);
                }

                if (EventTournamentAction != null)
                {
                    EventTournamentAction(_currentTournament);
                }

                // Replaces the pending summary with the collected currencies and cards.
                ShowRewards(rewards.Result);
            }

            // Analytics reports the end of the tournament on both the error path and the grant
            // path, but not when the call faulted.
            Analytics.TournamentEnded(_tournamentData, userTournament, rewards.Result);
        }
    }

    /// <summary>
    /// Shows the garage screen and waits one frame before asking the tank list for tanks of the
    /// tournament tier, so the request runs after the screen switch.
    /// </summary>
    IEnumerator GoToGarage()
    {
        _screenManager.ShowScreen(_garageScreen);
        yield return null;
        _tankListWindow.ShowTournamentTank(_tournamentData.Tier);
    }

    /// <summary>
    /// Copies the network tank catalog, keeps the tanks of the given tier, and reports whether the
    /// inventory contains an item created from any of them. An empty catalog, or a tier with no
    /// tanks, returns false.
    /// </summary>
    public static bool HasAnyTankOfTier(int tier)
    {
        var tanks = new List<TankData>(App.NetworkManager.Tanks);
        tanks = tanks.FindAll(x => x.Tier == tier);
        var hasTank = false;

        foreach (var tank in tanks)
        {
            if(App.UserProfile.Inventory.Contains(tank.CreateItem()))
            {
                hasTank = true;
            }
        }
        return hasTank;
    }

    /// <summary>
    /// Switches the reward panel from the pending summary to the collected items. Each currency row
    /// shows only for an amount above zero, and cards are listed highest rarity first.
    /// </summary>
    public void ShowRewards(HandlerResponses.ChestRewards rewards)
    {
        _tournamentPanel.SetActive(false);
        _lockPanel.SetActive(false);
        _rewardPanel.SetActive(true);
        _hasRewardsContainer.SetActive(false);
        _rewardsContainer.SetActive(true);

        _softPanel.SetActive(rewards.softCurrency > 0);
        _softPrize.text = rewards.softCurrency.ToString();
        _hardPanel.SetActive(rewards.hardCurrency > 0);
        _hardPrize.text = rewards.hardCurrency.ToString();

        var newCards = rewards.cards.OrderByDescending(x => App.NetworkManager.GetPowerUpCardData(x.Key).CardRarity);
        // Removes entries from an earlier collection but skips _cardItem, the template cloned
        // below, in case it sits in this container.
        foreach (Transform child in _rewardCardsContainer)
        {
            if (child.gameObject != _cardItem)
            {
                Destroy(child.gameObject);
            }
        }
        foreach (var pair in newCards)
        {
            var item = Instantiate(_cardItem).GetComponent<PowerUpCardRewardItem>();
            item.SetUp(App.NetworkManager.GetPowerUpCardData(pair.Key), pair.Value.amount);
            // Each clone is parented to the container, positioned, given unit scale and anchored
            // at the container centre, then activated, since it may be cloned from an inactive
            // template.
            item.transform.SetParent(_rewardCardsContainer);
            item.transform.position = Vector3.zero;
            item.transform.localScale = Vector3.one;
            item.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
            item.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
            item.gameObject.SetActive(true);
        }
    }

    public void Refresh()
    {
        Setup(_currentTournament);
    }

    /// <summary>
    /// The base EntryPrice doubles for each count in timesWonBeforeFreeEntry: a base of 10 with
    /// counts 0, 1 and 3 gives 10, 20 and 80.
    /// </summary>
    int GetEntryPrice(HandlerResponses.UserTournament tournament)
    {
        if(tournament != null)
        {
            return App.Tournaments.Get(tournament.tournamentId).EntryPrice * (int)Mathf.Pow(2, tournament.timesWonBeforeFreeEntry);
        }

        return App.Tournaments.Get(tournament.tournamentId).EntryPrice;
    }

    /// <summary>
    /// Runs every frame while a record exists. Once the free-entry timer reaches zero the countdown
    /// label clears, and if the free-entry label is not showing, Setup runs again to rebuild the
    /// entry display.
    /// </summary>
    private void Update()
    {

        if (_userTournament == null) { return; }      
        if(_userTournament.TimeUntilNextFree <= System.TimeSpan.Zero)
        {
            _nextResetLabel.text = string.Empty;
            if(!_freeEntry.gameObject.activeInHierarchy)
            {
                Setup(_userTournament.tournamentId);
            }           
            return;
        }

        // The remaining time, formatted by Utils.FormatTimeSpanShorter, is passed to GetLocalized
        // as its argument.
        _nextResetLabel.text = _nextResetInKey.GetLocalized(Utils.FormatTimeSpanShorter(_userTournament.TimeUntilNextFree));                    
    }
}
