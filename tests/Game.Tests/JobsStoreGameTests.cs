using System;
using System.IO;
using System.Linq;
using Host;
using Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  /// <summary>One returning player's game, started as the host starts it and synced with the server
  /// stand-in; the game can be started once per process, so the store jobs share it.</summary>
  public class StoreSession : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs-store-game-" + Guid.NewGuid().ToString("N"));
    public readonly ServerStandIn Server;
    public readonly Server.State.UserRecord User;

    public StoreSession()
    {
      Directory.CreateDirectory(_folder);
      Engine.Initialize(_folder);
      Server = new ServerStandIn(new ServerOptions());
      Server.Start();
      User = Server.State.CreateUser();
      foreach (string tutorial in global::Server.State.UserRecord.Tutorials) User.TutorialFlags[tutorial] = true;
      User.TotalBattles = 5;
      User.RankId = "4a4c0000-0000-4000-8000-000000000002";
      User.TotalScore = 500;
      User.SoftCurrency = 1000;
      User.HardCurrency = 1000;
      User.Tanks[User.ActiveTankId]["muzzle"] = 1;
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(User.Id);
      Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = Server.GateUrl }, null);
      Assert.True(Engine.RunUntil(() => { milestones.Poll(); return milestones.Reached(Milestones.ServerSyncDone); }, 60f));
    }

    public void Dispose()
    {
      Server.Stop();
      Engine.Reset();
      Directory.Delete(_folder, true);
    }
  }

  /// <summary>Issue 14 jobs run from the program's start: the game's own classes driven as the
  /// player drives them, against the server stand-in.</summary>
  public class JobsStoreGameTests : IClassFixture<StoreSession>
  {
    private readonly StoreSession _session;
    private readonly Server.State.UserRecord _user;

    public JobsStoreGameTests(StoreSession session)
    {
      _session = session;
      _user = session.User;
    }


    private static T Create<T>() where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      go.SetActive(false);
      var component = go.AddComponent<T>();
      Engine.AssignPlaceholders(component);
      go.SetActive(true);
      return component;
    }

    /// <summary>Gives the component's unset localized texts blank keys, as its scene would give it keys.</summary>
    private static void WireTexts(Component component)
    {
      foreach (var f in component.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
        if (f.FieldType == typeof(BRIBEVEL.Modules.LocalizationKey) && f.GetValue(component) == null)
          f.SetValue(component, ScriptableObject.CreateInstance<BRIBEVEL.Modules.LocalizationKey>());
    }

    private static void Run(Func<bool> condition)
    {
      Assert.True(Engine.RunUntil(condition, 30f));
    }

    private const string Tank2 = "7a4c0000-0000-4000-8000-000000000002";

    [Fact]
    public void Job09_GarageBuysATankForHardCurrencyAndEquipsIt()
    {
      var user = _user;
      int hard = user.HardCurrency;
      var garage = Create<GarageTankSelectController>();
      WireTexts(garage.GetComponentInChildren<BuyButtonWindow>(true));
      var tank = App.UserProfile.Inventory.FirstOrCreate(App.NetworkManager.Tanks.First(t => t.UniqueId == new UniqueId(Tank2)));
      garage.SelectTank(tank);
      garage.BuyTank();
      Run(() => user.Tanks.ContainsKey(Tank2));
      garage.EquipTank();
      Run(() => user.ActiveTankId == Tank2);
      Assert.Equal(hard - 250, user.HardCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(Tank2, App.UserProfile.EquippedTank.Data.UniqueId.ToString());
    }

    [Fact]
    public void Job11_AnUpgradeIsBoughtThenSkippedForHardCurrencyAndClaimed()
    {
      var user = _user;
      int soft = user.SoftCurrency;
      int hard = user.HardCurrency;
      int piggy = user.PiggyLoad;
      var garage = Create<GarageTankSelectController>();
      var buyRegion = garage.GetComponentInChildren<BuyButtonWindow>(true);
      WireTexts(buyRegion);
      garage.SelectUpgrade(App.UserProfile.Inventory.OfType<TankData.Item>().First(t => t.Data.UniqueId == new UniqueId("7a4c0000-0000-4000-8000-000000000001")).GetBuyablePartUpgrade(TankData.PartName.Muzzle), TankData.PartName.Muzzle);
      garage.BuyUpgrade();
      Run(() => App.UserProfile.Orders.Any(o => o.UniqueId != UniqueId.Empty && o.Buyable is TankData.Item.BuyablePartUpgrade));
      var order = App.UserProfile.Orders.First(o => o.Buyable is TankData.Item.BuyablePartUpgrade);
      Assert.Equal(Store.OrderState.PendingDelivery, order.State);
      Assert.Equal(soft - 300, user.SoftCurrency);
      Assert.Equal(piggy + 5, user.PiggyLoad);

      // 120 s delivery: skipping it at once costs (120 - 60) s × 0.05 = 3.
      Assert.Equal(3, App.Store.GetOrderClaimCost(order));
      // The buy region's skip button claims through the store (its list refresh needs the scene's upgrade rows).
      Assert.True(App.Store.ClaimOrder(order));
      Run(() => user.Tanks["7a4c0000-0000-4000-8000-000000000001"]["muzzle"] == 2);
      Assert.Equal(hard - 3, user.HardCurrency);
      Assert.Equal(user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(2, App.UserProfile.Inventory.OfType<TankData.Item>().First(t => t.Data.UniqueId == new UniqueId("7a4c0000-0000-4000-8000-000000000001")).PartsUpgrades[TankData.PartName.Muzzle]);
    }

    [Fact]
    public void Job12_AStorePackBoughtForHardCurrencyDeliversItsCurrencyAndChest()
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

  }
}
