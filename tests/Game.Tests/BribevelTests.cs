/*
 * Exercises the BRIBEVEL modules: a save file stored unreadably under a key, the keychain value
 * surviving repeated Engine.Initialize calls on one folder, billing that refuses purchases until a
 * test approves one, and remote config lookup with a fallback. Tests that touch disk each get a
 * fresh temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BRIBEVEL.Core;
using BRIBEVEL.Core.UserSpace;
using BRIBEVEL.Modules;
using BRIBEVEL.Modules.IAPModule;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class BribevelTests
  {
    private class RaterConfig
    {
      public bool Enabled;
      public Dictionary<string, string> Url;
    }

    /// <summary>
    /// The GUID suffix makes every folder unique, so save files and keychain data from one test
    /// never reach another.
    /// </summary>
    private static string NewFolder()
    {
      string folder = Path.Combine(Path.GetTempPath(), "bribevel-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return folder;
    }

    [Fact]
    public void SaveFileRoundTripsAndRejectsWrongKey()
    {
      string folder = NewFolder();
      var file = new SaveFile("meta", folder);
      file.Write("SAVE_FILE_KEY", "{\"tanks\":[1,2]}");

      // The plain JSON must not appear on disk, and a new SaveFile over the same folder must read
      // it back with the same key.
      Assert.DoesNotContain("tanks", File.ReadAllText(Path.Combine(folder, "meta")));
      Assert.Equal("{\"tanks\":[1,2]}", new SaveFile("meta", folder).Read("SAVE_FILE_KEY"));
      Assert.ThrowsAny<CryptographicException>(() => file.Read("OTHER_KEY"));
      file.Delete();
      Assert.False(file.Exists);
    }

    [Fact]
    public void KeychainSurvivesRestart()
    {
      string folder = NewFolder();
      Engine.Initialize(folder);
      Assert.Equal(string.Empty, KeychainAccess.GetKeychainString());
      KeychainAccess.SaveKeychainString("0f8fad5b-d9cb-469f-a165-70867728950e");

      // Initializing again on the same folder stands for an app restart, so the saved value must
      // come back from disk.
      Engine.Initialize(folder);
      Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", KeychainAccess.GetKeychainString());
    }

    [Fact]
    public void BillingAnswersUnpaidUntilTestApproves()
    {
      Engine.Initialize(NewFolder());
      var transactions = new List<Iap.Transaction>();
      Iap.PurchaseEvent += transactions.Add;
      // A test that ran the game's App first has initialized billing with the game's own products.
      if (Iap.Initialized) AndroidBillingBinding.Initialize(IapData.Data.AndroidPublicKey, new[] { "com.example.pack1" }, null);
      else Iap.Initialize(new[] { "com.example.pack1" });
      // Each step runs two engine frames before checking, so the test relies on billing results
      // arriving within those frames.
      Engine.RunFrames(2);
      Assert.True(Iap.CanMakePayments);

      Iap.Buy("com.example.pack1", "Store");
      Engine.RunFrames(2);
      Assert.False(transactions[0].Success);
      Assert.Equal(Iap.TransactionError.Cancel, transactions[0].Error);
      Assert.False(Iap.HasProduct("com.example.pack1"));

      AndroidBillingBinding.TestApproveNextPurchase();
      Iap.Buy("com.example.pack1", "Store");
      Engine.RunFrames(2);
      Assert.True(transactions[1].Success);
      Assert.False(string.IsNullOrEmpty(transactions[1].Id));
      Assert.True(Iap.HasProduct("com.example.pack1"));

      // Buying the product again once it is owned must end with Fail, not with the Cancel of an
      // unapproved purchase.
      Iap.Buy("com.example.pack1", "Store");
      Engine.RunFrames(2);
      Assert.Equal(Iap.TransactionError.Fail, transactions[2].Error);
      Iap.PurchaseEvent -= transactions.Add;
    }

    [Fact]
    public void RemoteConfigReadsShippedValues()
    {
      var fallback = new RaterConfig();
      var config = RemoteConfig.Get("AppRater", fallback);

      Assert.True(config.Enabled);
      Assert.Equal("market://details?id=com.example.battletanksbeta", config.Url["*"]);
      // An unknown key returns the caller's fallback object itself, not a copy.
      Assert.Same(fallback, RemoteConfig.Get("NoSuchKey", fallback));
    }
  }
}
