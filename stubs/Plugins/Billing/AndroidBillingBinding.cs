// Stand-in for the Android billing plugin binding: a store that answers every purchase unpaid (USER_CANCELED); only a test's own call may approve one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BRIBEVEL.Modules.IAPModule
{
  public static class AndroidBillingBinding
  {
    public enum PurchaseResult
    {
      SUCCESS,
      USER_CANCELED,
      BILLING_UNAVAILABLE,
      ITEM_UNAVAILABLE,
      ITEM_ALREADY_OWNED,
      ERROR
    }

    public class ProductInfo
    {
      public string Sku;
      public string Title;
      public string Price;
    }

    public class PurchaseInfo
    {
      public string Sku;
      public string OrderId;
      public DateTime PurchaseTime;
    }

    public class SubscriptionInfo
    {
      public string Sku;
      public DateTime Expiration;
    }

    private static readonly TimeSpan SubscriptionPeriod = TimeSpan.FromDays(30);

    private static readonly Dictionary<string, ProductInfo> _products = new Dictionary<string, ProductInfo>();
    private static readonly Dictionary<string, PurchaseInfo> _purchases = new Dictionary<string, PurchaseInfo>();
    private static readonly Dictionary<string, SubscriptionInfo> _subscriptions = new Dictionary<string, SubscriptionInfo>();
    private static bool _started;
    private static bool _payingUser;
    private static bool _approveNextPurchase;

    public static event Action<bool> OnBillingStarted;
    public static event Action<bool> OnProductsUpdateFinished;
    public static event Action<bool> OnPurchasesUpdateFinished;
    public static event Action<PurchaseInfo, PurchaseResult> OnPurchaseFinished;
    public static event Action<string> OnCancelProduct;
    public static event Action<string, bool> OnConsumeFinished;
    public static event Action<SubscriptionInfo> OnSubscriptionUpdated;

    /// <summary>Where the store tells the game's server that a product was paid, as its console is set up (the
    /// host sets it); unset, no one is told.</summary>
    public static string PurchaseNotificationUrl;

    private static string _playerId;
    private static Dictionary<string, object> _payload;

    /// <summary>
    /// Only tests call this: the next purchase is paid. Nothing in the game, the host or the
    /// settings may call it.
    /// </summary>
    public static void TestApproveNextPurchase()
    {
      _approveNextPurchase = true;
    }

    /// <summary>Connects to the store; billing starts (only with a public key) and the products
    /// load on the next frame.</summary>
    public static void Initialize(string publicKey, IEnumerable<string> productIds, IEnumerable<string> subscriptionIds)
    {
      foreach (string sku in (productIds ?? Enumerable.Empty<string>()).Union(subscriptionIds ?? Enumerable.Empty<string>()))
        _products[sku] = new ProductInfo { Sku = sku, Title = sku, Price = "0.99" };
      Engine.Post(() =>
      {
        _started = !string.IsNullOrEmpty(publicKey);
        OnBillingStarted?.Invoke(_started);
        if (_started) OnProductsUpdateFinished?.Invoke(true);
      });
    }

    public static bool IsBillingIsAvailable() { return _started; }

    /// <summary>The payload and player id go with every purchase, as the store would attach them.</summary>
    public static void SetPayload(Dictionary<string, object> payload) { _payload = payload; }

    public static void SetPlayerId(string playerId) { _playerId = playerId; }

    public static ProductInfo GetProduct(string sku)
    {
      ProductInfo product;
      return _products.TryGetValue(sku, out product) ? product : null;
    }

    /// <summary>The owned, not yet consumed purchase of the product, or null.</summary>
    public static PurchaseInfo GetPurchase(string sku)
    {
      PurchaseInfo purchase;
      return _purchases.TryGetValue(sku, out purchase) ? purchase : null;
    }

    public static void UpdateProducts()
    {
      Engine.Post(() => OnProductsUpdateFinished?.Invoke(_started));
    }

    /// <summary>Reports the subscriptions still running, then the end of the update.</summary>
    public static void UpdatePurchases()
    {
      Engine.Post(() =>
      {
        if (_started)
          foreach (SubscriptionInfo subscription in _subscriptions.Values.Where(s => s.Expiration > DateTime.UtcNow).ToList())
            OnSubscriptionUpdated?.Invoke(subscription);
        OnPurchasesUpdateFinished?.Invoke(_started);
      });
    }

    public static void BuyProduct(string sku, string placement, IDictionary<string, string> analyticsParameters)
    {
      Purchase(sku, placement, false);
    }

    public static void BuySubscription(string sku, string placement, string[] subscriptionIdsToReplace, IDictionary<string, string> analyticsParameters)
    {
      Purchase(sku, placement, true);
    }

    public static void ConsumeProduct(string sku)
    {
      bool owned = _purchases.Remove(sku);
      Engine.Post(() => OnConsumeFinished?.Invoke(sku, owned));
    }

    public static bool IsPayingUser() { return _payingUser; }

    public static void MarkAsPayingUser() { _payingUser = true; }

    /// <summary>Sends the paid product, its order id and the payload's user id (and a subscription's expiry) to the
    /// game's server, as the store does on its own, apart from the game; the outcome is logged.</summary>
    private static void NotifyServer(PurchaseInfo info, DateTime? expiry)
    {
      if (string.IsNullOrEmpty(PurchaseNotificationUrl)) return;
      object userId = null;
      if (_payload != null) _payload.TryGetValue("userId", out userId);
      string url = PurchaseNotificationUrl + "?sku=" + Uri.EscapeDataString(info.Sku) + "&orderId=" + Uri.EscapeDataString(info.OrderId) +
        "&userId=" + Uri.EscapeDataString(userId as string ?? string.Empty) + (expiry.HasValue ? "&expiry=" + expiry.Value.ToString("o") : string.Empty);
      var http = new System.Net.Http.HttpClient();
      http.GetAsync(url).ContinueWith(t =>
      {
        string outcome = t.IsFaulted ? t.Exception.GetBaseException().Message : ((int)t.Result.StatusCode).ToString();
        http.Dispose();
        Engine.Post(() => Debug.Log("AndroidBillingBinding: the game server was told of the purchase of " + info.Sku + ": " + outcome));
      });
    }

    private static void Purchase(string sku, string placement, bool subscription)
    {
      bool approved = _approveNextPurchase;
      _approveNextPurchase = false;
      PurchaseResult result;
      PurchaseInfo info = new PurchaseInfo { Sku = sku };
      ProductInfo product = GetProduct(sku);
      if (!_started)
        result = PurchaseResult.BILLING_UNAVAILABLE;
      else if (product == null)
        result = PurchaseResult.ITEM_UNAVAILABLE;
      else if (_purchases.ContainsKey(sku))
        result = PurchaseResult.ITEM_ALREADY_OWNED;
      else if (!approved)
        result = PurchaseResult.USER_CANCELED;
      else
      {
        result = PurchaseResult.SUCCESS;
        info.OrderId = "GPA." + Guid.NewGuid().ToString("N");
        info.PurchaseTime = DateTime.UtcNow;
        _purchases[sku] = info;
        NotifyServer(info, subscription ? info.PurchaseTime + SubscriptionPeriod : (DateTime?)null);
      }
      Debug.Log("AndroidBillingBinding: purchase of " + sku + " (" + placement + ", player " + _playerId + ", " +
        (_payload == null ? 0 : _payload.Count) + " payload values): " + result);

      Engine.Post(() =>
      {
        OnPurchaseFinished?.Invoke(info, result);
        if (result == PurchaseResult.SUCCESS && subscription)
        {
          var subscription = new SubscriptionInfo { Sku = sku, Expiration = info.PurchaseTime + SubscriptionPeriod };
          _subscriptions[sku] = subscription;
          OnSubscriptionUpdated?.Invoke(subscription);
        }
      });
    }
  }
}
