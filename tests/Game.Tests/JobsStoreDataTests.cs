using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules.IAPModule;
using UnityEngine;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  /// <summary>The store, energy and chest packs of the data, run from the program's start in one returning player's
  /// game (StoreSession); each ends with the same amounts in the game and on the server.</summary>
  public class JobsStoreDataTests : StoreSessionTests
  {
    public JobsStoreDataTests(StoreSession session) : base(session)
    {
    }

    private static PackItemData Pack(string id)
    {
      return App.Packs.Get(new UniqueId("ba6c0000-0000-4000-8000-0000000000" + id));
    }

    private void AssertSameCurrency()
    {
      Assert.Equal(_user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Equal(_user.HardCurrency, App.UserProfile.HardCurrency);
    }

    [Fact]
    public void TheStoreListsItsCurrencyBundleAndChestPacksAndTheStorePaysForTheTankPack()
    {
      // The store window as the menus scene holds it: a list per tab, each with its row.
      var lists = new Dictionary<string, PackagesWindow>();
      Create<StoreWindow>(w =>
      {
        foreach (string name in new[] { "_subscriptionsList", "_premiumList", "_diamondsList", "_coinsList", "_bundlesList", "_offersList", "_chestsList" })
        {
          var template = name == "_chestsList" ? Template<ChestStoreListItem>() : Template<StoreListItem>();
          Keys(template.GetComponent<StoreListItem>());
          SetField(w, name, lists[name] = Create<PackagesWindow>(l => SetField(l, "_listItem", template)));
        }
      });
      Func<string, StoreListItem> row = name => Field<List<GameObject>>(lists[name], "_instantiatedItems").Single().GetComponent<StoreListItem>();
      Assert.Equal(Pack("11"), row("_diamondsList").Item.Data);
      Assert.Equal(Pack("12"), row("_coinsList").Item.Data);
      Assert.Equal(Pack("13"), row("_premiumList").Item.Data);
      Assert.Equal(Pack("14"), row("_chestsList").Item.Data);
      Assert.Equal(Pack("02"), row("_bundlesList").Item.Data);

      // The tank pack is sold for its store product; the store's notice pays it on the server too.
      const string sku = "com.example.tanks.starterpack";
      if (AndroidBillingBinding.GetProduct(sku) == null) AndroidBillingBinding.Initialize(IapData.Data.AndroidPublicKey, new[] { sku }, null);
      var tankPack = row("_bundlesList");
      Assert.True(tankPack.IsIapBuyable);
      int soft = _user.SoftCurrency;
      AndroidBillingBinding.TestApproveNextPurchase();
      tankPack.Buy();
      const string tank = "7a4c0000-0000-4000-8000-000000000002";
      // Tank 2, a pattern, 2000 soft, 30 energy, 50 VIP points and a nickname change (the server's last).
      Run(() => _user.Tanks.ContainsKey(tank) && App.UserProfile.Inventory.OfType<TankData.Item>().Any(t => t.Data.UniqueId == new UniqueId(tank))
        && _user.AvailableNicknameChanges == App.UserProfile.AvaiableNicknameChanges);
      Assert.Equal(soft + 2000, _user.SoftCurrency);
      AssertSameCurrency();
      Assert.Equal(_user.Energy, App.UserProfile.Energy);
      Assert.Equal(_user.VipPoints, App.UserProfile.VipPoints);
    }

    [Fact]
    public void AVipPlayerBuysTheStarterPackAtItsCouponPriceAndUsesTheCouponOnBothSides()
    {
      var state = _session.Server.State;
      _user.VipEndingDate = state.Now.AddDays(10);
      _user.DiscountCoupons.Add("c0a90000-0000-4000-8000-000000000011", Server.Handlers.CouponHandler.Hours(state.Catalogue.DiscountCoupons), state.Now);
      _session.Resync();
      int soft = _user.SoftCurrency;
      int hard = _user.HardCurrency;
      var item = Create<StoreListItem>();
      item.Setup(Pack("01").CreatePackItem());
      item.Buy();
      // 60 instead of 100 for 50 hard, 1000 soft, a decal and a common chest (50-100 soft, 0-2 hard).
      // The game adds the chest's soft once the server's reply is in: before that, the server's request may be half done.
      Run(() => _user.DiscountCoupons.ActiveId == null && App.UserProfile.SoftCurrency > soft + 1000 && App.UserProfile.SoftCurrency == _user.SoftCurrency);
      Assert.InRange(_user.SoftCurrency, soft + 1050, soft + 1100);
      Assert.InRange(_user.HardCurrency, hard - 10, hard - 8);
      AssertSameCurrency();
      Run(() => App.UserProfile.DiscountCoupon == null);
    }

    [Fact]
    public void AboveTheLowestRankTheEnergyPackIsBoughtForHardCurrencyAndFillsTheTankOnBothSides()
    {
      _user.Energy = 5;
      App.UserProfile.Energy = 5;
      int hard = _user.HardCurrency;
      Create<LevelSelectController>().BuyEnergyPack(App.UserProfileData.FullEnergyPack);
      Run(() => _user.Energy == _user.MaxEnergy && App.UserProfile.IsEnergyFull);
      Assert.Equal(_user.MaxEnergy, App.UserProfile.MaxEnergy);
      Assert.Equal(hard - 10, _user.HardCurrency);
      AssertSameCurrency();
    }

    [Fact]
    public void AChestBoughtInTheStoreIsOpenedAndItsContentsReachBothSides()
    {
      var popUp = Create<ChestRewardsPopUp>();
      var item = Create<ChestStoreListItem>(i => SetField(i, "_storeChestPopUp", popUp));
      item.Setup(Pack("14").CreatePackItem());
      popUp.Init(item);
      int soft = _user.SoftCurrency;
      int hard = _user.HardCurrency;
      int cards = _user.CardCollection.Values.Sum();
      popUp.BuyItem();
      // A rare chest for 60: 200-400 soft, 2-10 hard and 6 cards; the pop-up opens it once bought.
      Run(() => Field<GameObject>(popUp, "_rewardsContainer").activeSelf && App.UserProfile.SoftCurrency == _user.SoftCurrency);
      Assert.InRange(_user.SoftCurrency, soft + 200, soft + 400);
      Assert.InRange(_user.HardCurrency, hard - 58, hard - 50);
      Assert.Equal(cards + 6, _user.CardCollection.Values.Sum());
      AssertSameCurrency();

      // With less than the price the purchase fails, and the pop-up goes back from loading to its buy panel.
      int had = App.UserProfile.HardCurrency;
      App.UserProfile.HardCurrency = 59;
      popUp.Init(item);
      popUp.BuyItem();
      Run(() => Field<GameObject>(popUp, "_openingContainer").activeSelf);
      Assert.False(Field<GameObject>(popUp, "_loadingRewards").activeSelf);
      App.UserProfile.HardCurrency = had;
      AssertSameCurrency();
    }
  }
}
