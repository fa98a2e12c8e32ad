using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using BRIBEVEL.Modules.IAPModule;
using Server;
using UnityEngine;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  /// <summary>One returning player's game, started as the host starts it and synced with the server
  /// stand-in; the game can be started once per process, so the store jobs share it.</summary>
  public class StoreSession : GameFixture
  {
    /// <summary>
    /// The default player: the second rank with a score of 500.
    /// </summary>
    public StoreSession() : this("4a4c0000-0000-4000-8000-000000000002", 500)
    {
    }

    /// <summary>
    /// Seeds the server record before the game starts: 5 battles, the given rank and score, 1000 of
    /// each currency and muzzle level 1 on the active tank, which the upgrade test below takes to
    /// 2.
    /// </summary>
    protected StoreSession(string rankId, int score) : base((server, user) =>
    {
      user.TotalBattles = 5;
      user.RankId = rankId;
      user.TotalScore = score;
      user.SoftCurrency = 1000;
      user.HardCurrency = 1000;
      user.Tanks[user.ActiveTankId]["muzzle"] = 1;
    })
    {
      // The constructor fails unless the first sync completes.
      Assert.True(Sync());
    }

    public void Resync()
    {
      // Syncs counts completed syncs; the resync is only counted done once the count has moved one
      // past this value.
      int syncs = Syncs;
      // A resync starts once the last connect's overlay is gone.
      Assert.True(Sync(syncs));
      App.ResyncServer();
      Assert.True(Sync(syncs + 1));
    }
  }

  /// <summary>A test class on one StoreSession: its player and a run that must reach its condition.</summary>
  public abstract class StoreSessionTests : IClassFixture<StoreSession>, IDisposable
  {
    /// <summary>
    /// Shared with every test of the class, so amounts carried over from earlier tests are read
    /// fresh at the start of each test, never assumed.
    /// </summary>
    protected readonly StoreSession _session;
    protected readonly Server.State.UserRecord _user;

    protected StoreSessionTests(StoreSession session)
    {
      _session = session;
      _user = session.User;
    }

    /// <summary>
    /// Fails the test if the session's Run returns false for the condition.
    /// </summary>
    protected void Run(Func<bool> condition)
    {
      Assert.True(_session.Run(condition));
    }

    /// <summary>The windows a test made close at its end: the later tests' syncs and purchases reach only their own.</summary>
    public void Dispose()
    {
      GameFixture.DestroyCreated();
    }
  }

  /// <summary>The garage, store and economy jobs run from the program's start: the game's own classes driven as the
  /// player drives them, against the server stand-in.</summary>
  public class JobsStoreGameTests : StoreSessionTests
  {
    public JobsStoreGameTests(StoreSession session) : base(session)
    {
    }

    /// <summary>
    /// The second tank, bought and equipped in the garage test.
    /// </summary>
    private const string Tank2 = "7a4c0000-0000-4000-8000-000000000002";

    /// <summary>
    /// Has no members and keeps reference equality, so two buyables block each other's pending
    /// orders only when they share the same Claimable instance.
    /// </summary>
    private class Claimable : Store.IClaimable
    {
    }

    /// <summary>
    /// Its setters let a test move a buyable's sale window or limit between CanBuy calls.
    /// </summary>
    private class Buyable : Store.IBuyable, Store.IBuyableLimit, Store.IBuyableDateRange
    {
      public IEnumerable<Store.IClaimable> Claimables { get; set; }
      public Store.BuyableInfo BaseStoreInfo { get; set; }
      public UniqueId PurchaseId { get; set; }
      public int MaxPurchases { get; set; }
      public DateTime? Start { get; set; }
      public DateTime? End { get; set; }
    }

    /// <summary>A buyer that owns nothing and keeps what it is sold.</summary>
    private class Buyer : Store.IBuyer
    {
      public readonly List<Store.IBuyable> Bought = new List<Store.IBuyable>();
      public UniqueId Id { get; set; }
      public int SoftCurrency { get; set; }
      public int HardCurrency { get; set; }
      public bool HasVip { get; set; }
      public DiscountCouponData.Item DiscountCoupon { get; set; }
      public ExpirableCouponQueue PendingDiscountCoupons { get; set; }
      /// <summary>
      /// The order collection matches claimables by the default comparer, which is reference
      /// equality for Claimable.
      /// </summary>
      public Store.OrderCollection Orders { get; } = new Store.OrderCollection(EqualityComparer<Store.IClaimable>.Default);
      public Dictionary<UniqueId, int> PurchaseCounts { get; } = new Dictionary<UniqueId, int>();
      /// <summary>
      /// Returns the base price unchanged, so no coupon or VIP price applies to this buyer.
      /// </summary>
      public Store.BuyableInfo GetBuyableInfo(Store.IBuyable buyable) { return buyable.BaseStoreInfo; }
      public void Buy(Store.IBuyable buyable) { Bought.Add(buyable); }
      /// <summary>
      /// Once a buyable is in Bought, the buyer itself refuses it again.
      /// </summary>
      public bool CanBuy(Store.IBuyable buyable) { return !Bought.Contains(buyable); }
    }

    /// <summary>
    /// A null soft or hard price leaves that currency unpriced for the buyable. Each call gets a
    /// new Claimable, a new random PurchaseId and a limit of one purchase; deliverySeconds becomes
    /// the delivery time.
    /// </summary>
    private static Buyable Priced(int? soft, int? hard, IapId iap = null, bool? free = null, double deliverySeconds = 0)
    {
      return new Buyable { Claimables = new[] { new Claimable() }, BaseStoreInfo = new Store.BuyableInfo(soft, hard, iap, TimeSpan.FromSeconds(deliverySeconds), false, free), PurchaseId = new UniqueId(Guid.NewGuid().ToString()), MaxPurchases = 1 };
    }

    /// <summary>A store of its own, as the scene holds one, selling to a buyer of the test's.</summary>
    private static Store StoreFor(Buyer buyer, IapId iap)
    {
      var go = new GameObject("Store");
      var store = go.AddComponent<Store>();
      // The store lists only the given IapId, so only a buyable priced with that same IapId can be
      // sold for IAP.
      SetField(store, "_iapIds", new List<IapId> { iap });
      // Two skip-cost tiers: remaining time above one hour costs 0.01 per second, and the first
      // hour costs 0.1 per second.
      SetField(store, "_skipDeliveryCosts", new List<Store.SkipDeliveryCost>
      {
        new Store.SkipDeliveryCost(TimeSpan.Zero, 0.1f), new Store.SkipDeliveryCost(TimeSpan.FromHours(1), 0.01f)
      });
      // Initialized with this buyer, an empty string dictionary and null, so it never touches the
      // shared profile.
      store.Initialize(buyer, new Dictionary<string, string>(), null);
      return store;
    }

    [Fact]
    public void StoreSellsForTheBestCurrencyOnlyWhatIsOnSaleInLimitUnblockedAndAffordable()
    {
      var buyer = new Buyer { SoftCurrency = 100, HardCurrency = 10 };
      var iap = ScriptableObject.CreateInstance<IapId>();
      var store = StoreFor(buyer, iap);

      // IAP > hard > soft > free.
      Assert.Equal(Store.Currency.Iap, store.GetBestCurrencyForBuyable(Priced(100, 10, iap)));
      // Both prices are affordable (100 soft, 10 hard), yet with no IapId hard is chosen over
      // soft.
      Assert.Equal(Store.Currency.Hard, store.GetBestCurrencyForBuyable(Priced(100, 10)));
      Assert.Equal(Store.Currency.Soft, store.GetBestCurrencyForBuyable(Priced(100, null)));
      // No soft or hard price, only the free flag, gives FreeIap.
      Assert.Equal(Store.Currency.FreeIap, store.GetBestCurrencyForBuyable(Priced(null, null, null, true)));
      // With no price in any currency the buyable cannot be bought at all.
      Assert.Equal(Store.OrderError.CurrencyNotAvailable, store.CanBuy(Priced(null, null)));

      var pack = Priced(100, 11);
      // The best currency is hard, and 11 is more than the buyer's 10, so the default choice
      // fails; 100 soft exactly matches the buyer's 100.
      Assert.Equal(Store.OrderError.NotEnoughCurrency, store.CanBuy(pack));
      Assert.Equal(Store.OrderError.None, store.CanBuy(pack, Store.Currency.Soft));
      // Asking for a currency the buyable has no price in fails even when the buyer could pay.
      Assert.Equal(Store.OrderError.CurrencyNotAvailable, store.CanBuy(Priced(100, null), Store.Currency.Hard));
      // A start a day ahead or an end a day past both make the pack NotAvailable; each is reset to
      // null so the purchase below is in its window.
      pack.Start = DateTime.UtcNow.AddDays(1);
      Assert.Equal(Store.OrderError.NotAvailable, store.CanBuy(pack, Store.Currency.Soft));
      pack.Start = null;
      pack.End = DateTime.UtcNow.AddDays(-1);
      Assert.Equal(Store.OrderError.NotAvailable, store.CanBuy(pack, Store.Currency.Soft));
      pack.End = null;

      // Bought with no delivery time: paid, delivered and claimed in one frame; its limit is then used up.
      var order = store.Buy(pack, Store.Currency.Soft);
      // With no delivery time the order reaches Claimed without any further call.
      Run(() => order.State == Store.OrderState.Claimed);
      // 100 soft minus the 100 price leaves 0.
      Assert.Equal(0, buyer.SoftCurrency);
      Assert.Contains(pack, buyer.Bought);
      // After one purchase the pack is refused: its MaxPurchases is 1 and the buyer's own CanBuy
      // now returns false.
      Assert.Equal(Store.OrderError.NotAvailable, store.CanBuy(pack, Store.Currency.Soft));

      // A timed order blocks other buyables sharing its claimable until it is claimed.
      buyer.SoftCurrency = 100;
      // A 7200 s (2 h) delivery keeps the order in PendingDelivery for the rest of the test.
      var upgrade = Priced(100, null, null, null, 7200);
      var timed = store.Buy(upgrade);
      Run(() => timed.State == Store.OrderState.PendingDelivery);
      var same = Priced(10, null);
      // Sharing the pending order's Claimable instance is what makes the new buyable blocked.
      same.Claimables = upgrade.Claimables;
      Assert.Equal(Store.OrderError.ClaimablePending, store.CanBuy(same));
      // The 2 h delivery has not passed, so the order cannot be claimed yet.
      Assert.False(store.CanClaimOrder(timed));
      // The store's GameObject is destroyed so it does not stay in the scene for later tests.
      UnityEngine.Object.Destroy(store.gameObject);
    }

    [Fact]
    public void SkippingADeliveryCostsEachTierForItsShareRoundedUpAndTheLastThreeMinutesAreFreeForVip()
    {
      var store = StoreFor(new Buyer(), ScriptableObject.CreateInstance<IapId>());
      // 1 h above the 1 h tier at 0.01/s plus 1 h at 0.1/s = 36 + 360.
      Assert.Equal(396, store.GetSkipDeliveryCost(TimeSpan.FromHours(2)));
      // 1 s at 0.1 per second is 0.1, rounded up to 1.
      Assert.Equal(1, store.GetSkipDeliveryCost(TimeSpan.FromSeconds(1)));
      // 180 s at 0.1 per second is exactly 18.
      Assert.Equal(18, store.GetSkipDeliveryCost(TimeSpan.FromSeconds(180)));
      // The shared profile's VIP end date is saved and restored in finally, so later tests see the
      // player's own VIP state.
      var vipEnd = App.UserProfile.VipEndingDate;
      App.UserProfile.VipEndingDate = DateTime.UtcNow.AddDays(1);
      try
      {
        // For a VIP buyer the last 180 s are free, so 180 s left costs nothing.
        Assert.Equal(0, store.GetSkipDeliveryCost(TimeSpan.FromSeconds(180)));
        // 181 s left costs ceil(181 × 0.1) = 19: when more than 180 s remain, none of it is free.
        Assert.Equal(19, store.GetSkipDeliveryCost(TimeSpan.FromSeconds(181)));
      }
      finally
      {
        App.UserProfile.VipEndingDate = vipEnd;
      }
      UnityEngine.Object.Destroy(store.gameObject);
    }


    [Fact]
    public void GarageBuysATankForHardCurrencyAndEquipsIt()
    {
      var user = _user;
      int hard = user.HardCurrency;
      var garage = Create<GarageTankSelectController>();
      var tank = App.UserProfile.Inventory.FirstOrCreate(App.NetworkManager.Tanks.First(t => t.UniqueId == new UniqueId(Tank2)));
      garage.SelectTank(tank);
      garage.BuyTank();
      // Equipping waits until the server record owns the tank.
      Run(() => user.Tanks.ContainsKey(Tank2));
      garage.EquipTank();
      Run(() => user.ActiveTankId == Tank2);
      // The tank costs 250 hard currency.
      Assert.Equal(hard - 250, user.HardCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(Tank2, App.UserProfile.EquippedTank.Data.UniqueId.ToString());
    }

    [Fact]
    public void ATimedDecalIsBoughtEquippedAndDroppedWhenItExpires()
    {
      var user = _user;
      const string decalId = "dec00000-0000-4000-8000-000000000002";
      int hard = user.HardCurrency;
      var garage = Create<GarageTankSelectController>();
      var decal = App.UserProfile.Inventory.FirstOrCreate(App.NetworkManager.TankDecals.First(d => d.UniqueId == new UniqueId(decalId)));
      garage.SelectDecal(decal);
      garage.BuyCustoms();
      Run(() => user.Decals.Any(d => d.Id == decalId));
      var bought = App.UserProfile.Inventory.OfType<TankDecalData.Item>().First(d => d.Data.UniqueId == new UniqueId(decalId));
      // 96 h, priced 30 hard currency per tier of the best tank owned.
      Assert.Equal(96, (bought.ExpireTime - bought.BoughtTime).TotalHours, 3);
      // A player whose best owned tank is tier 3, for example, pays 90 hard.
      Assert.Equal(hard - 30 * App.UserProfile.MaxTankTier, user.HardCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      garage.SelectDecal(bought);
      garage.EquipDecal();
      Run(() => user.ActiveDecalId == decalId);

      // Moving the expiry a second into the past lets the game drop the decal from the inventory
      // and unequip it.
      bought.ExpireTime = DateTime.UtcNow.AddSeconds(-1);
      Run(() => !App.UserProfile.Inventory.Contains(bought));
      Assert.Null(App.UserProfile.EquippedDecal);
    }

    [Fact]
    public void AnUpgradeIsBoughtThenSkippedForHardCurrencyAndClaimed()
    {
      var user = _user;
      int soft = user.SoftCurrency;
      int hard = user.HardCurrency;
      int piggy = user.PiggyLoad;
      var garage = Create<GarageTankSelectController>();
      // Selects the muzzle upgrade of the first tank, which the session seeded at level 1.
      garage.SelectUpgrade(App.UserProfile.Inventory.OfType<TankData.Item>().First(t => t.Data.UniqueId == new UniqueId("7a4c0000-0000-4000-8000-000000000001")).GetBuyablePartUpgrade(TankData.PartName.Muzzle), TankData.PartName.Muzzle);
      garage.BuyUpgrade();
      // Waits until the profile holds an upgrade order whose UniqueId is no longer Empty.
      Run(() => App.UserProfile.Orders.Any(o => o.UniqueId != UniqueId.Empty && o.Buyable is TankData.Item.BuyablePartUpgrade));
      var order = App.UserProfile.Orders.First(o => o.Buyable is TankData.Item.BuyablePartUpgrade);
      Assert.Equal(Store.OrderState.PendingDelivery, order.State);
      // The upgrade costs 300 soft, and buying it adds 5 to the piggy bank.
      Assert.Equal(soft - 300, user.SoftCurrency);
      Assert.Equal(piggy + 5, user.PiggyLoad);

      // 120 s delivery: skipping it at once costs (120 - 60) s × 0.05 = 3.
      Assert.Equal(3, App.Store.GetOrderClaimCost(order));
      // The buy region's skip button claims through the store (its list refresh needs the scene's upgrade rows).
      Assert.True(App.Store.ClaimOrder(order));
      // Claiming takes the muzzle from the seeded level 1 to 2 on the server record.
      Run(() => user.Tanks["7a4c0000-0000-4000-8000-000000000001"]["muzzle"] == 2);
      // The claim is paid from hard currency: the 3 computed just above.
      Assert.Equal(hard - 3, user.HardCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(2, App.UserProfile.Inventory.OfType<TankData.Item>().First(t => t.Data.UniqueId == new UniqueId("7a4c0000-0000-4000-8000-000000000001")).PartsUpgrades[TankData.PartName.Muzzle]);
    }

    [Fact]
    public void AStorePackBoughtForHardCurrencyDeliversItsCurrencyAndChest()
    {
      var user = _user;
      int soft = user.SoftCurrency;
      int hard = user.HardCurrency;
      int cards = user.CardCollection.Values.Sum();
      int decals = user.Decals.Count;
      var item = Create<StoreListItem>();
      item.Setup(App.Packs.Get(new UniqueId("ba6c0000-0000-4000-8000-000000000001")).CreatePackItem());
      item.Buy();
      // Pack 1: 100 hard currency for 50 hard, 1000 soft, a decal and a common chest (50-100 soft, 0-2 hard, 3 cards).
      Run(() => user.Decals.Count == decals + 1 && App.UserProfile.SoftCurrency >= soft + 1050);
      Assert.InRange(user.SoftCurrency, soft + 1050, soft + 1100);
      Assert.Equal(user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.InRange(user.HardCurrency, hard - 50, hard - 48);
      Assert.Equal(cards + 3, user.CardCollection.Values.Sum());
    }


    [Fact]
    public void AChestIsStartedThenOpenedEarlyForHardCurrencyAndItsRewardsReachTheProfile()
    {
      var user = _user;
      // The chest is put straight into the server state and its slot index returned; a negative
      // value fails the test.
      int slot = Server.Handlers.ChestHandler.GiveChest(_session.Server.State, user);
      Assert.True(slot >= 0);
      // The garage's slots are fetched after each sync, as ChestsController does.
      var slots = App.GetChestSlots();
      Run(() => slots.IsFinished);
      // Loads the fetched slots into the profile so the pop-up finds the new chest.
      App.UserProfile.ChestSlots.InitializeChestSlots(slots.Result.chestSlots);
      var popup = Create<ChestOpeningPopUp>();
      popup.Init(slot, true);
      popup.StartOpeningChest();
      // The client slot gets an open time, and the server slot a TimeOpened.
      Run(() => App.UserProfile.ChestSlots[slot].OpenTime.HasValue);
      Assert.NotNull(user.ChestSlots[slot].TimeOpened);

      // Half a second in, the 900 s opening costs ceil((899.5 - 60) s × 0.05) = 42 on both clocks (at
      // exactly 900 s left a clock a hair behind would price 43).
      Engine.RunRealtime(0.5f);
      int hard = user.HardCurrency;
      int soft = user.SoftCurrency;
      popup.Init(slot);
      popup.BuyChest();
      Run(() => App.UserProfile.ChestSlots[slot] == null);
      Assert.Null(user.ChestSlots[slot]);
      // A common chest: 50-100 soft and 0-2 hard, for 42 hard.
      Assert.InRange(user.SoftCurrency, soft + 50, soft + 100);
      // The 42 paid, less the chest's 0-2 hard, leaves a drop of 40 to 42.
      Assert.InRange(user.HardCurrency, hard - 42, hard - 40);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(user.SoftCurrency, App.UserProfile.SoftCurrency);
    }

    [Fact]
    public void ARewardedVideoPaysItsPlacementAndIsReportedUntilTheCycleIsUsedUp()
    {
      var user = _user;
      var placement = App.UserProfileData.AdsPlacements.First(p => p.UniqueId == new UniqueId("ad000000-0000-4000-8000-000000000001"));
      int hard = user.HardCurrency;
      var home = Create<RightSideHomeWindow>();
      SetField(home, "_hardCurrencyAdPlacement", placement);
      home.WatchAds();
      // This placement pays 2 hard currency per view, and the server counts one view in the cycle.
      Run(() => user.HardCurrency == hard + 2);
      Assert.Equal(hard + 2, App.UserProfile.HardCurrency);
      Assert.Equal(1, user.AdsStates[placement.UniqueId.ToString()].CycleCount);

      // The cycle's views are used up until its duration has passed.
      var state = App.UserProfile.GetAdsPlacementState(placement);
      // Setting the cycle's count to its limit makes CanShowVideo refuse.
      state.CycleCount = placement.CycleLimit;
      Assert.False(Ads.AdsManager.CanShowVideo(placement));
      // A cycle start one minute beyond the cycle's duration ago lets CanShowVideo accept again,
      // and the check sets the count back to 0.
      state.CycleStartDate = DateTime.UtcNow - placement.CycleDuration - TimeSpan.FromMinutes(1);
      Assert.True(Ads.AdsManager.CanShowVideo(placement));
      Assert.Equal(0, state.CycleCount);
    }

    [Fact]
    public void APowerUpCardPutInTheDeckIsSentToTheServer()
    {
      var user = _user;
      // Picks whichever of the two cards is not already in deck slot 0, so the server's deck
      // visibly changes.
      string card = new[] { "ca4d0000-0000-4000-8000-000000000002", "ca4d0000-0000-4000-8000-000000000003" }.First(c => c != user.BattleDeck[0]);
      // The server record is given 3 of that card.
      user.CardCollection[card] = 3;
      App.UserProfile.SetPowerUpCardSlot(App.NetworkManager.GetPowerUpCardData(new UniqueId(card)), 0);
      Run(() => user.BattleDeck[0] == card);
    }

    [Fact]
    public void RestoringPurchasesTellsTheServerRefreshesTheStoreWithANewNonceAndResyncs()
    {
      // The nonce stored before the restore; afterwards it must be one higher.
      int nonce = PlayerPrefs.GetInt("RestoreNonce", 0);
      int syncs = 0;
      Action synced = () => syncs++;
      // The handler counts completed syncs and is removed once one has happened, so it does not
      // outlive the test.
      App.ServerSyncDone += synced;
      Create<OptionsWindow>().RestorePurchases();
      Run(() => syncs > 0);
      App.ServerSyncDone -= synced;
      Assert.Equal(1, _session.Server.Purchases.Restores(_user.Id));
      Assert.Equal(nonce + 1, PlayerPrefs.GetInt("RestoreNonce", 0));
    }

    [Fact]
    public void VipLoginPointsAreAskedOnSyncAndTheirGainApplied()
    {
      var user = _user;
      Create<VipLoginPointsManager>();
      Engine.RunFrames(1);
      // Read before the resync, so any login points the sync grants show as a rise.
      int points = user.VipPoints;
      App.ResyncServer();
      Run(() => user.LastVipLoginDate.HasValue && App.UserProfile != null && App.UserProfile.VipPoints == user.VipPoints);
      // The first login of the day gives the non-VIP bonus once.
      Assert.True(user.VipPoints > points);
      Assert.Equal(user.VipPoints, App.UserProfile.VipPoints);
      // The profile keeps server dates on the app's clock, so the server's date is compared shifted back by the offset.
      Assert.Equal(user.LastVipLoginDate.Value - (App.ServerTime - App.UserProfileData.UtcNow), App.UserProfile.LastVipLoginDate, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public void ThePiggyBankTakesBattleDepositsUntilFullThenCountsDownItsExpiry()
    {
      var bank = App.PiggyBankManager;
      // The bank is first synced so its load matches the server's PiggyLoad.
      var sync = bank.PiggyBankServerSync();
      Run(() => sync.IsFinished);
      var info = bank.GetCurrentBankInfo().Value;
      Assert.Equal(_user.PiggyLoad, info.BankLoad);
      var now = App.UserProfileData.UtcNow;
      // A battle deposit adds 10 to the load, and a bank that is not full has no expiry countdown.
      bank.BattleDeposit(now);
      Assert.Equal(info.BankLoad + 10, bank.GetCurrentBankInfo().Value.BankLoad);
      Assert.Null(bank.TimeLeftToExpire());

      // Filling it clamps the load to its capacity and starts the 72 h countdown; later deposits are refused.
      while (!bank.GetCurrentBankInfo().Value.IsFull) bank.BattleDeposit(now);
      info = bank.GetCurrentBankInfo().Value;
      Assert.Equal(500, info.BankLoad);
      Assert.Equal(now.AddHours(72), info.ExpiringDate);
      Assert.InRange(bank.TimeLeftToExpire().Value, TimeSpan.FromHours(71.9), TimeSpan.FromHours(72));
      // A deposit into the full bank leaves the load at 500.
      bank.UpgradeDeposit(now);
      Assert.Equal(500, bank.GetCurrentBankInfo().Value.BankLoad);
    }

    [Fact]
    public void TheDaysPowerUpShopIsShownAndACardBoughtThereReachesTheServer()
    {
      var manager = App.PowerupShopManager;
      Run(() => manager.PowerupShop != null);
      var shown = manager.PowerupShop.shop.powerups;
      // The shown power-ups, sorted by id, must be exactly the server's shop entries.
      Assert.Equal(_user.PowerupShop.Keys.OrderBy(id => id), shown.Select(p => p.id.ToString()).OrderBy(id => id));

      // The first power-up the manager allows the player to buy.
      var item = shown.First(manager.CanBuy);
      string card = item.id.ToString();
      int soft = App.UserProfile.SoftCurrency, price = manager.GetPrice(item), owned;
      _user.CardCollection.TryGetValue(card, out owned);
      manager.Buy(item);
      // The client takes the price at once, before the server has replied.
      Assert.Equal(soft - price, App.UserProfile.SoftCurrency);
      // The server records one purchase of this card and adds one to the player's copies.
      Run(() => _user.PowerupShop[card] == 1);
      Assert.Equal(App.UserProfile.SoftCurrency, _user.SoftCurrency);
      Assert.Equal(owned + 1, _user.CardCollection[card]);
    }
  }

  /// <summary>A player still at the lowest rank, for whom energy refills are free.</summary>
  public class FirstRankSession : StoreSession
  {
    /// <summary>
    /// The lowest rank with a score of 0.
    /// </summary>
    public FirstRankSession() : base("4a4c0000-0000-4000-8000-000000000001", 0)
    {
    }
  }

  public class JobsEnergyGameTests : IClassFixture<FirstRankSession>
  {
    private readonly FirstRankSession _session;

    public JobsEnergyGameTests(FirstRankSession session)
    {
      _session = session;
    }

    [Fact]
    public void AtTheLowestRankAnEmptyTankIsRefilledAtOnceAndOnTheServer()
    {
      var user = _session.User;
      user.Energy = 0;
      App.UserProfile.Energy = 0;
      var levels = Create<LevelSelectController>();
      levels.BuyEnergyPack(App.UserProfileData.FullEnergyPack);
      // The refill is checked right after the call, with no wait: the client fills the tank at
      // once and the server follows.
      Assert.True(App.UserProfile.IsEnergyFull);
      Assert.True(_session.Run(() => user.Energy == user.MaxEnergy));
      Assert.Equal(user.MaxEnergy, App.UserProfile.Energy);
    }
  }

  public class JobsSubscriptionGameTests : IClassFixture<StoreSession>
  {
    private readonly StoreSession _session;

    public JobsSubscriptionGameTests(StoreSession session)
    {
      _session = session;
    }

    [Fact]
    public void ASubscriptionStaysUnpaidUntilTheStoreApprovesItThenVipRunsToItsExpiry()
    {
      const string sku = "com.example.tanks.vip";
      // The store console lists the product (an earlier test may have started billing with others).
      if (AndroidBillingBinding.GetProduct(sku) == null) AndroidBillingBinding.Initialize(IapData.Data.AndroidPublicKey, null, new[] { sku });
      Create<SubscriptionManager>();
      var popup = Create<SubscriptionOfferPopUp>(p => SetField(p, "_screenManager", ScreenManager()));
      SetField(popup, "_subscriptionOffer", Resources.Load<BuyablePackData>("Data/Packs/VipSubscription"));
      var vipEnd = App.UserProfile.VipEndingDate;
      popup.Buy();
      // Without an approval the order is dropped and VIP and its end date stay unchanged.
      Assert.True(_session.Run(() => !App.UserProfile.Orders.Any()));
      Assert.False(App.UserProfile.HasVip);
      Assert.Equal(vipEnd, App.UserProfile.VipEndingDate);

      // The next purchase is approved, so the second Buy grants about 30 days of VIP.
      AndroidBillingBinding.TestApproveNextPurchase();
      popup.Buy();
      Assert.True(_session.Run(() => App.UserProfile.HasVip));
      Assert.InRange(App.UserProfile.VipEndingDate, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30));

      // The store's notice has the server keep the end date: a resync leaves VIP on.
      var user = _session.User;
      // The server's end date must match the client's within a second before the resync, which
      // then must leave VIP on.
      Assert.True(_session.Run(() => user.VipEndingDate.HasValue));
      Assert.Equal(App.UserProfile.VipEndingDate, user.VipEndingDate.Value, TimeSpan.FromSeconds(1));
      _session.Resync();
      Assert.True(App.UserProfile.HasVip);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
    }
  }
}
