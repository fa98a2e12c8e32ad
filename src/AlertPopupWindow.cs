/*
 * Shows the not-enough-currency popup and offers packs that would cover the shortfall. Each
 * SetCurrency variant works out how much hard or soft currency is missing and asks
 * FindClosestPackIndex for two packs: the cheapest covering pack and, when there is one, the next
 * pricier pack as a special offer. It then lays these out in the three store slots. SetCurrencyTab
 * later opens the store tab for the currency chosen by the last SetCurrency call, and
 * PurchaseResult steps the screen back after a delay.
 */
using System;
using System.Collections;
using System.Linq;
using GameScreen;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class AlertPopupWindow : Window {
	[SerializeField]	private Text _titleLabel;
	[SerializeField]	private Text _msgLabel;
	[SerializeField]	private LocalizationKey _title;
	[SerializeField]	private LocalizationKey _cashMsg, _diamondMsg;
	/// <summary>
	/// Set by every SetCurrency variant and read by SetCurrencyTab and by the special-offer text.
	/// </summary>
	Store.Currency	_currency;
	[SerializeField]	private StoreWindow _storeWindow;
	[SerializeField]	private StoreListItem[] _storeListItems;   
	[SerializeField]	private Text _fakeCurrencyPackReturn;
	[SerializeField]	private Image _specialOffer;
	[SerializeField]	private LocalizationKey _coinsText, _diamondsText;

	public override void Show() {
		if(_titleLabel != null) {
			_titleLabel.text = _title.GetLocalized();
		}
		base.Show();
	}

	public void SetCurrency(Store.Order order) {
		_currency = order.Currency;
		PackItemData.Item[] iitems = null;
		int fakeAmount = 0;
		var info = App.Store.GetBuyableInfo(order.Buyable);

		if(_currency == Store.Currency.Hard) {
			_msgLabel.text = _diamondMsg.GetLocalized();
			iitems = FindClosestPackIndex(info.HardCurrencyCost.Value - App.UserProfile.HardCurrency, PackItemData.PackCategory.HardCurrency, out fakeAmount);
		}

		if(_currency == Store.Currency.Soft) {
			_msgLabel.text = _cashMsg.GetLocalized();
			iitems = FindClosestPackIndex(info.SoftCurrencyCost.Value - App.UserProfile.SoftCurrency, PackItemData.PackCategory.SoftCurrency, out fakeAmount);
		}

		// iitems stays null only if the order's currency is neither Hard nor Soft; then the slots
		// are left untouched.
		if(iitems != null)
		{

			// Without a special pack, only the middle slot shows the covering pack. With one, slot
			// 0 shows the covering pack, slots 1 and 2 both show the special pack, and the
			// extrapolated amount is shown beside it.
			if(iitems[1] == null)
			{			
				_storeListItems[0].gameObject.SetActive(false);
				_storeListItems[2].gameObject.SetActive(false);
				_storeListItems[1].Setup(iitems[0]);
				_specialOffer.gameObject.SetActive(false);
			}
			else
			{
				_storeListItems[0].gameObject.SetActive(true);
				_storeListItems[2].gameObject.SetActive(true);
				_specialOffer.gameObject.SetActive(true);

				_storeListItems[0].Setup(iitems[0]);
				_storeListItems[1].Setup(iitems[1]);
				_storeListItems[2].Setup(iitems[1]);
				_fakeCurrencyPackReturn.text = fakeAmount.ToString("N0") + " " + (_currency == Store.Currency.Soft ? _coinsText.GetLocalized() : _diamondsText.GetLocalized());
			}
		}
	}


	/// <summary>
	/// Returns two items: [0] is the cheapest pack whose currency is at least amount, and [1] is
	/// the next pricier pack or null. Either may be swapped for a coupon-discounted item. amount is
	/// the shortfall, so it is zero or negative when the user already has enough, which matches the
	/// cheapest pack with a currency factory.
	/// </summary>
	private PackItemData.Item[] FindClosestPackIndex(int amount, PackItemData.PackCategory category, out int fakeAmount) {

		var filteredPacks = App.Packs.Where(p => p.Category == category);
		var allPacks = filteredPacks.ToList();
		// Sorted most expensive first, so the loop below walks upward from the cheapest pack, and
		// index i - 1 is the next pricier pack.
		allPacks = allPacks.OrderByDescending(i => (float)i.BaseStoreInfo.IapId.ExpectedPriceDollars).ToList();

		var last = -1;
		var smaller = -1;

		for(int i = allPacks.Count - 1; i >= 0; i-- ) {

			var currency = allPacks[i].ClaimablesFactories.OfType<CurrencyFactoryData>().SingleOrDefault();
			if(currency != null) {
				var costDiff = (category == PackItemData.PackCategory.SoftCurrency ? currency.SoftCurrency : currency.HardCurrency) - amount;
				if(costDiff >= 0 && last == -1) {
					last = i;
					smaller = i - 1;
					break;
				}
			}
		}

		// When no pack covers the amount, the most expensive pack is offered and there is no
		// special pack, since smaller stays -1.
		if(last == -1) { //to locked buyable
			last = 0;
		}

		fakeAmount = 0;

		// fakeAmount prices the special pack at the cheapest pack's currency per dollar. Soft
		// example with packs of 20, 10, 5 and 1 dollars, where the 1-dollar pack gives 1000 coins
		// and last = 2: price = ceil(1000 + 1000 * (4 - 1 - 2) * 0.1) = 1100, costCash = 1100 / 1
		// = 1100, and fakeAmount = 1100 * 10 = 11000. Hard currency skips the 10 percent step per
		// rank.
		if(smaller >= 0 && smaller < allPacks.Count) {
			var beast = allPacks[allPacks.Count - 1];
			var bestCurrency = beast.ClaimablesFactories.OfType<CurrencyFactoryData>().SingleOrDefault();
			var price = category == PackItemData.PackCategory.SoftCurrency ? Mathf.CeilToInt(bestCurrency.SoftCurrency + bestCurrency.SoftCurrency * (allPacks.Count - 1 - last) * 0.1f) : bestCurrency.HardCurrency;
			var costCash = price / Mathf.CeilToInt((float)beast.BaseStoreInfo.IapId.ExpectedPriceDollars);
			fakeAmount = Mathf.CeilToInt(costCash * Mathf.CeilToInt((float)allPacks[smaller].BaseStoreInfo.IapId.ExpectedPriceDollars));
		}

		var main 	= allPacks[last].CreatePackItem();
		var special = (smaller >= 0 && smaller < allPacks.Count) ? allPacks[smaller].CreatePackItem() : null;

		var iitems = new PackItemData.Item[] { main, special };

		Store.IBuyable b = main;
		// Couponfy may replace the buyable through the ref argument, and the replacement is stored
		// only when it returns true.
		if(main != null && App.Store.Couponfy(ref b))
		{
			iitems[0] = b as PackItemData.DiscountItem;
		}



		Store.IBuyable c = special;
		if(special != null && App.Store.Couponfy(ref c))
		{
			iitems[1] = c as PackItemData.DiscountItem;
		}

		return iitems; 
	}

	public void SetCurrencyHC(Store.Order order)
	{
		PackItemData.Item[] iitems = null;
		int fakeAmount = 0;
		_currency = Store.Currency.Hard;
		_msgLabel.text = _diamondMsg.GetLocalized();
		// Here the shortfall comes from the order's claim cost rather than from the buyable's
		// listed cost.
		iitems = FindClosestPackIndex(App.Store.GetOrderClaimCost(order).Value - App.UserProfile.HardCurrency, PackItemData.PackCategory.HardCurrency, out fakeAmount);

		if(iitems[1] == null)
		{			
			_storeListItems[0].gameObject.SetActive(false);
			_storeListItems[2].gameObject.SetActive(false);
			_storeListItems[1].Setup(iitems[0]);
			_specialOffer.gameObject.SetActive(false);
		}
		else
		{
			_storeListItems[0].gameObject.SetActive(true);
			_storeListItems[2].gameObject.SetActive(true);
			_specialOffer.gameObject.SetActive(true);

			_storeListItems[0].Setup(iitems[0]);
			_storeListItems[1].Setup(iitems[1]);
			_storeListItems[2].Setup(iitems[1]);
			_fakeCurrencyPackReturn.text = fakeAmount.ToString("N0") + " " + (_currency == Store.Currency.Soft ? _coinsText.GetLocalized() : _diamondsText.GetLocalized());
		}
	}

	/// <summary>
	/// Depends on _currency, so it must follow one of the SetCurrency calls.
	/// </summary>
	public void SetCurrencyTab(){
		if(_currency==Store.Currency.Hard)
		{
			_storeWindow.ShowHard();
		}
		else if(_currency==Store.Currency.Soft)
		{
			_storeWindow.ShowSoft();
		}
	}

	public void SetCurrencyHCForAmount(int hcAmount)
	{
		PackItemData.Item[] iitems = null;
		int fakeAmount = 0;
		_currency = Store.Currency.Hard;
		_msgLabel.text = _diamondMsg.GetLocalized();
		iitems = FindClosestPackIndex(hcAmount - App.UserProfile.HardCurrency, PackItemData.PackCategory.HardCurrency, out fakeAmount);

		if(iitems[1] == null)
		{			
			_storeListItems[0].gameObject.SetActive(false);
			_storeListItems[2].gameObject.SetActive(false);
			_storeListItems[1].Setup(iitems[0]);
			_specialOffer.gameObject.SetActive(false);
		}
		else
		{
			_storeListItems[0].gameObject.SetActive(true);
			_storeListItems[2].gameObject.SetActive(true);
			_specialOffer.gameObject.SetActive(true);

			_storeListItems[0].Setup(iitems[0]);
			_storeListItems[1].Setup(iitems[1]);
			_storeListItems[2].Setup(iitems[1]);
			_fakeCurrencyPackReturn.text = fakeAmount.ToString("N0") + " " + (_currency == Store.Currency.Soft ? _coinsText.GetLocalized() : _diamondsText.GetLocalized());
		}
	}

	public void SetCurrencySCForAmount(int hcAmount)
	{
		PackItemData.Item[] iitems = null;
		int fakeAmount = 0;
		_currency = Store.Currency.Soft;
		_msgLabel.text = _cashMsg.GetLocalized();
		// hcAmount here is the soft currency total needed, and the user's soft balance is
		// subtracted from it.
		iitems = FindClosestPackIndex(hcAmount - App.UserProfile.SoftCurrency, PackItemData.PackCategory.SoftCurrency, out fakeAmount);

		if(iitems[1] == null)
		{			
			_storeListItems[0].gameObject.SetActive(false);
			_storeListItems[2].gameObject.SetActive(false);
			_storeListItems[1].Setup(iitems[0]);
			_specialOffer.gameObject.SetActive(false);
		}
		else
		{
			_storeListItems[0].gameObject.SetActive(true);
			_storeListItems[2].gameObject.SetActive(true);
			_specialOffer.gameObject.SetActive(true);

			_storeListItems[0].Setup(iitems[0]);
			_storeListItems[1].Setup(iitems[1]);
			_storeListItems[2].Setup(iitems[1]);
			_fakeCurrencyPackReturn.text = fakeAmount.ToString("N0") + " " + (_currency == Store.Currency.Soft ? _coinsText.GetLocalized() : _diamondsText.GetLocalized());
		}
	}

	/// <summary>
	/// Waits one frame, then the given delay plus 1.5 seconds, before stepping the screen manager
	/// back.
	/// </summary>
	private IEnumerator StartClose(Store.Order order, float wait) {

		yield return null;
		yield return new WaitForSeconds(wait + 1.5f);
		Utils.FindTypeTag<ScreenManager>().Back();
	}

	public void PurchaseResult(Store.Order order) {
		if(gameObject.activeInHierarchy) {
			// Unity cannot start a coroutine on an inactive object, hence the check. Purchases
			// whose buyable has an IapId wait one extra second.
			StartCoroutine(StartClose(order, order.Buyable.BaseStoreInfo.IapId == null ? 0 : 1));
		}
	}
}
