using System;
using System.Linq;
using Server;
using SimpleJson;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  /// <summary>Garage, store and economy: the server stand-in's store routes as the client
  /// calls them, then the client's store rules through the game's own code.</summary>
  public class JobsStoreTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fixture, and Dispose
    /// tears it down.
    /// </summary>
    private readonly GameFixture _game = GameFixture.ServerOnly(new ServerOptions());
    private readonly ServerStandIn _server;
    /// <summary>
    /// A fixed start time makes checks such as _now.AddHours(48) exact instead of racing the wall
    /// clock.
    /// </summary>
    private DateTime _now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
    private PomeloSession _pomelo;

    public JobsStoreTests()
    {
      _server = _game.Server;
      // The lambda reads the field on every call, so a later assignment to _now moves server time
      // with no re-wiring.
      _server.State.Clock = () => _now;
    }

    public void Dispose()
    {
      _game.Dispose();
    }

    /// <summary>A fresh user logged in over Pomelo, as MetagameHandlerClient connects.</summary>
    private Server.State.UserRecord Login()
    {
      // Each call replaces the session, and later Call and UserId calls go through this one.
      _pomelo = new PomeloSession(_server);
      _pomelo.CreateUser();
      _pomelo.Call("metagame.userHandler.getUser");
      return _server.State.Users[_pomelo.UserId];
    }

    private const string Decal = "dec00000-0000-4000-8000-000000000001";
    private const string Muzzle1 = "ab000011-0000-4000-8000-000000000001";
    private const string Muzzle2 = "ab000011-0000-4000-8000-000000000002";
    private const string Offer = "0ff30000-0000-4000-8000-000000000001";

    [Fact]
    public void ItemsWithoutDeliveryTimeAreDeliveredAtPurchaseTimedOnesWaitForTheirClaim()
    {
      var user = Login();
      user.SoftCurrency = 1000;
      // The client sends its balance after paying (Store charges before the order is sent).
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "decal", "itemId", Decal, "currencyType", "soft", "softCurrency", 400L);
      // The decal is delivered at once with a 48 h expiry, so no order stays unclaimed.
      Assert.Contains(user.Decals, d => d.Id == Decal && d.ExpiresAt == _now.AddHours(48));
      Assert.Empty(user.Orders.FindAll(o => !o.Claimed));

      // Sending no balance here still leaves a pending order, and the muzzle stays at level 0
      // until the order is claimed.
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", Muzzle1, "currencyType", "soft");
      Assert.Single(user.Orders.FindAll(o => !o.Claimed));
      Assert.Equal(0, user.Tanks[user.ActiveTankId]["muzzle"]);
    }

    [Fact]
    public void SkippingAnUpgradeIsPricedAtTheClientsClaimTimeAndFreeForVipInTheLastThreeMinutes()
    {
      var user = Login();
      user.SoftCurrency = 2000;
      user.HardCurrency = 10;
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", Muzzle1, "currencyType", "soft");
      // A second upgrade is refused with 403 while the first order is still unclaimed.
      Assert.Equal(403L, _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", Muzzle2, "currencyType", "soft")["code"]);
      _now = _now.AddSeconds(60);
      // After 60 s the claim, sent with no timestamp, leaves the balance at 10, so this skip costs
      // nothing.
      Assert.Equal(10L, _pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[0].Id)["hardCurrency"]);

      // Bought at 12:01:00 for 120 s, claimed by the client at 12:01:30 (90 s left: 30 s above the
      // 60 s tier at 0.05/s = 2 after rounding up) and received a minute later.
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", Muzzle2, "currencyType", "soft");
      _now = _now.AddSeconds(60);
      // The server prices the skip at 2, so it expects 10 - 2 = 8, and the client's 9 is rejected
      // as a mismatch.
      Assert.Contains("mismatch", (string)_pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[1].Id, "timestamp", "2026-01-05T12:01:30.000Z", "hardCurrency", 9L)["error"]);
      Assert.Equal(8L, _pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[1].Id, "timestamp", "2026-01-05T12:01:30.000Z", "hardCurrency", 8L)["hardCurrency"]);
      Assert.Equal(2, user.Tanks[user.ActiveTankId]["muzzle"]);
      // Claiming the same order a second time is refused.
      Assert.Equal(403L, _pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[1].Id)["code"]);

      user.VipEndingDate = _now.AddDays(1);
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", "ab000012-0000-4000-8000-000000000001", "currencyType", "soft");
      _now = _now.AddSeconds(60);
      _pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[2].Id);
      _pomelo.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", "ab000012-0000-4000-8000-000000000002", "currencyType", "soft");
      // This order is claimed with no time passed, yet the balance stays at 8, so the VIP skip is
      // free.
      Assert.Equal(8L, _pomelo.Call("metagame.storeHandler.claimItem", "orderId", user.Orders[3].Id)["hardCurrency"]);
    }

    [Fact]
    public void PiggyBankTimeStartsWhenFullAndItIsSoldOnlyWithTheServersLoad()
    {
      var user = Login();
      user.TotalBattles = 3;
      for (int i = 0; i < 5; i++) _server.State.PiggyDeposit(user, "battleDeposit");
      // While the bank is below full, the ack is refused with 403.
      Assert.Equal(403L, _pomelo.Call("metagame.metagameHandler.serverAck", "type", "piggyBank", "bankLoad", 50L)["code"]);
      for (int i = 0; i < 44; i++) _server.State.PiggyDeposit(user, "battleDeposit");
      // No expiry is set until the load reaches the cap.
      Assert.Null(user.PiggyExpiringDate);
      _server.State.PiggyDeposit(user, "upgradeDeposit");
      _server.State.PiggyDeposit(user, "battleDeposit");
      Assert.Equal(500, user.PiggyLoad);
      // Reaching 500 starts the 72 h expiry from the current clock.
      Assert.Equal(_now.AddHours(72), user.PiggyExpiringDate);

      // A load that differs from the server's gets 409, and only the exact load is accepted.
      Assert.Equal(409L, _pomelo.Call("metagame.metagameHandler.serverAck", "type", "piggyBank", "bankLoad", 495L)["code"]);
      Assert.False(_pomelo.Call("metagame.metagameHandler.serverAck", "type", "piggyBank", "bankLoad", 500L).ContainsKey("code"));
      // One hour past the expiry, the bank reads empty and counts one expired bank.
      _now = _now.AddHours(73);
      var bank = _pomelo.Call("metagame.metagameHandler.getPiggyBank");
      Assert.Equal(0L, bank["bankLoad"]);
      Assert.Equal(1L, bank["expiredBanksCount"]);
    }

    [Fact]
    public void RemoteOffersRunBetweenTheirDatesAndAreBoughtAsPacks()
    {
      var user = Login();
      user.HardCurrency = 30;
      var offers = (JsonObject)_pomelo.Call("metagame.storeHandler.getActiveRemoteOffers", "countryCode", "PT")["offers"];
      // Offers come keyed by id, and this pack costs 30 hard.
      Assert.Equal(30L, ((JsonObject)((JsonObject)((JsonObject)offers[Offer])["pack"])["purchaseInfo"])["hard"]);
      Assert.Equal(1L, _pomelo.Call("metagame.storeHandler.sawRemoteOffer", "offerId", Offer)["seen"]);
      // An id that is not an offer gets 404.
      Assert.Equal(404L, _pomelo.Call("metagame.storeHandler.sawRemoteOffer", "offerId", Decal)["code"]);

      // The declared balance is 0 because the 30 hard price takes the whole balance of 30.
      var order = _pomelo.Call("metagame.storeHandler.buyItem", "type", "pack", "itemId", Offer, "currencyType", "hard", "hardCurrency", 0L);
      Assert.NotNull(order["chestRewards"]);
      // The pack's 500 soft plus the chest's soft give at least 550.
      Assert.True(user.SoftCurrency >= 550);

      // With the clock moved years ahead, no offer is within its dates.
      _now = new DateTime(2036, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      Assert.Empty((JsonObject)_pomelo.Call("metagame.storeHandler.getActiveRemoteOffers")["offers"]);
      Assert.False(_pomelo.Call("metagame.storeHandler.willRestorePurchases").ContainsKey("code"));
      // The restore call succeeds and is counted once for this user.
      Assert.Equal(1, _server.Purchases.Restores(_pomelo.UserId));
    }
  }
}
