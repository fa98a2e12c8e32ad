/*
 * Popup for buying one powerup shop item with soft currency. Setup fills the title, rarity, card
 * art, price and a bought/max counter from the shop manager and card data, and picks the Get It or
 * Got It button. Buy checks the player's balance and asks the shop manager for the purchase. It
 * then re-runs Setup with the updated item, notifies the optional callback and replays the buy
 * animation, whose end closes the popup once the item reaches its buy limit.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using GameScreen;

public class BuyPowerupPopup : GameScreen.Window {

    [SerializeField]
    private Text _title;
    [SerializeField]
    private PowerupRarityLabel _rarityLabel;
    [SerializeField]
    private PowerUpCardRewardItem _cardItem;
    [SerializeField]
    private PowerUpCardRewardItem _cardItemAux;
    [SerializeField]
    private Text _purchasesLabel;
    [SerializeField]
    private Text _description;
    [SerializeField]
    private Text _price;
    [SerializeField]
    private UnityEvent _close;
    [SerializeField]
    private string _openAnimationState;
    [SerializeField]
    private string _buyAnimationState;
    [SerializeField] private Animator _popupAnimator;
    [SerializeField] private GameObject _getItButton;
    [SerializeField] private GameObject _gotItButton;
    [SerializeField]
    private UnityEvent _currencyBuyError;
    [SerializeField]
    private AlertPopupWindow _alertPopup;

    /// <summary>
    /// Optional listener, set only by the two-argument Setup; the one-argument Setup leaves any
    /// earlier value in place.
    /// </summary>
    private Action<HandlerResponses.PowerupShopItem> _callback;
    private HandlerResponses.PowerupShopItem _item;

    public override void Show()
    {
        base.Show();
        _popupAnimator.Play(_openAnimationState);
    }

	public void Setup(HandlerResponses.PowerupShopItem item, System.Action<HandlerResponses.PowerupShopItem> callback)
	{
		_callback = callback;
		Setup (item);
	}

	public void Setup(HandlerResponses.PowerupShopItem item)
	{
		_item = item;
		_price.text = App.PowerupShopManager.GetPrice(item).ToString();
		// Shows purchases against the limit, e.g. 2 bought of a maximum of 5 gives "2/5".
		_purchasesLabel.text = string.Format("{0}/{1}", item.timesBought, App.PowerupShopManager.GetMaxBuyAmount(item));

        PowerUpCardData data = App.NetworkManager.GetPowerUpCardData(item.id);

        _cardItem.SetUp(data, 1);
        _cardItemAux.SetUp(data, 1);
        _cardItemAux.gameObject.SetActive(false);
        _rarityLabel.SetUp(data);
        _title.text = data.Title.ToUpper();
        _description.text = data.Description;

        // Exactly one of the two buttons is active: with 2 of 5 bought Get It shows, and at 5 of 5
        // Got It shows.
        _getItButton.SetActive(item.timesBought < App.PowerupShopManager.GetMaxBuyAmount(item));
        _gotItButton.SetActive(item.timesBought >= App.PowerupShopManager.GetMaxBuyAmount(item));
    }

	public void OnAnimationEnd()
	{
		// Closes only when the current item has reached its buy limit; below it the popup stays
		// open for more purchases.
		if(_item.timesBought >= App.PowerupShopManager.GetMaxBuyAmount(_item))
		{
            _close.Invoke();
		}
    }

	public void Buy()
	{

        // With too little soft currency, the alert is primed with the price and the error event
        // fires; no purchase or refresh happens.
        if (_item.price > App.UserProfile.SoftCurrency)
        {
            _alertPopup.SetCurrencySCForAmount(_item.price);
            _currencyBuyError.Invoke();
            return;
        }
		
		// The shop manager returns the updated item, which replaces _item through Setup so the
		// counter and buttons reflect the purchase before the callback sees it.
		HandlerResponses.PowerupShopItem itemUpdated = App.PowerupShopManager.Buy(_item);
		Setup(itemUpdated);

		if (_callback != null)
		{
			_callback(itemUpdated);
		}

		// Layer -1 with normalized time 0 rewinds the buy state, so it restarts even while it is
		// already playing.
		_popupAnimator.Play(_buyAnimationState, -1, 0);
		_popupAnimator.Play(_buyAnimationState);
	}
}
