using UnityEngine;

/// <summary>
/// Shows the store problem popup.
/// </summary>
/// <remarks>
/// This popup does not require user interaction, it just needs to stay open until close it automatically.
/// </remarks>
public class StoreErrorController : MonoBehaviour
{
    [SerializeField] private StoreErrorPopup _popup;

    private void Start()
    {
        // App may be gone during scene teardown; the same check guards both subscribing and
        // unsubscribing.
        if (Framework.Singleton<App>.IsValid)
            App.Store.OrderFinished += StoreOrderCompleted;
    }

    private void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
            App.Store.OrderFinished -= StoreOrderCompleted;
    }

    private void StoreOrderCompleted(Store.Order order)
    {
        // The popup shows only for an IAP order that failed while the device reports it cannot
        // make payments; other failures are left to the item's own events.
        if (order.Currency == Store.Currency.Iap && order.IsFaulted && BRIBEVEL.Modules.Iap.CanMakePayments == false)
        {
            var screenManager = Utils.FindTypeTag<GameScreen.ScreenManager>();
            if (screenManager != null)
            {
                screenManager.AppendWindow(_popup);
            }
        }
    }
}
