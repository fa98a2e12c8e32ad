using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules.IAPModule;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  /// <summary>The remote offer, coupons, ads and piggy bank run from the program's start against the server stand-in,
  /// in one returning player's game (StoreSession).</summary>
  public class JobsStoreOffersTests : StoreSessionTests
  {
    public JobsStoreOffersTests(StoreSession session) : base(session)
    {
    }

    [Fact]
    public void ThePiggyBankIsBoughtOnlyWhenTheStorePaysAfterTheServerAcksItsLoad()
    {
      // A player who has paid before (a first purchase brings gifts of its own).
      _user.Paying = true;
      App.UserProfile.Paying = true;
      _user.PiggyLoad = 300;
      var window = GameFixture.Create<PiggyBankWindow>();
      // As the garage wires it, the window hears of each finished bank sync.
      GameFixture.Create<PiggyBank.PiggyBankEventProxy>(proxy =>
      {
        GameFixture.SetField(proxy, "_piggySync", GameFixture.Field<PiggyBank.PiggyBankGarageSync>(window, "_piggySync"));
        GameFixture.SetField(proxy, "_receivers", new List<PiggyBank.PiggyBankEventProxy.Receiver> { new PiggyBank.PiggyBankEventProxy.Receiver { ReceiverObject = window.gameObject, Sync = true } });
      });
      var sync = App.PiggyBankManager.PiggyBankServerSync();
      Run(() => sync.IsFinished);
      window.Show();
      int hard = App.UserProfile.HardCurrency;

      // The store answers unpaid: the order ends without the bank's load.
      window.Buy();
      Run(() => !App.UserProfile.Orders.Any());
      Assert.Equal(hard, App.UserProfile.HardCurrency);
      Assert.Equal(300, App.PiggyBankManager.GetCurrentBankInfo().Value.BankLoad);

      // Paid, but the server holds another load than the window's: the ack fails before the store
      // is asked, and the window syncs the bank again.
      AndroidBillingBinding.TestApproveNextPurchase();
      _session.Server.State.PiggyDeposit(_user, "battleDeposit");
      window.Buy();
      var shownLoad = GameFixture.Field<UnityEngine.UI.Text>(window, "_bankLoad");
      Run(() => shownLoad.text == "310/500");
      Assert.Equal(hard, App.UserProfile.HardCurrency);

      // The approval is still unused: the acked purchase is paid and the bank's load credited.
      window.Buy();
      Run(() => App.UserProfile.HardCurrency == hard + 310);
      Assert.False(App.UserProfile.Orders.Any());
      // The store's notice of the payment credits the acked load on the server too, and its bank starts anew.
      Assert.True(GameFixture.Realtime(() => _user.PiggyLoad == 0));
      Assert.Equal(App.UserProfile.HardCurrency, _user.HardCurrency);
      Assert.Equal(0, _user.PiggyLoad);
    }

    [Fact]
    public void AnAdWatchedWhileTheServerIsUnreachableIsReplayedOnTheNextConnect()
    {
      var placement = App.UserProfileData.AdsPlacements.First(p => p.UniqueId == new UniqueId("ad000000-0000-4000-8000-000000000001"));
      var server = _session.Server;
      int hard = _user.HardCurrency;
      int port = server.PomeloPort;
      server.Pomelo.Stop();
      Run(() => !App.IsMetagameConnected);

      var home = GameFixture.Create<RightSideHomeWindow>();
      GameFixture.SetField(home, "_hardCurrencyAdPlacement", placement);
      home.WatchAds();
      Engine.RunRealtime(1f);
      Assert.Equal(hard, _user.HardCurrency);

      server.Pomelo.Start(System.Net.IPAddress.Parse(server.Host), port);
      Run(() => _user.HardCurrency == hard + 2 && App.IsMetagameConnected);
      Assert.Equal(1, _user.AdsStates[placement.UniqueId.ToString()].CycleCount);
      Run(() => App.UserProfile.HardCurrency == hard + 2);
    }

    private const string HcReward = "c0a90000-0000-4000-8000-000000000001";
    private const string StarterPackCoupon = "c0a90000-0000-4000-8000-000000000011";

    [Fact]
    public void AVipPlayerClaimsHisRewardCouponsOneAfterAnotherAndDiscountCouponsApplyOnlyWithVip()
    {
      var state = _session.Server.State;
      var now = state.Now;
      _user.VipEndingDate = now.AddDays(10);
      _user.HcRewardCoupons.Add(HcReward, Server.Handlers.CouponHandler.Hours(state.Catalogue.HcRewardCoupons), now);
      _user.HcRewardCoupons.Add(HcReward, Server.Handlers.CouponHandler.Hours(state.Catalogue.HcRewardCoupons), now);
      _user.DiscountCoupons.Add(StarterPackCoupon, Server.Handlers.CouponHandler.Hours(state.Catalogue.DiscountCoupons), now);
      _session.Resync();
      var coupon = App.UserProfile.HcRewardCoupon;
      Assert.Equal(new UniqueId(HcReward), coupon.Data.UniqueId);
      int hard = _user.HardCurrency;

      // Collecting pays the coupon's 50 on both sides; the queued one starts at once, its 24 h from now.
      var item = GameFixture.Create<CouponRewardListItem>();
      item.Setup(coupon, true);
      item.Collect();
      Run(() => _user.HardCurrency == hard + 50 && App.UserProfile.HcRewardCoupon != coupon && App.UserProfile.HcRewardCoupon != null);
      Assert.Equal(hard + 50, App.UserProfile.HardCurrency);
      Assert.Empty(_user.HcRewardCoupons.Pending);
      Assert.InRange(App.UserProfile.HcRewardCoupon.ExpireTime, App.UserProfileData.UtcNow.AddHours(23.9), App.UserProfileData.UtcNow.AddHours(24));

      // The starter pack is sold discounted with the coupon while VIP runs, and at its price without.
      Store.IBuyable pack = App.Packs.Get(new UniqueId("ba6c0000-0000-4000-8000-000000000001")).CreatePackItem();
      Assert.True(App.Store.Couponfy(ref pack));
      Assert.Equal(60, pack.BaseStoreInfo.HardCurrencyCost);
      pack = App.Packs.Get(new UniqueId("ba6c0000-0000-4000-8000-000000000001")).CreatePackItem();
      var vipEnd = App.UserProfile.VipEndingDate;
      App.UserProfile.VipEndingDate = DateTime.UtcNow.AddDays(-1);
      try
      {
        Assert.False(App.Store.Couponfy(ref pack));
        Assert.Equal(100, pack.BaseStoreInfo.HardCurrencyCost);
      }
      finally
      {
        App.UserProfile.VipEndingDate = vipEnd;
      }
    }

    private const string Offer = "0ff30000-0000-4000-8000-000000000001";

    [Fact]
    public void TheRemoteOfferIsShownAtHomeSeenAndBoughtUntilItsUsesRunOut()
    {
      // The offers are fetched at each connect, with the assets data that holds their prefabs.
      Run(() => App.RemoteOffersManager.ContainsKey(new UniqueId(Offer)));
      Assert.Equal("Weekend offer", App.RemoteOffersManager[new UniqueId(Offer)].Title);

      // The home screen's screen manager and offer slot, as the menus scene holds them.
      var screens = GameFixture.Create<GameScreen.ScreenManager>();
      screens.gameObject.tag = "ScreenManager";
      var controller = GameFixture.Create<SpecialOfferController>();
      var buttonSlot = GameFixture.Field<Transform>(controller, "_buttonParent");
      Run(() => buttonSlot.GetComponentInChildren<SpecialOfferButton>() != null);
      var button = buttonSlot.GetComponentInChildren<SpecialOfferButton>();
      var popUp = GameFixture.Field<Transform>(controller, "_popUpParent").GetComponentInChildren<SpecialOfferPopupWindow>(true);

      button.OnClick.Invoke();
      Run(() => _session.Server.Purchases.Seen(_user.Id, Offer) == 1);

      // 30 hard currency for 20 hard, 500 soft and a common chest (50-100 soft, 0-2 hard); one use only.
      int soft = _user.SoftCurrency;
      int hard = _user.HardCurrency;
      popUp.Accept();
      Run(() => _user.SoftCurrency >= soft + 550 && !button);
      Assert.InRange(_user.HardCurrency, hard - 10, hard - 8);
      Run(() => App.UserProfile.HardCurrency == _user.HardCurrency);
      Assert.Equal(Store.OrderError.NotAvailable, App.Store.CanBuy(App.RemoteOffersManager[new UniqueId(Offer)].CreateRemoteOfferItem()));
      UnityEngine.Object.Destroy(controller.gameObject);
      UnityEngine.Object.Destroy(screens.gameObject);
    }

    private OffersController AfterBattleOffers()
    {
      var offers = GameFixture.Create<OffersController>();
      var pack = App.Packs.Get(new UniqueId("ba6c0000-0000-4000-8000-000000000001"));
      foreach (var name in new[] { "_offer1", "_offer2", "_offer3" }) GameFixture.SetField(offers, name, pack);
      Engine.RunFrames(1);
      return offers;
    }

    [Fact]
    public void AfterBattleOffersAreSpacedByTheMetagamesBattleCountsAndNeverShownToVip()
    {
      // A player who has never had VIP.
      var vipEnd = App.UserProfile.VipEndingDate;
      App.UserProfile.VipEndingDate = DateTime.MinValue;
      try
      {
      int battles = App.UserProfile.Stats.Battles;
      PlayerPrefs.DeleteKey("OffersShown");
      PlayerPrefs.DeleteKey("NextBattleToShow");
      int first = App.UserProfileData.BattlesForFirstOffer;
      var data = (App.UserLocalProfileData)App.UserProfileData;
      data.BattlesForFirstOffer = battles + 1;
      Assert.False(AfterBattleOffers().IsShowing);
      data.BattlesForFirstOffer = first;

      // The first offer is due at 3 battles; the second 3 or 4 battles later (the metagame's 3-5, upper bound excluded).
      Assert.True(AfterBattleOffers().IsShowing);
      Assert.Equal(1, PlayerPrefs.GetInt("OffersShown"));
      Assert.InRange(PlayerPrefs.GetInt("NextBattleToShow"), battles + 3, battles + 4);
      Assert.False(AfterBattleOffers().IsShowing);
      PlayerPrefs.SetInt("NextBattleToShow", battles);
      Assert.True(AfterBattleOffers().IsShowing);
      Assert.Equal(2, PlayerPrefs.GetInt("OffersShown"));

      PlayerPrefs.SetInt("NextBattleToShow", battles);
      App.UserProfile.VipEndingDate = DateTime.UtcNow.AddDays(1);
      Assert.False(AfterBattleOffers().IsShowing);
      Assert.Equal(2, PlayerPrefs.GetInt("OffersShown"));
      }
      finally
      {
        App.UserProfile.VipEndingDate = vipEnd;
      }
    }

    [Fact]
    public void ARemoteOfferTakesItsTitleTranslationsDatesAndPackFromTheServer()
    {
      var chest = App.Chests.First();
      var json = new HandlerResponses.RemoteOffer
      {
        name = "Weekend",
        startDate = DateTime.UtcNow.AddHours(-1),
        endDate = DateTime.UtcNow.AddHours(1),
        maxUses = 2,
        title = new Dictionary<string, string> { { "es", "Oferta" }, { "en", "Offer" } },
        pack = new HandlerResponses.Metagame.Pack { tanks = new List<UniqueId>(), decals = new List<UniqueId>(), patterns = new List<UniqueId>(), chests = new List<UniqueId> { chest.UniqueId }, hard = 20, purchaseInfo = new HandlerResponses.Metagame.PurchaseInfo { hard = 30 }, expirationHours = 24 },
        assetsIds = new HandlerResponses.RemoteOffer.Assets { button = new HandlerResponses.AssetId { guid = "0ff3b000000000000000000000000001" }, popUp = new HandlerResponses.AssetId { guid = "0ff3c000000000000000000000000001" } }
      };
      var offer = json.Create(new UniqueId(Offer), id => null, App.NetworkManager.Tanks.Get, App.NetworkManager.TankDecals.Get, App.NetworkManager.TankPatterns.Get, App.Chests.Get, 30);
      Assert.Equal("Offer", offer.Title);
      Assert.Equal(30, offer.BaseStoreInfo.HardCurrencyCost);
      Assert.Equal(TimeSpan.FromHours(24), offer.ExpirationTime);
      var item = offer.CreateRemoteOfferItem();
      Assert.Equal(2, item.MaxPurchases);
      Assert.Equal(new UniqueId(Offer), item.PurchaseId);
      Assert.Contains(offer.ClaimablesFactories, f => f is ChestFactoryData && ((ChestFactoryData)f).ChestData == chest);
      Assert.Contains(item.Claimables, c => c is User.LocalProfile.ICurrencyChange && ((User.LocalProfile.ICurrencyChange)c).HardCurrency == 20);

      // With no translations the offer has no title.
      json.title = new Dictionary<string, string>();
      Assert.Equal(string.Empty, json.Create(new UniqueId(Offer), id => null, App.NetworkManager.Tanks.Get, App.NetworkManager.TankDecals.Get, App.NetworkManager.TankPatterns.Get, App.Chests.Get, 30).Title);
    }

    [Fact]
    public void AnOffersButtonShowsTheQuantityLeftForTheShareOfItsTimeLeft()
    {
      var quantity = ScriptableObject.CreateInstance<SpecialOfferQuantity>();
      GameFixture.SetField(quantity, "_curve", AnimationCurve.Linear(0, 0, 1, 1));
      // 4.2 of 10 rounds up to 5; a share past the whole is clamped.
      Assert.Equal(5, quantity.GetAvailable(10, 0.42f));
      Assert.Equal(10, quantity.GetAvailable(10, 1.5f));

      var button = GameFixture.Create<SpecialOfferButton>();
      GameFixture.SetField(button, "_quantity", quantity);
      GameFixture.SetField(button, "_quantityKey", null);
      button.TotalQuantity = 10;
      button.TotalTime = TimeSpan.FromHours(10);
      button.ExpirationDate = DateTime.UtcNow.AddHours(4.2);
      Engine.RunFrames(1);
      Assert.Equal("5", GameFixture.Field<UnityEngine.UI.Text>(button, "_quantityText").text);
      UnityEngine.Object.Destroy(button.gameObject);
    }
  }
}
