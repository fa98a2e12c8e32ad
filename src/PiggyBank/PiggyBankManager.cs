/*
 * Keeps the player's current piggy bank: it loads it from the server, adds battle and upgrade
 * deposits, expires it over time and clears it on purchase. _current is null whenever there is no
 * bank, and _expiredBanksCount counts banks that expired or were bought, capped by
 * MaxPiggyBanksPerUser. Deposits raise their events at once and also set token flags; the CheckFor
 * methods fire the matching event again if the flag is still set, then clear it. Update expires
 * the bank outside battle and, while the cap allows, replaces it with a new empty one.
 */
namespace PiggyBank
{
  using Framework;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using BRIBEVEL;
  using BRIBEVEL.Modules;
  using UnityEngine;
  using static Store;
  using Analytics = global::Analytics;

  public class PiggyBankManager : MonoBehaviour
  {
    /// <summary>
    /// Remote config read under "PiggyBank", falling back to Default, where Enabled is false.
    /// </summary>
    private class Config
    {
      public static readonly Config Default = new Config();
      public bool Enabled;
    }

    [SerializeField] private MetagameInfo _metagameInfo;
    [SerializeField] private MetagameHandlerClient _metagameHandlerClient;
    /// <summary>
    /// Raised both by expiry and by purchase; compared against MaxPiggyBanksPerUser throughout.
    /// </summary>
    private int _expiredBanksCount;
    public event SyncEvent BankExpiredEvent;
    public event SyncEvent NewBankEvent;
    public event SyncEvent BoughtBankEvent;
    public event SyncEvent FilledBankEvent;
    public event DepositEvent BattleDepositMade;
    public event DepositEvent UpgradeDepositMade;
    private PiggyBank _current;
    /// <summary>
    /// Token flags set by deposits and cleared by the CheckFor methods.
    /// </summary>
    private bool _wonANewBankToken;
    private bool _filledBankToken;
    private bool _battleDepositToken;

    private void Update()
    {
      // Expiry is checked every frame except during battle.
      if (App.State != App.AppState.Battle)
      {
        ExpireCurrentBank(App.UserProfileData.UtcNow);
      }
    }

    private static Config GetConfig()
    {
      return RemoteConfig.Get("PiggyBank", Config.Default);
    }

    public bool NotifyBattleRewardAtBattleEnd()
    {
      if (_current == null)
      {
        return false;
      }

      // True when the load is at most three battle deposits, e.g. deposit 10: load 25 gives true,
      // load 31 gives false.
      return 3 * _metagameInfo.BattleDeposit - _current.Load >= 0;
    }

    public void CheckForBattleDepositEvents()
    {
      if (_battleDepositToken && BattleDepositMade != null)
      {
        var deposit = _metagameInfo.BattleDeposit;
        BattleDepositMade(PiggyEvent.Battle, deposit);
      }

      // Cleared even when no one is subscribed, so each deposit is reported here at most once.
      _battleDepositToken = false;
    }

    public void CheckForNewBankEvent()
    {
      if (_wonANewBankToken && NewBankEvent != null)
      {
        NewBankEvent(PiggyEvent.NewBank);
      }

      _wonANewBankToken = false;
    }

    public void CheckForFilledBankEvent()
    {
      if (_filledBankToken && FilledBankEvent != null)
      {
        FilledBankEvent(PiggyEvent.Filled);
      }

      _filledBankToken = false;
    }

    public bool CanShowBankAtGarage()
    {
      // Needs a bank that has a load or a bank before it, enough battles played and the cap not
      // reached.
      return (_current != null && (_current.Load > 0 || _expiredBanksCount > 0) &&
        App.UserProfile.Stats.Battles >= _metagameInfo.MinUserBattlesTillSavingsBegin) &&
        _expiredBanksCount < _metagameInfo.MaxPiggyBanksPerUser;
    }

    public IOverridable InjectMetagame(HandlerResponses.Metagame.PiggyBank wrapper)
    {
      // Overwrites the serialized tuning with server values; later deposits and new banks use
      // them.
      _metagameInfo.BattleDeposit = wrapper.battleDeposit;
      _metagameInfo.ExpirationHours = wrapper.expirationHours;
      _metagameInfo.MaxCapacity = wrapper.maxCapacity;
      _metagameInfo.MaxPiggyBanksPerUser = wrapper.maxPiggyBanksPerUser;
      _metagameInfo.MinBuyLoad = wrapper.minBuyLoad;
      _metagameInfo.MinUserBattlesTillSavingsBegin = wrapper.minUserBattlesTillSavingsBegin;
      _metagameInfo.UpgradeDeposit = wrapper.upgradeDeposit;
      return _metagameInfo;
    }

    public bool ExpiredEveryBank()
    {
      return _expiredBanksCount >= _metagameInfo.MaxPiggyBanksPerUser;
    }

    public BankInfo? GetCurrentBankInfo()
    {
      if (_current == null)
      {
        return null;
      }

      // The can-buy flag is Load >= MinBuyLoad; the duration comes from ExpirationHours.
      return new BankInfo(_current.Load, _metagameInfo.MaxCapacity, _metagameInfo.MinBuyLoad, _current.FullLoad,
        _current.Load >= _metagameInfo.MinBuyLoad, _expiredBanksCount,
        TimeSpan.FromHours(_metagameInfo.ExpirationHours), _current.ExpiringDate, _metagameInfo.BattleDeposit,
        _metagameInfo.UpgradeDeposit);
    }

    public void BattleDeposit(DateTime now)
    {
      int deposit = _metagameInfo.BattleDeposit;
      // Nothing happens without a bank, when it is full, before enough battles or once the cap is
      // reached.
      if (!CanDeposit())
      {
        return;
      }

      _battleDepositToken = true;
      // Marks the first deposit into an empty bank; must be read before Deposit changes Load.
      _wonANewBankToken = _current.Load == 0;
      _current.Deposit(deposit, now);
      _filledBankToken = _current.FullLoad;
      var swishAndFlickEvent = BattleDepositMade;
      if (swishAndFlickEvent != null)
      {
        swishAndFlickEvent(PiggyEvent.Battle, deposit);
      }

      if (_filledBankToken)
      {
        var filledBankEvent = FilledBankEvent;
        if (filledBankEvent != null)
        {
          filledBankEvent(PiggyEvent.Filled);
        }
      }

      Analytics.PiggyBattleDeposit();
      if (_filledBankToken)
      {
        Analytics.PiggyBankFilled();
      }
    }

    public void UpgradeDeposit(DateTime now)
    {
      int deposit = _metagameInfo.UpgradeDeposit;
      if (!CanDeposit())
      {
        return;
      }

      // Unlike BattleDeposit, no battle token is set here.
      _wonANewBankToken = _current.Load == 0;
      _current.Deposit(deposit, now);
      _filledBankToken = _current.FullLoad;
      var upgradeDepositMade = UpgradeDepositMade;
      if (upgradeDepositMade != null)
      {
        upgradeDepositMade(PiggyEvent.Upgrade, deposit);
      }

      if (_filledBankToken)
      {
        var filledBankEvent = FilledBankEvent;
        if (filledBankEvent != null)
        {
          filledBankEvent(PiggyEvent.Filled);
        }
      }

      Analytics.PiggyUpgradeDeposit();
      if (_filledBankToken)
      {
        Analytics.PiggyBankFilled();
      }
    }

    public void BoughtBank()
    {
      // Reported before _current is cleared, while its load and time left are still available.
      Analytics.BoughtBank(_current.Load, _metagameInfo.MaxCapacity, _current.TimeLeftToExpire(),
        _expiredBanksCount);
      _current = null;
      // A bought bank counts toward the cap; no replacement is created here.
      _expiredBanksCount++;
      var boughtBankEvent = BoughtBankEvent;
      if (boughtBankEvent == null)
      {
        return;
      }

      boughtBankEvent(PiggyEvent.Bought);
    }

    public Framework.Task<bool> PiggyBankServerSync()
    {
      // Loads from the server only while under the cap and enabled; otherwise the bank is cleared
      // and the task succeeds at once.
      if (!ExpiredEveryBank() && GetConfig().Enabled)
      {
        return this.StartTask<bool>(PiggyBankServerSyncTask());
      }

      _current = null;
      return this.StartTask<bool>(ReturnTrueTask());
    }

    public IDictionary<string, object> GetAckRequestData()
    {
      var val = new Dictionary<string, object>();
      if (_current != null)
      {
        // An empty dictionary is returned when there is no bank.
        val["type"] = "piggyBank";
        val["bankLoad"] = _current.Load;
      }

      return val;
    }

    public TimeSpan? TimeLeftToExpire()
    {
      if (_current != null)
      {
        return _current.TimeLeftToExpire();
      }

      return null;
    }

    private bool CanDeposit()
    {
      return _current != null && !_current.FullLoad &&
        App.UserProfile.Stats.Battles >= _metagameInfo.MinUserBattlesTillSavingsBegin &&
        _expiredBanksCount < _metagameInfo.MaxPiggyBanksPerUser;
    }

    private IEnumerator ReturnTrueTask()
    {
      yield return true;
    }

    private IEnumerator PiggyBankServerSyncTask()
    {
      var t = _metagameHandlerClient.GetPiggyBank();
      yield return t;
      // On a fault or null result the state is left unchanged and the task yields false.
      if (!t.IsFaulted && t.Result != null)
      {
        _expiredBanksCount = t.Result.expiredBanksCount;
        // Server load and expiring date combine with locally held capacity and expiration hours.
        _current = new PiggyBank(t.Result.bankLoad, _metagameInfo.MaxCapacity, _metagameInfo.ExpirationHours,
          t.Result.expiringDate);
        yield return true;
        yield break;
      }

      yield return false;
    }

    private void ExpireCurrentBank(DateTime now)
    {
      // Continues only when a bank exists and its Expire call returns true for this time.
      if (_current == null || !_current.Expire(now))
      {
        return;
      }

      _expiredBanksCount++;
      _current = null;
      var bankExpiredEvent = BankExpiredEvent;
      if (bankExpiredEvent != null)
      {
        bankExpiredEvent(PiggyEvent.Expired);
      }

      if (ExpiredEveryBank())
      {
        return;
      }

      // The new bank starts with load 0 and no expiring date.
      _current = new PiggyBank(0, _metagameInfo.MaxCapacity, _metagameInfo.ExpirationHours, null);
      var newBankEvent = NewBankEvent;
      if (newBankEvent == null)
      {
        return;
      }

      newBankEvent(PiggyEvent.NewBank);
    }
  }
}
