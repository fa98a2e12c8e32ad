/*
 * Wraps the Android billing binding in a static API. Initialize must run once: it subscribes to
 * seven binding callbacks and turns most of them into the public events for purchases, cancels,
 * consumes, subscription and item updates, and billing start. Each callback drops its result when
 * no handler is attached to the matching event. After initialization, buy, consume, price and
 * update calls forward to the binding; before it, most of them log an error through notInitialized
 * and return early. Paying-user status is cached in PlayerPrefs so it can still be answered before
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules.IAPModule;
using static BRIBEVEL.Modules.IAPModule.AndroidBillingBinding;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    public class Iap
    {
        #region Constants
        /// <summary>
        /// PlayerPrefs key whose presence alone marks a paying user; IsPayingUser only ever writes
        /// 1 to it and reads it back with HasKey.
        /// </summary>
        private const string _keyIsPayingUser = "BRIBEVEL.Iap.IsPayingUserCache";
        #endregion

        #region Public Static Events
        public static event Action<IapEvent> InitializedEvent;
        public static event Action<IapEvent> ItemUpdateEvent;
        public static event Action<Transaction> PurchaseEvent;
        public static event Action<SubscriptionEvent> SubscriptionUpdateEvent;
        public static event Action<ProductEvent> ConsumeEvent;
        #endregion

        #region Public Static Properties
        public static bool Initialized { get; private set; }
        
        /// <summary>
        /// Reading this has a side effect: before Initialize completes, it logs an error and
        /// returns true, which makes guarded methods exit early.
        /// </summary>
        static bool notInitialized
        {
            get
            {
                if (!Initialized)
                {
                    Debug.LogError("Iap: You must call Initialize before using the Iap class");
                }
                return !Initialized;
            }
        }
        #endregion

        #region Chrome
        /// <summary>
        /// Base result carried by the events; ErrorMessage stays null unless a failed purchase
        /// fills it in.
        /// </summary>
        public class IapEvent
        {
            public IapEvent(bool success = false, string errorMessage = null)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }

            public bool Success;
            public string ErrorMessage;
        }

        public class ProductEvent : IapEvent
        {
            public string ProductSku;
        }
        
        public enum TransactionError
        {
            None,
            Cancel,
            Fail
        }

        /// <summary>
        /// Error starts as None and changes only when a purchase fails or is cancelled.
        /// </summary>
        public class Transaction : ProductEvent
        {
            public Transaction()
            {
                Error = TransactionError.None;
            }

            public string Id;
            public int Quantity;
            public TransactionError Error;
        }

        public class SubscriptionEvent
        {
            public SubscriptionEvent(string sku, DateTime expiration)
            {
                Sku = sku;
                Expiration = expiration;
            }

            /// <summary>
            /// Compared against AppDateTime.UtcNow on every read, so the same event turns inactive
            /// once its expiration passes.
            /// </summary>
            public bool IsActive => Expiration > AppDateTime.UtcNow;

            public string Sku { get; private set; }
            public DateTime Expiration { get; private set; }
        }
        
        #endregion
        
        #region Public static methods
        /// <summary>
        /// A second call returns at once, so the handlers are attached only once. A null payload
        /// becomes an empty one in SetPayload.
        /// </summary>
        public static void Initialize(IEnumerable<string> itemIds, IDictionary<string, string> payload = null)
        {
            if (Initialized)
            {
                return;
            }

            // Checked before any handler is attached, so a missing key throws with nothing
            // subscribed and Initialized still false.
            if (String.IsNullOrEmpty(IapData.Data.AndroidPublicKey))
                throw new Exception("IAP Error: Android Public Key must be defined in the IAP Data");
            
            AndroidBillingBinding.OnConsumeFinished += ((productId, success) =>
            {
                if (ConsumeEvent == null)
                    return;

                var productEvent = new ProductEvent();
                productEvent.Success = success;
                productEvent.ProductSku = productId;
                ConsumeEvent(productEvent);
            });
            
            AndroidBillingBinding.OnProductsUpdateFinished += (success =>
            {
            });
            
            AndroidBillingBinding.OnPurchaseFinished += ((info, result) =>
            {
                if (PurchaseEvent == null)
                {
                    return;
                }

                var transaction = new Transaction();
                // Only PurchaseResult.SUCCESS counts as success. When info is null, the sku,
                // quantity and id keep their default values.
                transaction.Success = result == PurchaseResult.SUCCESS;
                if (info != null)
                {
                    transaction.ProductSku = info.Sku;
                    transaction.Quantity = 1;
                    transaction.Id = info.OrderId;
                }
                
                if (!transaction.Success)
                {
                    transaction.ErrorMessage = result.ToString();
                    // USER_CANCELED maps to Cancel and every other failure maps to Fail;
                    // ErrorMessage keeps the raw result name in both cases.
                    switch (result)
                    {
                        case PurchaseResult.USER_CANCELED:
                            transaction.Error = TransactionError.Cancel;
                            break;
                        
                        default:
                            transaction.Error = TransactionError.Fail;
                            break;
                    }
                    Debug.LogError("IAP error: Puchase failed with error " + result);
                }

                PurchaseEvent(transaction);
            });
            
            // Cancellations reach subscribers through the same PurchaseEvent, with Success false
            // and Error Cancel, but with no Id or Quantity.
            AndroidBillingBinding.OnCancelProduct += (productId =>
            {
                if (PurchaseEvent == null)
                {
                    return;
                }
                var transaction = new Transaction();
                transaction.Error = TransactionError.Cancel;
                transaction.Success = false;
                transaction.ProductSku = productId;
                
                PurchaseEvent(transaction);
            });
            
            AndroidBillingBinding.OnPurchasesUpdateFinished += (success =>
            {
                if (ItemUpdateEvent == null)
                {
                    return;
                }
                
                ItemUpdateEvent(new IapEvent(success));
            });
            
            AndroidBillingBinding.OnSubscriptionUpdated += subscriptionInfo =>
            {
                if (SubscriptionUpdateEvent == null)
                {
                    return;
                }
                var ev = new SubscriptionEvent(subscriptionInfo.Sku, subscriptionInfo.Expiration);
                SubscriptionUpdateEvent(ev);
            };
            
            AndroidBillingBinding.OnBillingStarted += (success =>
            {
                if (InitializedEvent == null)
                {
                    return;
                }
                
                var iapEvent = new IapEvent() {Success = success};
                InitializedEvent(iapEvent);
            });
            
            // The same itemIds sequence is passed for both list arguments. The handlers above are
            // attached before this call, so they are in place when the binding starts.
            AndroidBillingBinding.Initialize(IapData.Data.AndroidPublicKey, itemIds, itemIds);
            SetPayload(payload);

            // Keeps the binding's player id in step with the profile after each later change; the
            // current id is not sent at this point.
            PlayerProfile.PlayerIdChanged += () =>
            {
                string playerId = PlayerProfile.PlayerId;
                AndroidBillingBinding.SetPlayerId(playerId);
            };

            // Set only after every step above succeeds; a throw leaves it false.
            Initialized = true;
        }

        /// <summary>
        /// Makes the same binding call as UpdateItems, but without the initialization check.
        /// </summary>
        public static void UpdateSubscription()
        {
            AndroidBillingBinding.UpdatePurchases();
        }

        public static void SetPayload(IDictionary<string, string> payload = null)
        {
            if (payload == null)
            {
                payload = new Dictionary<string, string>();
            }
            // Each value is cast to object to build the string-to-object dictionary that the
            // binding receives.
            AndroidBillingBinding.SetPayload(payload.ToDictionary(p => p.Key, p => (object)p.Value));
        }

        public static bool HasProduct(string itemId)
        {
            // Has no initialization check; returns true when the binding returns a purchase record
            // for the id.
            return AndroidBillingBinding.GetPurchase(itemId) != null;
        }

        public static void Buy(string itemId, string placement, int quantity = 1, IDictionary<string, string> analyticsParameters = null)
        {
            if (notInitialized)
            {
                return;
            }
            // Only a quantity of 1 reaches the binding; any other value throws, after the
            // initialization check has passed.
            if (quantity != 1)
            {
                throw new Exception("IAP Exception: Buying in quantity is not supported in Android!");
            }

            AndroidBillingBinding.BuyProduct(itemId, placement, analyticsParameters);
        }
        
        /// <summary>
        /// Returns an empty string when not initialized and null when the binding has no such
        /// product, so callers can see either result.
        /// </summary>
        public static string GetItemPrice(string itemId)
        {
            if (notInitialized)
            {
                return string.Empty;
            }
            ProductInfo product = AndroidBillingBinding.GetProduct(itemId);
            if (product != null)
            {
                return product.Price;
            }
            Debug.LogError("IAP: product not found " + itemId);
            return null;
        }

        public static void UpdateItems()
        {
            if (notInitialized)
            {
                return;
            }
            AndroidBillingBinding.UpdatePurchases();
        }

        public static void UpdateProducts()
        {
            if (notInitialized)
            {
                return;
            }
            AndroidBillingBinding.UpdateProducts();
        }

        public static bool IsPayingUser
        {
            get
            {
                // Before initialization, the answer comes from the cached PlayerPrefs key alone.
                if (!Initialized)
                {
                    return PlayerPrefs.HasKey(_keyIsPayingUser);
                }

                bool isPayingUser = false;
                isPayingUser = AndroidBillingBinding.IsPayingUser();
                // Only a true result is cached. A false from the binding is returned but does not
                // clear an earlier cached flag.
                if (isPayingUser)
                {
                    PlayerPrefs.SetInt(_keyIsPayingUser, 1);
                }
                return isPayingUser;
            }
        }

        /// <summary>
        /// Skips the binding when the user already counts as paying; reading IsPayingUser here can
        /// also write the cache.
        /// </summary>
        public static void MarkAsPayingUser()
        {
            if (IsPayingUser)
            {
                return;
            }
            AndroidBillingBinding.MarkAsPayingUser();
        }

        public static bool CanMakePayments
        {
            get
            {
                if (notInitialized)
                {
                    return false;
                }
                return AndroidBillingBinding.IsBillingIsAvailable();
            }
        }

        /// <summary>
        /// subscriptionIdsToReplace and analyticsParameters are passed to the binding as given,
        /// including null.
        /// </summary>
        public static void BuySubscription(string itemId, string placement, string[] subscriptionIdsToReplace = null, IDictionary<string, string> analyticsParameters = null)
        {
            if (notInitialized)
            {
                return;
            }            

            AndroidBillingBinding.BuySubscription(itemId, placement, subscriptionIdsToReplace, analyticsParameters);
        }

        public static void ConsumeItem(string itemId)
        {
            if (notInitialized)
            {
                return;
            }
            AndroidBillingBinding.ConsumeProduct(itemId);
        }

        #endregion
    }
}
