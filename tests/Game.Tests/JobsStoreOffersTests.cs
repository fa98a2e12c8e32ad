using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BRIBEVEL.Modules.IAPModule;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  /// <summary>Jobs 14, 17, 19 and 22 run from the program's start against the server stand-in, in one
  /// returning player's game (StoreSession).</summary>
  public class JobsStoreOffersTests : IClassFixture<StoreSession>
  {
    private readonly StoreSession _session;
    private readonly Server.State.UserRecord _user;

    public JobsStoreOffersTests(StoreSession session)
    {
      _session = session;
      _user = session.User;
    }

    private static object Field(object target, string name, object value = null)
    {
      var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
      if (value != null) field.SetValue(target, value);
      return field.GetValue(target);
    }

    [Fact]
    public void Job22_ThePiggyBankIsBoughtOnlyWhenTheStorePaysAfterTheServerAcksItsLoad()
    {
      // A player who has paid before (a first purchase brings gifts of its own).
      _user.Paying = true;
      App.UserProfile.Paying = true;
      _user.PiggyLoad = 300;
      var window = JobsStoreGameTests.Create<PiggyBankWindow>();
      // As the garage wires it, the window hears of each finished bank sync.
      var proxyObject = new GameObject("PiggyBankEventProxy");
      proxyObject.SetActive(false);
      var proxy = proxyObject.AddComponent<PiggyBank.PiggyBankEventProxy>();
      Field(proxy, "_piggySync", Field(window, "_piggySync"));
      Field(proxy, "_receivers", new List<PiggyBank.PiggyBankEventProxy.Receiver> { new PiggyBank.PiggyBankEventProxy.Receiver { ReceiverObject = window.gameObject, Sync = true } });
      proxyObject.SetActive(true);
      var sync = App.PiggyBankManager.PiggyBankServerSync();
      JobsStoreGameTests.Run(() => sync.IsFinished);
      window.Show();
      int hard = App.UserProfile.HardCurrency;

      // The store answers unpaid: the order ends without the bank's load.
      window.Buy();
      JobsStoreGameTests.Run(() => !App.UserProfile.Orders.Any());
      Assert.Equal(hard, App.UserProfile.HardCurrency);
      Assert.Equal(300, App.PiggyBankManager.GetCurrentBankInfo().Value.BankLoad);

      // Paid, but the server holds another load than the window's: the ack fails before the store
      // is asked, and the window syncs the bank again.
      AndroidBillingBinding.TestApproveNextPurchase();
      _session.Server.State.PiggyDeposit(_user, "battleDeposit");
      window.Buy();
      var shownLoad = (UnityEngine.UI.Text)Field(window, "_bankLoad");
      JobsStoreGameTests.Run(() => shownLoad.text == "310/500");
      Assert.Equal(hard, App.UserProfile.HardCurrency);

      // The approval is still unused: the acked purchase is paid and the bank's load credited.
      window.Buy();
      JobsStoreGameTests.Run(() => App.UserProfile.HardCurrency == hard + 310);
      Assert.False(App.UserProfile.Orders.Any());
      Assert.Null(App.PiggyBankManager.GetCurrentBankInfo());
    }
  }
}
