/*
 * Runs the game's purchase pipeline. Callers create Order objects through Buy, and each frame
 * Update moves every order held by the current IBuyer through acknowledgement, payment, timed
 * delivery and claim. Soft and hard currency are taken from the buyer directly. Iap orders are
 * paid by transactions reported through BRIBEVEL.Modules.Iap events, which IapPurchaseEvent stores
 * and UpdateOrder later matches by product id. Initialize must run before any member that uses the
 * buyer or payload, and its first call also subscribes the Iap events and starts the module. VIP
 * profiles get shorter delivery times, and waiting can be skipped for hard currency priced from a
 * tiered per-second table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Utils;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;

/// <summary>
/// Implements IOverridable so that the skip-delivery table can be replaced at runtime through
/// SkipDeliveryCosts without touching the serialized list.
/// </summary>
public class Store : MonoBehaviour, IOverridable
{
    /// <summary>
    /// Product ids known to the store; Initialize registers them with the Iap module, and purchase
    /// events and CanBuy look ids up here. It must be assigned in the inspector, because it is read
    /// without a null check.
    /// </summary>
    [SerializeField]
    private List<IapId> _iapIds = null;

    /// <summary>
    /// Serialized skip-delivery table, used only while no override is set through
    /// SkipDeliveryCosts.
    /// </summary>
    [SerializeField]
    private List<SkipDeliveryCost> _skipDeliveryCosts = null;

    /// <summary>
    /// Part upgrade whose pending order can be claimed at no cost in GetOrderClaimCost.
    /// </summary>
    [SerializeField]
    private UniqueId _freeUpgradeId;

    /// <summary>
    /// Guards the one-time Iap event subscription and module start in Initialize, so later calls
    /// only swap the buyer and payload.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// Copied from the Iap module's CanMakePayments once initialization succeeds; while false,
    /// CanBuy rejects every Iap purchase.
    /// </summary>
    private bool _ready = false;

    private IBuyer _buyer;
    private IAcknowledger _acknowledger;
    /// <summary>
    /// Cached clock for one pass over the orders, refreshed in Initialize and at the start of each
    /// Update, so every time comparison in the pass sees the same instant.
    /// </summary>
    private DateTime _now;

    /// <summary>
    /// Successful transactions waiting for a WaitingPayment order with the same product id. They
    /// are added once per transaction Id and removed when an order consumes them.
    /// </summary>
    private List<BRIBEVEL.Modules.Iap.Transaction> _succeededTransactions = new List<BRIBEVEL.Modules.Iap.Transaction>();

    /// <summary>
    /// Lazily built copy of SkipDeliveryCosts, sorted by Start in descending order; setting
    /// SkipDeliveryCosts clears it so the next cost query sorts again.
    /// </summary>
    private List<SkipDeliveryCost> _sortedSkipDeliveryCosts = null;

    /// <summary>
    /// Optional; turns a product id into a buyable so that an order can be rebuilt when a purchase
    /// arrives with no waiting order.
    /// </summary>
    private Converter<string, IBuyable> _iapBuyableFactory;

    /// <summary>
    /// Payload dictionary passed to the Iap module. UpdateItems writes the restore nonce into it,
    /// so it must be set by Initialize first.
    /// </summary>
    private IDictionary<string, string> _iapPayload;

    private Overrides _overrides;

    /// <summary>
    /// OrderAdded and OrderFinished relay the buyer's OrderCollection events. SyncError fires when
    /// a purchase result matches no order and no subscription id. WillUpdateItems fires before a
    /// restore, and ItemsUpdated receives the error message from the item update event.
    /// </summary>
    public event Action<Order> OrderAdded;
    public event Action<Order> OrderFinished;
    public event Action SyncError;
    public event Action WillUpdateItems;
    public event Action<string> ItemsUpdated;

    private struct Overrides
    {
        public List<SkipDeliveryCost> SkipDeliveryCosts;
    }

    /// <summary>
    /// Store data for one buyable. The Nullable* and TimeSpanWrapper fields let Unity serialize
    /// optional values and are converted implicitly to and from the plain types.
    /// </summary>
    [Serializable]
    public struct BuyableInfo
    {
        [SerializeField]
        private NullableInt _softCurrencyCost;
        [SerializeField]
        private NullableInt _hardCurrencyCost;
        [SerializeField]
        private NullableBool _freeIap;
        [SerializeField]
        private NullableBool _tankTierPriceReduction;
        [SerializeField]
        private IapId _iapId;
        [SerializeField]
        private TimeSpanWrapper _deliveryTime;

        /// <summary>
        /// Any cost or flag passed as null stays absent, and an absent cost makes that currency
        /// unavailable in CanBuy.
        /// </summary>
        public BuyableInfo(int? softCurrencyCost, int? hardCurrencyCost, IapId iapId, TimeSpan deliveryTime, bool? tankTierPriceReduction, bool? freeIap)
        {
            _softCurrencyCost = softCurrencyCost;
            _hardCurrencyCost = hardCurrencyCost;
            _iapId = iapId;
            _deliveryTime = deliveryTime;
            _freeIap = freeIap;
            _tankTierPriceReduction = tankTierPriceReduction;
        }

        /// <summary>
        /// With the tier reduction flag set and a profile present, the stored cost is scaled by
        /// MaxTankTier / 5 and rounded; for example, cost 100 at max tier 3 gives factor 0.6 and
        /// returns 60. Without a stored cost, or without the flag or a profile, the stored value is
        /// returned unchanged.
        /// </summary>
        public int? SoftCurrencyCost
        {
            get
            {
                if (_softCurrencyCost.ToNullable().HasValue == false) return _softCurrencyCost;

                if (TankTierPriceReduction.HasValue &&
                    TankTierPriceReduction.Value &&
                    App.UserProfile != null)
                {
                    var factor = App.UserProfile.MaxTankTier / 5f;
                    return Mathf.RoundToInt(_softCurrencyCost.ToNullable().Value * factor);
                }

                return _softCurrencyCost;
            }
        }

        /// <summary>
        /// Scales the same way as SoftCurrencyCost: a stored 50 at max tier 2 gives factor 0.4 and
        /// returns 20.
        /// </summary>
        public int? HardCurrencyCost
        {
            get
            {
                if (_hardCurrencyCost.ToNullable().HasValue == false) return _hardCurrencyCost;

                if (TankTierPriceReduction.HasValue &&
                    TankTierPriceReduction.Value &&
                    App.UserProfile != null)
                {
                    var factor = App.UserProfile.MaxTankTier / 5f;
                    return Mathf.RoundToInt(_hardCurrencyCost.ToNullable().Value * factor);
                }

                return _hardCurrencyCost;
            }
        }

        public bool? TankTierPriceReduction
        {
            get
            {
                return _tankTierPriceReduction;
            }
        }

        public bool? FreeIap
        {
            get
            {
                return _freeIap;
            }
        }

        public IapId IapId
        {
            get { return _iapId; }
        }

        public TimeSpan DeliveryTime
        {
            get { return _deliveryTime; }
        }

        /// <summary>
        /// A zero delivery time makes the order auto-claim: when UpdateOrder reaches Delivered it
        /// calls ClaimOrder at once.
        /// </summary>
        public bool AutoClaim
        {
            get { return _deliveryTime == TimeSpan.Zero; }
        }

        public override string ToString()
        {
            return string.Format("{0} [SoftCurrencyCost={1}, HardCurrencyCost={2}, IapId={3}, DeliveryTime={4}, FreeIap={5}, TankTierPriceReduction={6}]", typeof(BuyableInfo), SoftCurrencyCost, HardCurrencyCost, IapId, DeliveryTime, FreeIap, TankTierPriceReduction);
        }
    }

    /// <summary>
    /// One tier of the skip price table: each second of remaining time above Start costs
    /// CostPerSecond.
    /// </summary>
    [Serializable]
    public struct SkipDeliveryCost
    {
        [SerializeField]
        private TimeSpanWrapper _start;
        [SerializeField]
        private float _costPerSecond;

        public SkipDeliveryCost(TimeSpan start, float costPerSecond)
        {
            _start = start;
            _costPerSecond = costPerSecond;
        }

        public TimeSpan Start
        {
            get { return _start; }
        }

        public float CostPerSecond
        {
            get { return _costPerSecond; }
        }
    }

    /// <summary>
    /// Unknown asks Buy and CanBuy to pick a currency with GetBestCurrencyForBuyable.
    /// </summary>
    public enum Currency
    {
        Unknown,
        Soft,
        Hard,
        Iap,
        FreeIap,
    }

    public enum OrderError
    {
        None,
        CurrencyNotAvailable,
        NotEnoughCurrency,
        NotAvailable,
        BuyerCantBuy,
        ClaimablePending,
        Canceled,
        AckMismatch
    }

    /// <summary>
    /// The states in lifecycle order. UpdateOrder moves an order forward one state at a time, and
    /// Claimed finishes the order's task.
    /// </summary>
    public enum OrderState
    {
        RequestAck,
        WaitingAck,
        RequestPayment,
        WaitingPayment,
        PendingDelivery,
        Delivered,
        Claimed
    }

    /// <summary>
    /// Carries an OrderError through the task fault mechanism; the message is just the error's
    /// name.
    /// </summary>
    public class OrderException : Exception
    {
        public readonly OrderError Error;

        public OrderException(OrderError error)
        {
            Error = error;
        }

        public override string Message
        {
            get
            {
                return Error.ToString();
            }
        }

        /// <summary>
        /// Lets an OrderException be used directly where an OrderError is expected.
        /// </summary>
        public static implicit operator OrderError(OrderException e)
        {
            return e.Error;
        }
    }

    /// <summary>
    /// Reads the override when one is set and falls back to the serialized list otherwise;
    /// assigning null removes the override. Any assignment clears the sorted cache.
    /// </summary>
    public List<SkipDeliveryCost> SkipDeliveryCosts
    {
        get
        {
            return _overrides.SkipDeliveryCosts ?? _skipDeliveryCosts;
        }
        set
        {
            _overrides.SkipDeliveryCosts = value;
            _sortedSkipDeliveryCosts = null;
        }
    }

    private void OnBuyerOrderAdded(Order order)
    {
        if (OrderAdded != null)
            OrderAdded(order);
    }

    private void OnBuyerOrderFinished(Order order)
    {
        if(OrderFinished != null)
            OrderFinished(order);
    }

    /// <summary>
    /// Returns an empty string instead of null when the Iap module has no price for the id.
    /// </summary>
    public string GetPrice(IapId iapId)
	{
        return BRIBEVEL.Modules.Iap.GetItemPrice(iapId) ?? string.Empty;
	}

    /// <summary>
    /// Finds the entry by comparing each IapId with the string, relying on IapId's comparison with
    /// strings.
    /// </summary>
    public IapId FindIapId(string id)
    {
        return _iapIds.FirstOrDefault(i => i == id);
    }

    public bool HasLoaded(string id)
    {
        // Returns true if the IapItem data required for purchasing has loaded
        return !String.IsNullOrEmpty(BRIBEVEL.Modules.Iap.GetItemPrice(id));
    }

    /// <summary>
    /// Can be called again to swap the buyer: handlers on the old buyer's order collection are
    /// removed before the new buyer's are added, so events are never relayed twice. Module events
    /// and Iap.Initialize run only on the first call, with empty product ids filtered out. The
    /// payload is sent to the module on every call. buyer must not be null.
    /// </summary>
    public void Initialize(IBuyer buyer, Dictionary<string, string> payload, IAcknowledger acknowledger, Converter<string, IBuyable> iapBuyableFactory = null)
    {
        if (_buyer != null)
        {
            _buyer.Orders.Added -= OnBuyerOrderAdded;
            _buyer.Orders.Finished -= OnBuyerOrderFinished;
        }

        _buyer = buyer;
        _buyer.Orders.Added += OnBuyerOrderAdded;
        _buyer.Orders.Finished += OnBuyerOrderFinished;
        _iapBuyableFactory = iapBuyableFactory;
        _acknowledger = acknowledger;

        if (!_initialized)
        {
            BRIBEVEL.Modules.Iap.InitializedEvent += IapInitializedEvent;
            BRIBEVEL.Modules.Iap.ItemUpdateEvent += IapItemUpdateEvent;
            BRIBEVEL.Modules.Iap.PurchaseEvent += IapPurchaseEvent;
            BRIBEVEL.Modules.Iap.SubscriptionUpdateEvent += IapSubscriptionUpdateEvent;
            BRIBEVEL.Modules.Iap.ConsumeEvent += IapConsumeEvent;

            var productIds = _iapIds.Select(id => id.ToString()).Where(id => !string.IsNullOrEmpty(id)).ToList();
            BRIBEVEL.Modules.Iap.Initialize(productIds, payload);

            _initialized = true;
        }

        _iapPayload = payload;
        BRIBEVEL.Modules.Iap.SetPayload(_iapPayload);

        _now = BRIBEVEL.AppDateTime.UtcNow;
    }

    public void ConsumeAllItems()
    {
        // Runs as a coroutine on this component, so it stops if the object is disabled or
        // destroyed.
        StartCoroutine(DoConsumeAllItems());
    }

    private void IapConsumeEvent(BRIBEVEL.Modules.Iap.ProductEvent ev)
    {
    }

    /// <summary>
    /// Consumes each registered product in turn, waiting up to two seconds of real time per
    /// product. The first ConsumeEvent ends the wait, because the handler does not look at which
    /// product it reports. The flag is an object so that the lambda and the loop share the same
    /// captured variable.
    /// </summary>
    private IEnumerator DoConsumeAllItems()
    {
        var ids = _iapIds.Select(id => id.ToString()).Where(id => !string.IsNullOrEmpty(id)).ToList();

        foreach (var id in ids)
        {
            var waiting = (object)true;

            Action<BRIBEVEL.Modules.Iap.ProductEvent> waitConsume = (ev) =>
            {
                waiting = false;
            };

            BRIBEVEL.Modules.Iap.ConsumeEvent += waitConsume;
            BRIBEVEL.Modules.Iap.ConsumeItem(id);

            var start = Time.realtimeSinceStartup;
            while ((bool)waiting && (Time.realtimeSinceStartup - start) < 2.0f)
                yield return null;

            BRIBEVEL.Modules.Iap.ConsumeEvent -= waitConsume;
        }
    }

    /// <summary>
    /// Listeners of WillUpdateItems are called before the payload changes and the module update is
    /// started.
    /// </summary>
    public void UpdateItems()
    {
        if (WillUpdateItems != null)
            WillUpdateItems();

        // The Apple sandbox server is very stupid and can return the same
        // receipt for two restores, which then fails validation on the server
        // due to the used flag already being set (Error 21006).
        //
        // because I'm a bad person I'll just put a nonce in the payload
        // which is what tries to be validated, and that will always be different
        var nonce = PlayerPrefs.GetInt("RestoreNonce", 0) + 1;
        // The counter is saved in PlayerPrefs, so the nonce keeps growing across sessions; a first
        // call stores 1.
        _iapPayload["RestoreNonce"] = nonce.ToString();
        BRIBEVEL.Modules.Iap.SetPayload(_iapPayload);
        PlayerPrefs.SetInt("RestoreNonce", nonce);
        PlayerPrefs.Save();

        BRIBEVEL.Modules.Iap.UpdateItems();
    }

    /// <summary>
    /// Undoes the Iap module subscriptions made in Initialize, so the static events keep no
    /// reference to a destroyed store.
    /// </summary>
    private void OnDestroy()
    {
        BRIBEVEL.Modules.Iap.InitializedEvent -= IapInitializedEvent;
        BRIBEVEL.Modules.Iap.ItemUpdateEvent -= IapItemUpdateEvent;
        BRIBEVEL.Modules.Iap.PurchaseEvent -= IapPurchaseEvent;
        BRIBEVEL.Modules.Iap.SubscriptionUpdateEvent -= IapSubscriptionUpdateEvent;
        BRIBEVEL.Modules.Iap.ConsumeEvent -= IapConsumeEvent;
    }

    /// <summary>
    /// Rebuilds an Iap order straight in WaitingPayment, skipping acknowledgement and payment
    /// requests, because the purchase has already been made. It returns null when there is no
    /// factory or the factory returns no buyable.
    /// </summary>
    private Order CreateOrderForProductId(string productId)
    {
        if (_iapBuyableFactory == null) return null;
        var product = _iapBuyableFactory(productId);
        if (product == null) return null;

        var order = new Order(product, Currency.Iap);
        order.WaitPayment();

        _buyer.Orders.Add(order);
        return order;
    }

    /// <summary>
    /// On failure nothing changes, so _ready stays false and Iap purchases remain unavailable.
    /// </summary>
    private void IapInitializedEvent(BRIBEVEL.Modules.Iap.IapEvent ev)
    {
		if (!ev.Success)
		{
            Debug.LogError("Iap failed to initialize");
            return;
        }

        _ready = BRIBEVEL.Modules.Iap.CanMakePayments;
        // Starts an item update as soon as the module is ready, which later raises ItemsUpdated.
        BRIBEVEL.Modules.Iap.UpdateItems();
    }

    private bool CanMakePayments
    {
        get { return _ready; }
    }

    private void IapItemUpdateEvent(BRIBEVEL.Modules.Iap.IapEvent ev)
    {
        if (ItemsUpdated != null)
        {
            ItemsUpdated(ev.ErrorMessage);
        }
    }

    /// <summary>
    /// Never settles an order directly. A successful transaction is stored in
    /// _succeededTransactions, and UpdateOrder in WaitingPayment later pays with it. A failed one
    /// faults the waiting order for that product.
    /// </summary>
    private void IapPurchaseEvent(BRIBEVEL.Modules.Iap.Transaction transaction)
    {
        if (transaction.Success)
        {
            var iapId = _iapIds.Find(id => id == transaction.ProductSku);
            // The condition relies on IapId's conversion to bool, which also covers a failed Find.
            if (iapId && iapId.Type == IapId.IapType.Consumable)
            {
                BRIBEVEL.Modules.Iap.ConsumeItem(transaction.ProductSku);
            }

            // find the order that's waiting to fulfill this purchase
            var order = _buyer.Orders.FirstOrDefault(o => o.State == OrderState.WaitingPayment &&
                                                    GetBuyableInfo(o.Buyable).IapId == transaction.ProductSku);

            // It's possible that the order didn't get stored in local data (shouldn't
            // happen, but can if the app is forcibly killed before being written),
            // so we essentially need to reconstruct the order object for deliverance.
            if (order == null)
                order = CreateOrderForProductId(transaction.ProductSku);

            // if we couldn't reconstruct it, report an error
            // unless it's a subscription item, which isn't in the store
            if (order == null)
            {
                var subscriptionIapId = _iapIds.Find(id => id == transaction.ProductSku && id.Type == IapId.IapType.Subscription);
                if (subscriptionIapId == null)
                {
                    if (SyncError != null)
                        SyncError();
                }

                return;
            }
            else
            {
                // Stored only once per transaction Id, so a repeated event cannot pay two orders.
                if (_succeededTransactions.Find(s => s.Id == transaction.Id) == null)
                    _succeededTransactions.Add(transaction);
            }
        }
        else
        {
            var order = _buyer.Orders.FirstOrDefault(o => o.State == OrderState.WaitingPayment &&
                                                           GetBuyableInfo(o.Buyable).IapId == transaction.ProductSku);

            // if there's indeed an order for to this transaction and it failed,
            // report an error
            if (order != null)
            {
                Debug.Log("IapPurchaseFail " + transaction.ErrorMessage);

                // A user cancel becomes Canceled; every other failure is reported as
                // CurrencyNotAvailable.
                if (transaction.Error == BRIBEVEL.Modules.Iap.TransactionError.Cancel)
                    order.Fault(OrderError.Canceled);
                else
                    order.Fault(OrderError.CurrencyNotAvailable);

                // A failure for a product whose price never loaded starts a fresh product query,
                // so a later attempt can find it.
                if (!HasLoaded(transaction.ProductSku))
                    BRIBEVEL.Modules.Iap.UpdateProducts();
            }
            else
            {
                var subscriptionIapId = _iapIds.Find(id => id == transaction.ProductSku && id.Type == IapId.IapType.Subscription);
                if (subscriptionIapId == null)
                {
                    if (SyncError != null)
                        SyncError();
                }
            }
            // no order and we didnt find iap? trigger error ... but not for subscription items
        }
    }

    private void IapSubscriptionUpdateEvent(BRIBEVEL.Modules.Iap.SubscriptionEvent ev)
    {
    }

    /// <summary>
    /// Once a buyer is set, runs every frame: advances each order, then drops finished ones.
    /// Removal happens after the loop, so the set is not changed while it is enumerated.
    /// </summary>
    private void Update()
    {
        if (_buyer == null)
        {
            return;
        }

        _now = AppDateTime.UtcNow;

        foreach (var order in _buyer.Orders)
        {
            UpdateOrder(order);
        }

        _buyer.Orders.RemoveFinished();

        UpdateCoupons();
    }

    /// <summary>
    /// Replaces an expired coupon with the next valid one from the pending queue; the result is
    /// null if the queue gives back nothing of the coupon item type.
    /// </summary>
    private void UpdateCoupons()
    {
        if (_buyer.DiscountCoupon != null &&
            _now > _buyer.DiscountCoupon.ExpireTime &&
            _buyer.PendingDiscountCoupons != null)
        {
            _buyer.DiscountCoupon = _buyer.PendingDiscountCoupons.DequeNextValid(_now, _buyer.DiscountCoupon) as DiscountCouponData.Item;
        }
    }

    /// <summary>
    /// Moves one order forward from its current state. Each transition calls UpdateOrder again, so
    /// an order can pass several states in one frame: a soft-currency order with no acknowledgement
    /// and zero delivery time goes from RequestAck through payment and delivery to Claimed in a
    /// single call. Claimed and faulted orders hit no case, which ends the recursion.
    /// </summary>
    private void UpdateOrder(Order order)
    {
        var storeInfo = GetBuyableInfo(order.Buyable);

        switch (order.State)
        {
            case OrderState.RequestAck:
                var needsAck = NeedAck(order.Buyable);

                if (needsAck)
                {
                    // NeedAck returned true only for an IAckable, so the cast holds here.
                    _acknowledger.Ack(order, (IAckable)order.Buyable);
                    order.WaitAck();
                }
                else
                {
                    order.RequestPayment();
                }

                UpdateOrder(order);
                break;

            case OrderState.WaitingAck:

                // Polled every frame until the acknowledger sets Acked; there is no timeout.
                var ackable = (IAckable)order.Buyable;

                if (ackable.Acked)
                {
                    order.RequestPayment();
                }

                break;

            case OrderState.RequestPayment:
                // Checks are repeated at payment time, because currency, limits and pending orders
                // may have changed since Buy.
                var rpError = CanBuy(order.Buyable, order.Currency);

                if (rpError == OrderError.None)
                {
                    if (order.Currency == Currency.Iap)
                    {
                        // get the IapId directly, NOT transaction.ProductSku
                        // because iap id's can be renamed per platform but
                        // GetBuyableInfo returns the corrected id.
                        if (storeInfo.IapId.Type == IapId.IapType.Subscription)
                            BRIBEVEL.Modules.Iap.BuySubscription(
                                storeInfo.IapId, 
                                string.IsNullOrEmpty(order.Placement) ? string.Empty : order.Placement
                            );
                        else
                            BRIBEVEL.Modules.Iap.Buy(
                                storeInfo.IapId, 
                                string.IsNullOrEmpty(order.Placement) ? string.Empty : order.Placement,
                                1,
                                GetAnalyticsData(order.Buyable)
                            );
                    }

                    // Every currency passes through WaitingPayment. Only Iap orders wait there;
                    // the others are paid on the recursive call.
                    order.WaitPayment();
                    UpdateOrder(order);
                }
                else
                {
                    order.Fault(rpError);
                }
                break;

            case OrderState.WaitingPayment:

                bool paid = false;

                switch (order.Currency)
                {
                    case Currency.Soft:

                        // The cost is read again here. CanBuy confirmed it exists for this
                        // currency, and with tier reduction it reflects the current max tier.
                        _buyer.SoftCurrency -= storeInfo.SoftCurrencyCost.Value;
                        paid = true;
                        break;

                    case Currency.Hard:

                        _buyer.HardCurrency -= storeInfo.HardCurrencyCost.Value;
                        paid = true;
                        break;

                    case Currency.Iap:

                        if (_succeededTransactions.Count > 0)
                        {
                            // Takes the first stored transaction for this order's product. Any
                            // waiting order for that product can use it, not only the order found
                            // in IapPurchaseEvent.
                            var transaction = _succeededTransactions.Find(s => s.ProductSku == (string)storeInfo.IapId);

                            if (transaction != null)
                            {
                                _succeededTransactions.Remove(transaction);

                                paid = true;
                            }
                        }
                        break;
                    case Currency.FreeIap:
                        paid = true;
                        break;
                }

                if (paid)
                {
                    // Both the VIP and non-VIP times start from the same instant.
                    // CalculateDeliverTimeVip shortens only the first, and the second is kept as
                    // DeliverTimeNoVip.
                    var deliverOriginal = _now + storeInfo.DeliveryTime;
                    var deliverTimeNoVip = deliverOriginal;
                    var deliverAt = CalculateDeliverTimeVip(deliverOriginal, deliverTimeNoVip, _now);

                    order.Buy(_now, deliverAt, deliverOriginal);
                    UpdateOrder(order);
                }

                break;

            case OrderState.PendingDelivery:

                // DeliverTime was set when the order was bought, so it is present in this state.
                if (_now >= order.DeliverTime.Value)
                {
                    order.Deliver();
                    UpdateOrder(order);
                }

                // An order using a coupon ends the coupon now, and UpdateCoupons moves to the next
                // one on the following frame.
                if (_buyer.DiscountCoupon != null &&
                    order.Couponified)
                {
                    _buyer.DiscountCoupon.ExpireTime = _now;
                }

                break;

            case OrderState.Delivered:

                if (storeInfo.AutoClaim)
                {
                    ClaimOrder(order);
                }

                break;
        }
    }

    /// <summary>
    /// Only remote offers are tagged for analytics; other buyables send null.
    /// </summary>
    private static Dictionary<string, string> GetAnalyticsData(IBuyable buyable)
    {
        if (buyable is RemoteOfferData.Item)
        {
            return new Dictionary<string, string> { { "offer", "true" } };
        }

        return null;
    }

    /// <summary>
    /// Divides the non-VIP duration by the profile's speed multiplier. For example, a 2-hour
    /// delivery with multiplier 2 ends 1 hour after boughtTime. App.UserProfile must exist.
    /// Profiles without VIP get deliverOriginal unchanged.
    /// </summary>
    public static DateTime CalculateDeliverTimeVip(DateTime deliverOriginal, DateTime deliverTimeNoVip, DateTime boughtTime)
    {
        // VIP
        if (App.UserProfile.HasVip == false) return deliverOriginal;

        var noVipDuration = deliverTimeNoVip - boughtTime;
        var vipDuration = TimeSpan.FromDays(noVipDuration.TotalDays / App.UserProfileData.UpgradeSpeedMultiplier);
        return boughtTime + vipDuration;
    }

    /// <summary>
    /// Full non-VIP duration from purchase, clamped at zero; an order with DeliverTimeNoVip set
    /// must also have BoughtTime.
    /// </summary>
    public TimeSpan GetOrderNoVipDeliveryTime(Order order)
    {
        if (order.DeliverTimeNoVip == null)
            return TimeSpan.Zero;

        var timespan = order.DeliverTimeNoVip.Value - order.BoughtTime.Value;
        if (timespan < TimeSpan.Zero) timespan = TimeSpan.Zero;
        return timespan;
    }

    /// <summary>
    /// Time left until delivery, measured from the cached _now and clamped at zero; zero also when
    /// the order has no delivery time.
    /// </summary>
    public TimeSpan GetOrderRemainingTime(Order order)
    {
        if (order.DeliverTime == null)
            return TimeSpan.Zero;

        var timespan = order.DeliverTime.Value - _now;
        if (timespan < TimeSpan.Zero) timespan = TimeSpan.Zero;
        return timespan;
    }

    public TimeSpan GetOrderRemainingTimeNoVip(Order order)
    {
        if (order.DeliverTimeNoVip == null)
            return TimeSpan.Zero;

        var timespan = order.DeliverTimeNoVip.Value - _now;
        if (timespan < TimeSpan.Zero) timespan = TimeSpan.Zero;
        return timespan;
    }

    /// <summary>
    /// Charges the remaining time tier by tier from the highest Start down, then rounds up. With
    /// tiers (1 h, 0.01/s) and (0, 0.02/s) and 90 minutes left: 1800 s above 1 h cost 18, the last
    /// 3600 s cost 72, total 90. VIP profiles with 180 seconds or less left, or no valid app or
    /// profile, pay 0.
    /// </summary>
    public int GetSkipDeliveryCost(TimeSpan remainingTime)
    {
        var cost = 0.0f;

        if (_sortedSkipDeliveryCosts == null)
        {
            _sortedSkipDeliveryCosts = new List<SkipDeliveryCost>(SkipDeliveryCosts);
            _sortedSkipDeliveryCosts.Sort((x, y) => y.Start.CompareTo(x.Start));
        }

        if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            // VIP
            if (App.UserProfile.HasVip == false || remainingTime.TotalSeconds > 180)
            {
                foreach (var skip in _sortedSkipDeliveryCosts)
                {
                    // The comparison is strict, so time exactly at a tier's Start adds nothing for
                    // that tier.
                    if (remainingTime > skip.Start)
                    {
                        var duration = remainingTime - skip.Start;
                        cost += (float)duration.TotalSeconds * skip.CostPerSecond;

                        remainingTime = skip.Start;
                    }
                }
            }
        }

        return Mathf.CeilToInt(cost);
    }

    /// <summary>
    /// Returns 0 once delivered, the skip price while a delivery time exists (0 for the free
    /// upgrade part), and null when there is no delivery time yet.
    /// </summary>
    public int? GetOrderClaimCost(Order order)
    {
        if (order.State == OrderState.Delivered)
        {
            return 0;
        }
        else if (order.DeliverTime.HasValue)
        {
            if (order.Buyable is TankData.Item.BuyablePartUpgrade)
            {
                if( ((TankData.Item.BuyablePartUpgrade)order.Buyable).PartUpgrade.UniqueId.Equals(_freeUpgradeId) )
                {
                    return 0;
                }
            }

            return GetSkipDeliveryCost(GetOrderRemainingTime(order));
        }

        return null;
    }

    /// <summary>
    /// A pending order can be claimed early only when a claim cost exists and the buyer holds at
    /// least that much hard currency.
    /// </summary>
    public bool CanClaimOrder(Order order)
    {
        if (order.State == OrderState.Delivered)
        {
            return true;
        }
        else if (order.State == OrderState.PendingDelivery)
        {
            var previewClaimed = GetOrderClaimCost(order);
            if (previewClaimed == null) return false;

            if (_buyer.HardCurrency < previewClaimed.Value) return false;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Skips any remaining wait by paying the hard-currency claim cost, then hands the buyable to
    /// the buyer and marks the order Claimed, which finishes its task. It returns false without
    /// side effects when CanClaimOrder refuses.
    /// </summary>
    public bool ClaimOrder(Order order)
    {
        if (!CanClaimOrder(order)) return false;

        if (order.State == OrderState.PendingDelivery)
        {
            _buyer.HardCurrency -= GetOrderClaimCost(order).Value;

            order.Deliver();
            UpdateOrder(order);
        }

        // count this purchase in the player's accounting before we
        // toss the order into the claimed bin
        if (order.Buyable as IBuyableLimit != null)
        {
            var buyable = (IBuyableLimit) order.Buyable;
            var lastCount = 0;
            // TryGetValue leaves 0 for a buyable never bought, so the first claim stores 1.
            _buyer.PurchaseCounts.TryGetValue(buyable.PurchaseId, out lastCount);
            _buyer.PurchaseCounts[buyable.PurchaseId] = lastCount + 1;
        }

        _buyer.Buy(order.Buyable);

        order.Claim(_now);
        UpdateOrder(order);

        return true;
    }

    /// <summary>
    /// Uses the collection's claimable comparer, so orders for different buyables that grant an
    /// equal claimable are included.
    /// </summary>
    public IEnumerable<Order> GetOrdersForBuyable(IBuyable buyable)
    {
        return _buyer.Orders.WhichContainsAnyClaimables(buyable.Claimables);
    }

    /// <summary>
    /// Preference order is Iap, then hard, then soft, then free; a buyable priced in both hard and
    /// soft currency is bought with hard.
    /// </summary>
    public Currency GetBestCurrencyForBuyable(IBuyable buyable)
    {
        var storeInfo = GetBuyableInfo(buyable);

        if (storeInfo.IapId != null)
            return Currency.Iap;

        if (storeInfo.HardCurrencyCost != null)
            return Currency.Hard;

        if (storeInfo.SoftCurrencyCost != null)
            return Currency.Soft;

        if (storeInfo.FreeIap != null)
            return Currency.FreeIap;

        return Currency.Unknown;
    }

    public BuyableInfo GetBuyableInfo(IBuyable buyable)
    {
        var info = _buyer.GetBuyableInfo(buyable);
        return info;
    }

    /// <summary>
    /// Can go negative if the count exceeds the limit; CanBuy treats any value of 0 or below as
    /// sold out.
    /// </summary>
    public int GetBuyableRemainingPurchases(IBuyableLimit buyableLimit)
    {
        int value = 0;
        _buyer.PurchaseCounts.TryGetValue(buyableLimit.PurchaseId, out value);
        return buyableLimit.MaxPurchases - value;
    }

    public bool NeedAck(IBuyable buyable)
    {
        var ackable = buyable as IAckable;
        return ackable != null && ackable.Acked == false;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: automatic currency choice, date
    /// window, purchase limit, the buyer's own rule, other pending orders that share claimables,
    /// and finally the chosen currency's price and balance. Orders holding this same buyable
    /// instance are excluded from the pending check, so an order in RequestPayment is not blocked
    /// by itself.
    /// </summary>
    public OrderError CanBuy(IBuyable buyable, Currency currency = Currency.Unknown)
    {
        // override property for auto currency we guess below
        bool overrideCurrency = currency == Currency.Unknown;
        if (overrideCurrency)
        {
            currency = GetBestCurrencyForBuyable(buyable);
            if (currency == Currency.Unknown)
                return OrderError.CurrencyNotAvailable;
        }

        var dated = buyable as IBuyableDateRange;
        if (dated != null)
        {
            if ((dated.Start != null && _now < dated.Start.GetValueOrDefault()) ||
                (dated.End != null && _now > dated.End.GetValueOrDefault()))
                return OrderError.NotAvailable;
        }

        var limited = buyable as IBuyableLimit;
        if (limited != null)
        {
            if (GetBuyableRemainingPurchases(limited) <= 0)
                return OrderError.NotAvailable;
        }

        if (!_buyer.CanBuy(buyable))
            return OrderError.BuyerCantBuy;

        var ordersForBuyable = GetOrdersForBuyable(buyable)
            .Where(o => o.Buyable != buyable);

        if (ordersForBuyable.Any())
            return OrderError.ClaimablePending;

        var storeInfo = GetBuyableInfo(buyable);

        switch (currency)
        {
            case Currency.Soft:
                if (storeInfo.SoftCurrencyCost.HasValue == false)
                    return OrderError.CurrencyNotAvailable;
                if (storeInfo.SoftCurrencyCost != null &&
                    _buyer.SoftCurrency < storeInfo.SoftCurrencyCost.GetValueOrDefault())
                    return OrderError.NotEnoughCurrency;
                break;

            case Currency.Hard:
                if (storeInfo.HardCurrencyCost.HasValue == false)
                    return OrderError.CurrencyNotAvailable;
                if (storeInfo.HardCurrencyCost != null &&
                    _buyer.HardCurrency < storeInfo.HardCurrencyCost.GetValueOrDefault())
                    return OrderError.NotEnoughCurrency;
                break;

            case Currency.Iap:
                // The product must be registered on this store and the module must be able to take
                // payments.
                if (_iapIds.Find(id => id == storeInfo.IapId) == null)
                    return OrderError.CurrencyNotAvailable;

                if (CanMakePayments == false)
                    return OrderError.CurrencyNotAvailable;
                break;

            case Currency.FreeIap:
                if (storeInfo.FreeIap.HasValue == false)
                    return OrderError.CurrencyNotAvailable;
                break;
        }

        return OrderError.None;
    }

    /// <summary>
    /// Public form that discards the chosen currency and reports only whether a discount replaced
    /// the buyable.
    /// </summary>
    public bool Couponfy(ref IBuyable buyable)
    {
        var currency = Currency.Unknown;
        return Couponfy(ref buyable, ref currency);
    }

    /// <summary>
    /// Only VIP buyers with a current coupon get a discount. On success the buyable is replaced and
    /// the currency is reset to the discounted item's best currency, overriding any currency the
    /// caller chose.
    /// </summary>
    private bool Couponfy(ref IBuyable buyable, ref Currency currency)
    {
        if (_buyer.HasVip == false) return false;

        if (_buyer.DiscountCoupon != null && buyable != null)
        {
            IBuyable discount;
            if (_buyer.DiscountCoupon.Couponfy(buyable, out discount))
            {
                buyable = discount;
                currency = GetBestCurrencyForBuyable(discount);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Creates and queues the order only, without checking CanBuy. Validation, payment and delivery
    /// happen in later Update frames, and the caller can follow progress with WaitState or
    /// WaitBought on the returned order.
    /// </summary>
    public Order Buy(IBuyable buyable, Currency currency = Currency.Unknown, string placement = null)
    {
        Couponfy(ref buyable, ref currency);

        if (currency == Currency.Unknown)
            currency = GetBestCurrencyForBuyable(buyable);

        var order = new Order(buyable, currency, placement);
        _buyer.Orders.Add(order);
        return order;
    }

    public interface IBuyable
    {
        IEnumerable<IClaimable> Claimables { get; }
        BuyableInfo BaseStoreInfo { get; }
    }

    public interface IClaimable
    {
    }

    public interface INamed
    {
        string Name { get; }
    }

    public interface IBuyableLimit
    {
        UniqueId PurchaseId { get; }
        int MaxPurchases { get; }
    }

    public interface IBuyableDateRange
    {
        DateTime? Start { get; }
        DateTime? End { get; }
    }

    public interface ICouponifiable : IBuyable
    {
        bool Couponified { get; }
    }

    public interface ICouponizer
    {
        bool Couponfy(IBuyable original, out IBuyable discount);
    }

    public interface IExpirableCoupon
    {
        DateTime ExpireTime { get; set; }
        TimeSpan Duration { get; }
    }

    public interface IAckable
    {
        bool Acked { get; set; }
    }

    public interface IAcknowledger
    {
        void Ack(Order order, IAckable ackable);
    }

    /// <summary>
    /// The player side of the store: balances, VIP state, coupons, orders and purchase counts. It
    /// also has the final say on pricing and eligibility through GetBuyableInfo and CanBuy.
    /// </summary>
    public interface IBuyer
    {
        UniqueId Id { get; }
        int SoftCurrency { get; set; }
        int HardCurrency { get; set; }
        bool HasVip { get; }

        DiscountCouponData.Item DiscountCoupon { get; set; }
        ExpirableCouponQueue PendingDiscountCoupons { get; set; }

        OrderCollection Orders { get; }

        BuyableInfo GetBuyableInfo(IBuyable buyable);
        void Buy(IBuyable buyable);
        bool CanBuy(IBuyable buyable);

        Dictionary<UniqueId, int> PurchaseCounts { get; }
    }

    /// <summary>
    /// A task whose state is changed only through the transition methods below. Reaching Claimed
    /// completes the task, and Fault ends it with an OrderException.
    /// </summary>
    public class Order : Framework.Task, IUniquelyIdentifiable, IUniquelyIdentified
    {
        private OrderState _state;

        private DateTime? _boughtTime;
        private DateTime? _deliverTime;
        private DateTime? _deliverTimeNoVip;
        private DateTime? _claimedTime;

        private Action<Order> _stateChanged;

        public Order(IBuyable buyable, Currency currency, string placement = null)
        {
            this.Buyable = buyable;
            this.Currency = currency;
            _state = OrderState.RequestAck;
            this.Placement = placement;
        }

        // for loading orders into a buyer
        public Order(IBuyable buyable, DateTime deliverTime, DateTime deliverTimeNoVip, DateTime boughtTime, DateTime? claimedTime)
        {
            this.Buyable = buyable;
            this.Currency = Store.Currency.Unknown;
            _state = OrderState.PendingDelivery;
            _deliverTime = deliverTime;
            _deliverTimeNoVip = deliverTimeNoVip;
            _boughtTime = boughtTime;
            _claimedTime = claimedTime;
        }

        public UniqueId UniqueId { get; set; }

        public bool Couponified
        {
            get
            {
                return Buyable is ICouponifiable ? ((ICouponifiable)Buyable).Couponified : false;
            }
        }

        public Order OnStateChanged(Action<Order> action)
        {
            _stateChanged += action;
            return this;
        }

        /// <summary>
        /// Listeners are called only on a real change. On Claimed they are dropped after their last
        /// call and the task is finished.
        /// </summary>
        public OrderState State
        {
            get { return _state; }
            private set
            {
                if (value == _state) return;
                _state = value;

                if (_stateChanged != null)
                    _stateChanged(this);

                if (!IsFinished && State == OrderState.Claimed)
                {
                    _stateChanged = null;
                    Finish(true);
                }
            }
        }

        /// <summary>
        /// State listeners are dropped first, so a fault is seen only through the task's finish
        /// handling, which WaitTask also subscribes to.
        /// </summary>
        public void Fault(OrderError error)
        {
            _stateChanged = null;
            Throw(new OrderException(error));
        }

        public void WaitAck() { State = OrderState.WaitingAck; }

        public void RequestPayment() { State = OrderState.RequestPayment; }

        public void WaitPayment() { State = OrderState.WaitingPayment; }

        /// <summary>
        /// BoughtTime and DeliverTimeNoVip can be set only once, and a second call throws
        /// InvalidOperationException. DeliverTime alone can be replaced.
        /// </summary>
        public void Buy(DateTime now, DateTime deliverAt, DateTime deliverNoVipAt)
        {
            BoughtTime = now;
            DeliverTime = deliverAt;
            DeliverTimeNoVip = deliverNoVipAt;
            State = OrderState.PendingDelivery;
        }

        public void Deliver() { State = OrderState.Delivered; }

        public void Claim(DateTime now)
        {
            ClaimedTime = now;
            State = OrderState.Claimed;
        }

        public WaitTask WaitBought()
        {
            return WaitState(OrderState.PendingDelivery);
        }

        public WaitTask WaitState(OrderState state)
        {
            return new WaitTask(this, state);
        }

        public Currency Currency { get; private set; }
        public IBuyable Buyable { get; private set; }
        public string Placement { get; private set; }

        public DateTime? BoughtTime
        {
            get { return _boughtTime; }
            set
            {
                if (_boughtTime != null)
                    throw new InvalidOperationException("Can't change bought time");
                _boughtTime = value;
            }
        }

        public DateTime? DeliverTime
        {
            get { return _deliverTime; }
            set
            {
                _deliverTime = value;
            }
        }

        public DateTime? DeliverTimeNoVip
        {
            get { return _deliverTimeNoVip; }
            set
            {
                if (_deliverTimeNoVip != null)
                    throw new InvalidOperationException("Can't change deliver time");
                _deliverTimeNoVip = value;
            }
        }

        public DateTime? ClaimedTime
        {
            get { return _claimedTime; }
            set
            {
                if (_claimedTime != null)
                    throw new InvalidOperationException("Can't change claimed time");
                _claimedTime = value;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} [Buyable={1}, State={2}, Exception={3}, UniqueId={4}]", typeof(Order), Buyable, State, Exception != null ? Exception.Message : String.Empty, UniqueId);
        }

        /// <summary>
        /// OrderException faults return false here; every other exception is decided by the base
        /// task.
        /// </summary>
        protected override bool ShouldObserveException(Exception e)
        {
            if (e is Store.OrderException)
            {
                return false;
            }

            return base.ShouldObserveException(e);
        }

        protected override void Dispose(bool disposing)
        {
            _stateChanged = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Completes when the order reaches the given state or finishes without a fault, and faults
        /// with the order's exception otherwise. A task created after the order is already in that
        /// state or finished settles in the constructor.
        /// </summary>
        public class WaitTask : Framework.Task
        {
            public WaitTask(Order order, OrderState state)
            {
                Order = order;

                if (Order.IsFaulted)
                {
                    Fault(Order.Exception);
                    return;
                }
                else if (Order.IsFinished || Order.State == state)
                {
                    Complete();
                    return;
                }

                // The state handler covers reaching the target; the finish handler covers an order
                // that ends without passing through it, such as a fault or a Claimed order awaited
                // at an earlier state.
                Order.OnStateChanged(o =>
                {
                    if (!IsFinished && o.State == state)
                        Complete();
                });

                Order.OnFinished<Order>(o =>
                {
                    if (o.IsFaulted)
                        Fault(o.Exception);
                    else if (!IsFinished)
                        Complete();
                });
            }

            public Order Order { get; private set; }

            private void Complete()
            {
                Finish(true);
            }

            private void Fault(Exception e)
            {
                Throw(e);
            }

            protected override bool ShouldObserveException(Exception e)
            {
                if (e is Store.OrderException)
                {
                    return false;
                }

                return base.ShouldObserveException(e);
            }
        }
    }

    /// <summary>
    /// A set of orders with no duplicates, relaying each order's state changes and finish. Every
    /// removal path disposes the order before raising Removed.
    /// </summary>
    public class OrderCollection : ICollection<Order>
    {
        private HashSet<Order> _orders;
        private IEqualityComparer<IClaimable> _claimableComparer;

        public event Action<Order> Added;
        public event Action<Order> Removed;
        public event Action<Order> StateChanged;
        public event Action<Order> Finished;

        public OrderCollection(IEqualityComparer<IClaimable> claimableComparer)
        {
            _claimableComparer = claimableComparer;
            _orders = new HashSet<Order>();
        }

        /// <summary>
        /// Returns false and raises nothing when the order is already present, so handlers are
        /// never attached twice.
        /// </summary>
        public bool Add(Order order)
        {
            if (_orders.Add(order) == false) return false;

            order.OnStateChanged(OnOrderStatusChanged);
            order.OnFinished<Order>(OnOrderFinished);

            if (Added != null)
                Added(order);

            return true;
        }

        private void OnOrderFinished(Order order)
        {
            if (Finished != null)
            {
                Finished(order);
            }
        }

        /// <summary>
        /// Runs the removal side effects inside the HashSet predicate, so each removed order is
        /// disposed and announced as it is taken out.
        /// </summary>
        public int RemoveWhere(Predicate<Order> predicate)
        {
            return _orders.RemoveWhere(o =>
            {
                var remove = predicate(o);
                if (remove) OnRemoved(o);
                return remove;
            });
        }

        public void RemoveFinished()
        {
            RemoveWhere(o => o.IsFinished);
        }

        public void Clear()
        {
            _orders.RemoveWhere(o =>
            {
                OnRemoved(o);
                return true;
            });
        }

        public bool Contains(Order order)
        {
            return _orders.Contains(order);
        }

        public IEnumerable<Order> WhichContainsAnyClaimables(IEnumerable<IClaimable> claimables)
        {
            var testSet = new HashSet<IClaimable>(claimables, _claimableComparer);
            return _orders.Where(o => testSet.Overlaps(o.Buyable.Claimables));
        }

        public IEnumerable<Order> WhichContainsAnyClaimablesOfType<T>()
        {
            return _orders.Select(o =>
                o.Buyable.Claimables.OfType<T>().Count() > 0 ? o : null
            );
        }

        /// <summary>
        /// Requires the claimable set to equal the order's claimables under the comparer, not just
        /// contain them.
        /// </summary>
        public IEnumerable<Order> WhichContainsAllClaimables(IEnumerable<IClaimable> claimables)
        {
            var testSet = new HashSet<IClaimable>(claimables, _claimableComparer);
            return _orders.Where(o => testSet.SetEquals(o.Buyable.Claimables));
        }

        public void CopyTo(Order[] array, int arrayIndex)
        {
            _orders.CopyTo(array, arrayIndex);
        }

        public bool Remove(Order order)
        {
            if (_orders.Remove(order) == false) return false;

            OnRemoved(order);

            return true;
        }

        public int Count
        {
            get { return _orders.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<Order> GetEnumerator()
        {
            return _orders.GetEnumerator();
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", typeof(OrderCollection), string.Join(",", _orders.Select(o => o.ToString()).ToArray()));
        }

        /// <summary>
        /// Explicit ICollection form that hides the bool result of the public Add.
        /// </summary>
        void ICollection<Order>.Add(Order order)
        {
            Add(order);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void OnOrderStatusChanged(Order order)
        {
            if (StateChanged != null)
                StateChanged(order);
        }

        /// <summary>
        /// Disposing clears the order's state listeners before Removed listeners are told.
        /// </summary>
        private void OnRemoved(Order order)
        {
            order.Dispose();

            if (Removed != null)
                Removed(order);
        }
    }
}
