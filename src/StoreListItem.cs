/*
 * Fills one store entry from a pack item and buys it. Setup picks the best currency the store
 * offers for the item and shows the matching price, icon and free-trial texts. Buy later uses that
 * same currency, so Setup must run first. A finished order raises the result event, then either a
 * failure event chosen by currency or a short success animation, during which
 * IsPlayingPurchaseAnimation is true.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BRIBEVEL.Modules;
using System.Collections;
using Framework;
using SimpleJson;

/// <summary>
/// Store element of the store list (regular item or item from a pack)
/// </summary>
public class StoreListItem : MonoBehaviour
{
    [SerializeField] protected Text _title;
    [SerializeField] protected Text _price;
    [SerializeField] protected Text _vipPointsPrize;
    [SerializeField] private Image _sellingSprite;
    [SerializeField] private GameObject _hardCurrencyIcon;

    [SerializeField] protected PurchaseEvent _purchaseResult;
    [SerializeField] protected UnityEvent _purchaseFail;
    [SerializeField] protected UnityEvent _purchaseFailIap;

    [SerializeField] private LocalizedText[] _freeTrialTextPriceAfter;
    [SerializeField] private GameObject _freeTrialGroup;

    [SerializeField] protected GameObject _purchaseSuccesfulObject;
    [SerializeField] protected Animator _purchaseSuccesfulAnim;

    [SerializeField] private LocalizationKey _getIt;

    protected PackItemData.Item _item;
    protected Store.Currency _currency;

    /// <summary>
    /// Gets the item shwon in this panel
    /// </summary>
    /// <returns>The item.</returns>
    public PackItemData.Item Item { get { return _item; } }
    public bool IsPlayingPurchaseAnimation { get; set; }
    public bool IsIapBuyable { get; set; }

    /// <summary>
    /// Hides the success overlay each time the panel is enabled, since disabling the object stops
    /// any animation coroutine partway.
    /// </summary>
    private void OnEnable()
    {
        _purchaseSuccesfulObject.SetActive(false);
    }

    /// <summary>
    /// Setups to show the item provided in this panel
    /// </summary>
    /// <param name="item">Item to show.</param>
    public virtual void Setup(PackItemData.Item item)
    {
        _item = item;
        _title.text = _item.Title;
        var buyable = App.Store.GetBuyableInfo(item);
        _sellingSprite.sprite = _item.Sprite;

        // _vipPointsPrize is optional; the label shows only for a nonzero reward, so a reward of
        // 50 shows "+50".
        if(_vipPointsPrize != null)
        {
            _vipPointsPrize.gameObject.SetActive(item.VipPointsReward != 0);
            _vipPointsPrize.text = string.Format("+{0}", item.VipPointsReward);
        }

        // The chosen currency is stored for Buy. IsIapBuyable is reset first, so it is true only
        // for in-app purchase prices.
        _currency = App.Store.GetBestCurrencyForBuyable(item);
        IsIapBuyable = false;
        switch (_currency)
        {
            case Store.Currency.Iap:
                {
                    IsIapBuyable = true;
                    string localizedPrice = App.Store.GetPrice(buyable.IapId);
                    // An empty store price shows the localized get-it text instead.
                    _price.text = string.IsNullOrEmpty(localizedPrice) ? _getIt.GetLocalized() : localizedPrice;
                    if(_hardCurrencyIcon != null)
                    {
                        _hardCurrencyIcon.SetActive(false);
                    }

                    // Free-trial subscriptions hide the normal price and pass it as a parameter to
                    // each after-trial text.
                    if (item.Data.Category == PackItemData.PackCategory.SubscriptionFreeTrial)
                    {
                        _price.gameObject.SetActive(false);
                        foreach(var l in _freeTrialTextPriceAfter)
                        {
                            l.SetParameters(_price.text);
                        }
                        if(_freeTrialGroup != null)
                        {
                            _freeTrialGroup.gameObject.SetActive(true);
                        }
                        else
                        {
                            Debug.LogError("Free Trial group is missing!");
                        }
                    }
                    break;
                }
            case Store.Currency.Hard:
                {
                    _price.text = buyable.HardCurrencyCost.Value.ToString();
                    _hardCurrencyIcon.SetActive(true);
                    break;
                }
            case Store.Currency.Soft:
                {
                    _price.text = buyable.SoftCurrencyCost.Value.ToString();
                    _hardCurrencyIcon.SetActive(false);
                    break;
                }
        }
    }
        
    /// <summary>
    /// Buys the item of this panel.
    /// </summary>
    public virtual void Buy()
    {
        this.StartTask(BuyItemTask());
    }

    private IEnumerator BuyItemTask()
    {
        Debug.Log(_currency);
        // WaitBought waits for the order, and OnFinished then runs InvokeEvents with the finished
        // wait.
        var order = App.Store.Buy(_item, _currency).WaitBought().OnFinished((w) =>
        {
            InvokeEvents(w);
        });
        yield return order;               
    }

    private void InvokeEvents(Store.Order.WaitTask wait)
    {
        // The result event fires on both success and failure, before the failure events.
        _purchaseResult.Invoke(wait.Order);
        Debug.Log(wait.Order.Currency);
        if (wait.IsFaulted)
        {
            Analytics.ItemPurchased(wait.Order, false, wait.Order.Exception.Message);
            
            // In-app purchase failures use their own event; other currencies use the general one.
            if (wait.Order.Currency == Store.Currency.Iap)
            {
                _purchaseFailIap.Invoke();
            }
            else
            {
                _purchaseFail.Invoke();
            }
        }
        else
        {
            // Set before the animation starts and cleared at the end of StartAnimation.
            IsPlayingPurchaseAnimation = true;
            ShowPurchaseSuccesfullAnimation(wait.Order);
        }
    }

    public virtual void ShowPurchaseSuccesfullAnimation(Store.Order order)
    {
        if (gameObject.activeInHierarchy)
        {            
            // Orders with a store IapId wait one second before the overlay appears; other orders
            // show it at once.
            StartCoroutine(StartAnimation(order, order.Buyable.BaseStoreInfo.IapId == null ? 0 : 1f));
        }
    }

    private IEnumerator StartAnimation(Store.Order order, float wait)
    {
        // Waits one frame before reading the order state.
        yield return null;

        // Only claimed orders show the overlay, which stays up for one second.
        if(order.State == Store.OrderState.Claimed)
        {
            yield return new WaitForSeconds(wait);

            _purchaseSuccesfulObject.SetActive(true);
            _purchaseSuccesfulAnim.Play("Open");
            yield return new WaitForSeconds(1);
            _purchaseSuccesfulObject.SetActive(false);
        }

        IsPlayingPurchaseAnimation = false;
    }

    /// <summary>
    /// Plays the same overlay without an order: a one-second delay for in-app purchases and none
    /// otherwise. It does not touch IsPlayingPurchaseAnimation.
    /// </summary>
    public virtual void ForceShowPurchaseSuccesfullAnimation(bool isIap)
    {
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(ForceStartAnimation(isIap ? 1 : 0f));
        }
    }

    private IEnumerator ForceStartAnimation(float wait)
    {        
        yield return new WaitForSeconds(wait);

        _purchaseSuccesfulObject.SetActive(true);
        _purchaseSuccesfulAnim.Play("Open");
        yield return new WaitForSeconds(1);
        _purchaseSuccesfulObject.SetActive(false);
    }
}
