/*
 * Shows one remote special offer at a time as a button with a popup, picking the buyable offer
 * with the lowest Priority. The chosen offer runs as a task that loads the prefabs, wires the
 * click, accept and dismiss events, and stays alive while the store still allows buying. When that
 * task ends without fault, OffersRefreshed runs again to pick the next offer. An OffersRefreshed
 * event or destruction disposes the current task through ClearOffer.
 */
using Framework;
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Manager of special offers.
/// </summary>
public class SpecialOfferController : MonoBehaviour
{
    [SerializeField]
    private Transform _buttonParent;

    [SerializeField]
    private Transform _popUpParent;

    /// <summary>
    /// Holds the running LoadOffer task; null when no offer is shown.
    /// </summary>
    private Task _loadOfferTask;

    #region MonoBehaviour

    /// <summary>
    /// Awake this instance.
    /// </summary>
    private void Awake()
    {
        App.RemoteOffersManager.OffersRefreshed += OffersRefreshed;
    }

    /// <summary>
    /// Start this instance.
    /// </summary>
    private void Start()
    {
        // Runs once at start so offers that are already available are shown before any refresh
        // event fires.
        OffersRefreshed();
    }

    /// <summary>
    /// Raises the destroy event.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribes only while the App singleton is still valid, so App is not touched after it
        // is gone.
        if (Singleton<App>.IsValid)
            App.RemoteOffersManager.OffersRefreshed -= OffersRefreshed;

        ClearOffer();
    }

    #endregion

    #region Helpers

    private void ClearOffer()
    {
        if (_loadOfferTask != null)
        {
            _loadOfferTask.Dispose();
            _loadOfferTask = null;
        }
    }

    #endregion

    #region Callbacks

    /// <summary>
    /// Called when [offers refreshed].
    /// </summary>
    private void OffersRefreshed()
    {
        // Any offer already shown is dropped before the next one is chosen, so at most one offer
        // task exists at a time.
        ClearOffer();

        // OrderBy is ascending: with priorities 3 and 1 that are both buyable, the item with
        // priority 1 wins; if it cannot be bought, the one with priority 3 is used.
        var item = App.RemoteOffersManager
            .Select(p => p.Value.CreateRemoteOfferItem())
            .OrderBy(i => i.Priority)
            .FirstOrDefault(i => App.Store.CanBuy(i) == Store.OrderError.None);

        if (item != null)
        {
            _loadOfferTask = this.StartTask<bool>(LoadOffer(item))
                .OnFinished(t =>
                {
                    // A fault, such as a failed bundle load, stops the chain; otherwise the next
                    // buyable offer is chosen.
                    if (!t.IsFaulted)
                    {
                        OffersRefreshed();
                    }
                });
        }
    }

    /// <summary>
    /// Loads the offer.
    /// </summary>
    /// <returns>The offer.</returns>
    private IEnumerator LoadOffer(RemoteOfferData.Item item)
    {
        using (var bundleTask = Assets.Prefabs.SpecialOfferButton.LoadAsync()
            .AddTo(this))
        {
            yield return bundleTask;

            // If the bundle fails, nothing is instantiated and the task ends faulted.
            if (!bundleTask.IsSucceed)
                throw new System.Exception("Special offer button bundle failed to load.");

            var button = (GameObject.Instantiate(Assets.Prefabs.SpecialOfferButton.Get()) as GameObject).GetComponent<SpecialOfferButton>();
            var popUpWindow = (GameObject.Instantiate(Assets.Prefabs.SpecialOfferPopup.Get()) as GameObject).GetComponent<SpecialOfferPopupWindow>();

            // Setup button.
            button.Title = item.Data.Title;
            button.ExpirationDate = item.Data.ExpirationDate;
            button.TotalQuantity = item.Data.Quantity;
            // Full offer length, e.g. start 10:00 and expiry 12:00 give 2 hours; the button scales
            // its shown quantity by the remaining fraction of this span.
            button.TotalTime = item.Data.ExpirationDate - item.Data.StartDate;
            button.transform.SetParent(_buttonParent, false);

            // Setup pop up.
            popUpWindow.Title = item.Data.Title;
            popUpWindow.ExpirationDate = item.Data.ExpirationDate;
            popUpWindow.TotalQuantity = item.Data.Quantity;
            popUpWindow.TotalTime = item.Data.ExpirationDate - item.Data.StartDate;
            popUpWindow.transform.SetParent(_popUpParent, false);

            bool accepted = false;
            // Set by AppendWindow on each click and compared with the top screen in finally.
            GameScreen.UIScreen popUpWindowScreen = null;
            // True while a BuyOffer task is running; the wait loop below reads it.
            bool purchasing = false;

            try
            {
                System.Action updateRemainingUses = () =>
                {
                    int remainingPurchases = App.Store.GetBuyableRemainingPurchases(item);

                    // Update button.
                    button.RemainingUses = remainingPurchases;

                    // Update popup.
                    popUpWindow.RemainingUses = remainingPurchases;
                };

                // Run once so both texts show the count before any purchase.
                updateRemainingUses();

                // Set price.
                if (item.BaseStoreInfo.IapId != null)
                {
                    // PriceText falls back to a localized label when the store returns an empty
                    // price.
                    popUpWindow.PriceText = App.Store.GetPrice(item.BaseStoreInfo.IapId);
                    // Price can change after setting IAP.
                    updateRemainingUses();
                }

                // Add events.

                button.OnClick.AddListener(() =>
                {
                    Analytics.OfferEvent("Print", "Home", "SpecialOffer");

                    // Reset on every opening, so a later dismiss without accepting still records a
                    // decline.
                    accepted = false;
                    Utils.FindTypeTag<GameScreen.ScreenManager>().AppendWindow(popUpWindow, out popUpWindowScreen);
                    App.RemoteOffersManager.NotifySawRemoteOffer(item.Data);
                });

                popUpWindow.OnAccepted.AddListener(() =>
                {
                    accepted = true;
                    purchasing = true;
                    // When the purchase ends, in success or failure, the remaining count is
                    // refreshed and the popup is closed.
                    this.StartTask(BuyOffer(item))
                        .OnFinished(t =>
                        {
                            purchasing = false;
                            updateRemainingUses();
                            popUpWindow.Back();
                            t.Dispose();
                        });
                });

                popUpWindow.OnDismissed.AddListener(() =>
                {
                    if (!accepted)
                    {
                        Analytics.OfferEvent("Declined", "Home", "SpecialOffer");
                    }
                });

                // Keep the offer while it can be bought.
                while (App.Store.CanBuy(item) == Store.OrderError.None)
                    yield return null;

                // Wait for a purchase in progress.
                while (purchasing)
                    yield return null;
            }
            finally
            {
                if (button)
                {
                    Destroy(button.gameObject);
                }

                if (popUpWindow)
                {
                    var screenManager = Utils.FindTypeTag<GameScreen.ScreenManager>();
                    // The popup's screen is popped only if it is on top, so another window opened
                    // above it is not closed.
                    if (Singleton<GameScreen.ScreenManager>.IsValid && screenManager && screenManager.Top == popUpWindowScreen)
                    {
                        screenManager.Back();
                    }

                    Destroy(popUpWindow.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Buys the offer.
    /// </summary>
    /// <returns>The offer.</returns>
    private IEnumerator BuyOffer(RemoteOfferData.Item item)
    {
        var order = App.Store.Buy(item);
        yield return order;
        // A failed order is reported with its exception message; a success records an acceptance.
        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
        }
        else
        {
            Analytics.OfferEvent("Accepted", "Home", "SpecialOffer");
        }
    }

    #endregion
}
