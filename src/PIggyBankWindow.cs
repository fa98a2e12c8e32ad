/*
 * Drives the piggy bank window. It reads the current bank from App.PiggyBankManager, picks one of
 * several display states and toggles the panels and texts to match. Show, Buy and the PiggyBank
 * sync callback all lead to FindCurrentState, which maps the bank info to a state through SetState
 * and UpdateUI. Buying turns the bank load into a dynamic store item. A successful order plays the
 * opening animation, tells the manager and resyncs. While that animation runs,
 * _showingOpenAnimation holds back any sync result until FinishBankOpen clears it.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using UnityEngine.UI;
using BRIBEVEL.Modules;
using System;

/// <summary>
/// Behaviour on Unity class. Manages the ui and behavior of the piggy bank window.
/// </summary>
public class PiggyBankWindow : GameScreen.Window, PiggyBank.IPiggyEventReceiver
{
    [SerializeField]
    private GameScreen.ScreenManager _screenManager;
    [SerializeField]
    private NotificationsController _notificationsController;

    [SerializeField]
    private PiggyBank.PiggyBankGarageSync _piggySync;

    [SerializeField]
    private GameObject _panelNotSynced;

    [Header("Loading images")]
    [SerializeField]
    private GameObject _panelEmptyBankImage;
    [SerializeField]
    private GameObject _panelLoadedBankImage;
    [SerializeField]
    private Text _bankLoad;

    [Header("Bank explanations")]
    [SerializeField]
    private GameObject _panelNewBank;
    [SerializeField]
    private Text _priceNewBank;

    [SerializeField]
    private GameObject _panelCanOpenExplanation;
    [SerializeField]
    private LocalizedText _bankLoadCanOpen;
    [SerializeField]
    private Text _priceCanOpen;

    [SerializeField]
    private GameObject _panelFullBankExplanation;
    [SerializeField]
    private LocalizedText _maxBankLoadFullBank;
    [SerializeField]
    private Text _offerEndsInTime;
    [SerializeField]
    private Text _priceFullBank;

    [SerializeField]
    private GameObject _panelInfo;
    [SerializeField]
    private LocalizedText _bankLimitInfo;
    [SerializeField]
    private LocalizedText _expireAfterFilledInfo;
    [SerializeField]
    private LocalizedText _openAfterHalfFilledInfo;
    [SerializeField]
    private LocalizedText _battleDepositInfo;
    [SerializeField]
    private LocalizedText _upgradeDepositInfo;

    [SerializeField]
    private GameObject _bankOpenPrefab;
    [SerializeField]
    private Animator _rewardAnimator;
    [SerializeField]
    private Transform _bankOpenTransform;

    /// <summary>
    /// Current display state. _lastState keeps the state before it, so OpenInfo and Dismiss can
    /// leave the Info overlay.
    /// </summary>
    private State _state;
    private State _lastState;

    /// <summary>
    /// Last bank info seen by FindCurrentState. It stays null until a sync yields a bank, and while
    /// it is null Buy resyncs instead of buying.
    /// </summary>
    private PiggyBank.BankInfo? _syncedBankInfo;
    private GameObject _spawnedBank;
    /// <summary>
    /// True from AnimateBankOpen until FinishBankOpen. While it is set, sync results wait before
    /// they update the UI.
    /// </summary>
    private bool _showingOpenAnimation;

    private PackDynamicItemData _packDynamicItemData;
    private PackDynamicItemData PackDynamicItemData
    {
        get 
        {
            // Lazily finds the first pack in the PiggyBank category and caches it. It throws when
            // there is none or the pack is not a PackDynamicItemData, so every price and purchase
            // path needs that pack configured.
            if (_packDynamicItemData == null)
            {
                PackItemData packItemData = App.Packs.FirstOrDefault(p => p.Category == PackItemData.PackCategory.PiggyBank);
                if (packItemData != null)
                    _packDynamicItemData = packItemData as PackDynamicItemData;

                if (_packDynamicItemData == null)
                {
                    throw new System.NullReferenceException("There should be a pack of type Piggy Bank");
                }
            }
            return _packDynamicItemData; 
        }  
    }

    private void Update()
    {
        // Only the full bank shows a countdown, so the countdown is recomputed every frame in that
        // state alone.
        if (_state == State.FullLoad)
        {
            TimeSpan timeLeft = UpdatedOfferEndTime();
            _offerEndsInTime.text = Utils.FormatTimeSpanShorter(timeLeft);
        }
    }

    public void Buy()
    {
        // During a battle the purchase is handed to the HUD instead of opening the store here.
        if (App.State == App.AppState.Battle)
        {
            FindObjectOfType<GameHud>().ExitToPiggyBankPopUp();
        }
        else if (_syncedBankInfo.HasValue)
        {
            // The amount bought is the synced bank load, passed as the second CurrencyChange
            // value.
            int currencyAmount = _syncedBankInfo.Value.BankLoad;
            User.LocalProfile.ICurrencyChange change = new User.LocalProfile.CurrencyChange(0, currencyAmount);
            Store.IBuyable bankBuyable = PackDynamicItemData.CreateDynamicItem(change);

            Store.Currency currency = App.Store.GetBestCurrencyForBuyable(bankBuyable);
            // The order result arrives asynchronously in OnOrderFinished.
            App.Store.Buy(bankBuyable, currency)
                .WaitBought()
                .OnFinished(waitTask => OnOrderFinished(waitTask));
        }
        else
        {
            // With no known bank, the window shows the not-synced panel and asks for a sync, whose
            // callback picks the real state.
            SetState(State.NotSynced);
            _piggySync.Sync();
        }
    }

    private void OnOrderFinished(Store.Order.WaitTask waitTask)
    {
        if (waitTask.IsFaulted)
        {
            // Only an ack mismatch triggers a resync; any other failure returns and leaves the
            // window as it was.
            if (((Store.OrderException)(waitTask.Order.Exception)).Error == Store.OrderError.AckMismatch)
            {
                SetState(State.NotSynced);
                _piggySync.Sync();
            }

            return;
        }

        // The animation starts before the resync, so the sync callback sees _showingOpenAnimation
        // set and waits for FinishBankOpen.
        AnimateBankOpen();
        App.PiggyBankManager.BoughtBank();
        _piggySync.Sync();
    }

    public void OpenInfo()
    {
        // Toggles the overlay: a second press returns to the state shown before Info.
        if (_state == State.Info)
        {
            SetState(_lastState);
        }
        else 
        {
            SetState(State.Info);
        }
    }

    public void PressedBack()
    {
        if (_screenManager != null)
        {
            _screenManager.Back();
        }
        else
        {
            Dismiss();
        }
    }

    public override void Show()
    {
        base.Show();
        // The state is chosen at once from whatever the manager already holds, and the sync
        // callback refreshes it again when the sync completes.
        _piggySync.Sync(false);

        FindCurrentState();
    }

    public override void Dismiss()
    {
        base.Dismiss();

        // Leaves the Info overlay when the window closes, restoring the earlier state.
        if (_state == State.Info)
        {
            SetState(_lastState);
        }
    }

    #region Sync and Upgrade callbacks
    public PiggyBank.DepositEvent DepositDelegate
    {
        get 
        { 
            return OnUpgradeDeposit; 
        }
    }

    public PiggyBank.SyncEvent SyncDelegate
    {
        get 
        { 
            return OnPiggyBankSynced; 
        }
    }

    private void OnUpgradeDeposit(PiggyBank.PiggyEvent type, int amount)
    {
        // Only upgrade deposits outside battle bring the window up; battle deposits are ignored
        // here.
        if (App.State != App.AppState.Battle && type == PiggyBank.PiggyEvent.Upgrade)
        {
            _screenManager.AppendWindow(this);
        }
    }

    private void OnPiggyBankSynced(PiggyBank.PiggyEvent type)
    {
        if (_showingOpenAnimation)
        {
            // Delays the state change until the opening animation ends, so the panels don't switch
            // under the reward animation.
            StartCoroutine(FindCurrentStateAfterAnimationTask());
        }
        else
        {
            FindCurrentState();
        }
    }

    private IEnumerator FindCurrentStateAfterAnimationTask()
    {
        yield return new WaitWhile(() => _showingOpenAnimation);

        FindCurrentState();
    }

    private void FindCurrentState()
    {
        PiggyBank.BankInfo? bankInfo = App.PiggyBankManager.GetCurrentBankInfo();
        // A missing bank means not synced. The checks run in priority order, so a full bank shows
        // FullLoad even if it could also open. For example, load 0 gives NewBank and load 30 that
        // cannot open gives CantOpenYet. A negative load matches no branch and keeps the current
        // state.
        if (bankInfo.HasValue)
        {
            _syncedBankInfo = bankInfo;
            if (bankInfo.Value.IsFull)
            {
                SetState(State.FullLoad);
            }
            else if (bankInfo.Value.CanOpen)
            {
                SetState(State.CanOpen);
            }
            else if (bankInfo.Value.BankLoad > 0)
            {
                SetState(State.CantOpenYet);
            }
            else if (bankInfo.Value.BankLoad == 0)
            {
                SetState(State.NewBank);
            }
        }
        else
        {
            SetState(State.NotSynced);
        }
    }
    #endregion

    #region UI

    private enum State
    {
        NotSynced,
        NewBank,
        CantOpenYet,
        CanOpen,
        DepositMade,
        FullLoad,
        Info
    }

    private void SetState(State state)
    {
        // this is more maintainable than switch cases
        _panelNotSynced.SetActive(state == State.NotSynced);

        // Info is an overlay, so the bank images stay as the previous state left them.
        if (state != State.Info)
        {
            _panelEmptyBankImage.SetActive(state == State.NewBank);
            _panelLoadedBankImage.SetActive(state == State.CantOpenYet || state == State.CanOpen || state == State.DepositMade || state == State.FullLoad);
        }

        // The new-bank panel, with its price, also serves a partly filled bank that cannot open
        // yet.
        _panelNewBank.SetActive(state == State.NewBank || state == State.CantOpenYet);

        _panelCanOpenExplanation.SetActive(state == State.CanOpen);

        _panelFullBankExplanation.SetActive(state == State.FullLoad);

        _panelInfo.SetActive(state == State.Info);

        // Updated before UpdateUI, which reads _state.
        _lastState = _state;
        _state = state;

        UpdateUI();
    }

    private void UpdateUI()
    {
        // The Info, FullLoad, CantOpenYet and CanOpen branches expect _syncedBankInfo to hold a
        // value, which FindCurrentState sets before choosing them.
        switch (_state)
        {
            case State.NotSynced:
                break;

            case State.NewBank:
                IapId newBankId = PackDynamicItemData.BaseStoreInfo.IapId;
                _priceNewBank.text = App.Store.GetPrice(newBankId);
                break;

            case State.Info:
                _bankLimitInfo.SetParameters(_syncedBankInfo.Value.MaxBankLoad.ToString());
                // The expiration is shown as TotalHours, so a 48 hour window prints "48".
                _expireAfterFilledInfo.SetParameters(_syncedBankInfo.Value.ExpirationTime.TotalHours.ToString());
                _openAfterHalfFilledInfo.SetParameters(_syncedBankInfo.Value.MinLoadToOpen.ToString());
                _battleDepositInfo.SetParameters(_syncedBankInfo.Value.BattleDeposit.ToString());
                _upgradeDepositInfo.SetParameters(_syncedBankInfo.Value.UpgradeDeposit.ToString());
                break;

            case State.FullLoad:
                TimeSpan timeLeft = UpdatedOfferEndTime();
                IapId fullBankId = PackDynamicItemData.BaseStoreInfo.IapId;
                _priceFullBank.text = App.Store.GetPrice(fullBankId);
                // The load text is "load/max", so 30 of 100 shows "30/100".
                _bankLoad.text = string.Format("{0}/{1}", _syncedBankInfo.Value.BankLoad.ToString(), _syncedBankInfo.Value.MaxBankLoad);
                _offerEndsInTime.text = Utils.FormatTimeSpanShorter(timeLeft);
                _maxBankLoadFullBank.SetParameters(_syncedBankInfo.Value.BankLoad.ToString());
                break;
                
            case State.DepositMade:
                break;

            case State.CantOpenYet:
                _bankLoad.text = string.Format("{0}/{1}", _syncedBankInfo.Value.BankLoad.ToString(), _syncedBankInfo.Value.MaxBankLoad);
                break;

            case State.CanOpen:
                IapId canOpenId = PackDynamicItemData.BaseStoreInfo.IapId;
                _priceCanOpen.text = App.Store.GetPrice(canOpenId);
                _bankLoad.text = string.Format("{0}/{1}", _syncedBankInfo.Value.BankLoad.ToString(), _syncedBankInfo.Value.MaxBankLoad);
                _bankLoadCanOpen.SetParameters(_syncedBankInfo.Value.BankLoad.ToString(), _syncedBankInfo.Value.MaxBankLoad.ToString());
                break;

            default:
                break;
        }
    }

    private TimeSpan UpdatedOfferEndTime()
    {
        // Without an expiring date the full expiration period is used. With one, the time left is
        // that date minus the profile's UTC now, clamped to zero. For example, expiring at 10:00
        // with now at 09:15 gives 45 minutes.
        TimeSpan timeLeft = _syncedBankInfo.HasValue ? _syncedBankInfo.Value.ExpirationTime : TimeSpan.Zero;

        if (_syncedBankInfo.Value.ExpiringDate.HasValue)
        {
            timeLeft = _syncedBankInfo.Value.ExpiringDate.Value - App.UserProfileData.UtcNow;
            if (timeLeft < TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }
        }

        return timeLeft;
    }

    private void AnimateBankOpen()
    {
        _showingOpenAnimation = true;
        // Notifications are locked while the reward animation plays, and FinishBankOpen unlocks
        // them.
        _notificationsController.Locked = true;
        _rewardAnimator.gameObject.SetActive(true);
    }

    public void FinishBankOpen()
    {
        _showingOpenAnimation = false;
        _notificationsController.Locked = false;
        _rewardAnimator.gameObject.SetActive(false);
        // After the animation the window closes if the manager reports every bank expired;
        // otherwise the deferred FindCurrentState updates it.
        if (App.PiggyBankManager.ExpiredEveryBank())
        {
            Dismiss();
        }
    }

    public void InstantiateBank()
    {
        // Spawned under _bankOpenTransform and kept so DestroyBank can remove it.
        _spawnedBank = GameObject.Instantiate(_bankOpenPrefab, _bankOpenTransform);
    }

    public void DestroyBank()
    {
        // Unity's null check skips the destroy when nothing was spawned or the object is already
        // gone.
        if (_spawnedBank)
        {
            Destroy(_spawnedBank);
        }
    }
    #endregion
}
