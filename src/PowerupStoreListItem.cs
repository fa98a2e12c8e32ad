/*
 * Shows one shop power-up with its price, how many were bought against the maximum, title, card
 * art and rarity, and switches to the bought panel once the maximum is reached. Buy stops at that
 * maximum, or when soft currency is below the price. Otherwise it opens the buy popup, whose
 * callback runs Setup again on the stored item.
 */
using BRIBEVEL;
using UnityEngine;
using UnityEngine.UI;

public class PowerupStoreListItem : MonoBehaviour
{
	[SerializeField]
	private Text _name;
	[SerializeField]
	private Text _price;
	[SerializeField]
	private Text _boughtAmount;

	[SerializeField]
	private PowerUpCardRewardItem _cardItem;
	[SerializeField]
	private PowerupRarityLabel _rarityLabel;

	[SerializeField]
	private GameObject _boughtPanel;
	[SerializeField]
	private GameObject _regularPanel;

	[SerializeField]
	private UnityEngine.Events.UnityEvent _currencyBuyError;

	[SerializeField]
	private AlertPopupWindow _alertPopup;

	[SerializeField]
	private UnityEngine.Events.UnityEvent _buyEvent;
	[SerializeField]
	private BuyPowerupPopup _buyPopup;

	private HandlerResponses.PowerupShopItem _item;

	public void Setup(HandlerResponses.PowerupShopItem item)
	{
		_item = item;

		_price.text = App.PowerupShopManager.GetPrice(item).ToString();
		var max = App.PowerupShopManager.GetMaxBuyAmount(item);
		_boughtAmount.text =  string.Format("{0}/{1}", item.timesBought, max);

		var cardData = App.NetworkManager.GetPowerUpCardData(item.id);
		_name.text = cardData.Title.ToUpper();
		
		_cardItem.SetUp(cardData, 1);

		_rarityLabel.SetUp(cardData);

		bool max1 = _item.timesBought < max;
		_regularPanel.SetActive(max1);
		_boughtPanel.SetActive(!max1);
	}

	public void Buy()
	{
		if (_item.timesBought >= App.PowerupShopManager.GetMaxBuyAmount(_item))
		{
			Debug.Log("bought max times already");
			return;
		}

		// Too little soft currency shows the alert for this price and fires the error event
		// instead of opening the popup.
		if (_item.price > App.UserProfile.SoftCurrency)
		{
			_alertPopup.SetCurrencySCForAmount(_item.price);
			_currencyBuyError.Invoke();
			return;
		}
		_buyPopup.Setup(_item, item =>
		{
			Setup(_item);
		});
		_buyEvent.Invoke();
	}
}
