/*
 * At Start, decides whether to offer a pack from a battle-count schedule kept in PlayerPrefs, and
 * prepares that pack without displaying it. A caller reads IsShowing and then calls the public
 * ShowOffer to open the window. Buy runs a store order whose result goes to events and analytics,
 * and a claimed order closes the window. Update shows a countdown to an expiry one minute after
 * Start.
 */
using UnityEngine;
using Framework;
using UnityEngine.UI;
using UnityEngine.Events;

using System;
using BRIBEVEL.Modules;

using System.Collections;
using System.Collections.Generic;

public class OffersController : MonoBehaviour {
    [SerializeField] private PackItemData _offer1;
    [SerializeField] private PackItemData _offer2;
    [SerializeField] private PackItemData _offer3;

    /// <summary>
    /// Pool for picks after the first three offers. It is indexed by values 0 to 5, so it needs six
    /// entries.
    /// </summary>
    [SerializeField] private List<PackItemData> _allOffers;
	
	[SerializeField] private GameObject _offer;
	[SerializeField] private Text _title;
	
	
	[SerializeField] private Text _hardCurrency;
	[SerializeField] private Text _price;
	[SerializeField] private Image _sprite;
	[SerializeField] private LocalizationKey _weekAfter;
	
	[SerializeField] private GameObject _purchaseSuccesfulObject;
    [SerializeField] private Animator _purchaseSuccesfulAnim;
    /// <summary>
    /// Receives every finished order, failed or not, before the failure handling runs.
    /// </summary>
    [SerializeField] private PurchaseEvent _purchaseResult;
    [SerializeField] private UnityEvent _purchaseFail;

    [SerializeField] private Text _expiration;
    [SerializeField] private LocalizationKey _expirationKey;

    [SerializeField] private GameObject _closeButton;

    /// <summary>
    /// PlayerPrefs keys: the battle count at which the next offer is due, the number of offers
    /// shown so far, and the indices of the last two offers, which are used to avoid repeats.
    /// </summary>
    private static string NextBattleToShowKey = "NextBattleToShow";
    private static string OffersShownKey = "OffersShown";
    private static string LastOfferShownKey = "LastOfferShown";
    private static string SecondLastOfferShownKey = "SecondLastOfferShown";

    private int _nBattles;

    private PackItemData.Item _currentOffer;

    private bool _willShow;
    public bool IsShowing { get { return _willShow; } }

    private DateTime _expirationDate;

	void Start()
	{
        // Users who have or had VIP skip the schedule, and _expirationDate stays at its default.
        if (App.UserProfile.HasVip || App.UserProfile.HasBeenVip)
            return;
               
        _nBattles = App.UserProfile.Stats.Battles;        

        int offersShown = PlayerPrefs.GetInt(OffersShownKey, 0);
        // With no stored value, the due battle equals the current count, so that check passes.
        int nextOfferBattlesNeeded = PlayerPrefs.GetInt(NextBattleToShowKey, _nBattles);

        int maxOffersValue = App.UserProfileData.BattlesForFirstOffer +
                             (int)App.UserProfileData.BattlesForSecondAndThirdOffers.Max +
                             (int)App.UserProfileData.BattlesForOtherOffers.Max;

        // The first three offers come in fixed order: the first after BattlesForFirstOffer
        // battles, then the second and third each after a random further number of battles. Each
        // branch records what was shown and saves at once so the schedule survives restarts.
        if(offersShown == 0 && _nBattles >= App.UserProfileData.BattlesForFirstOffer)
        {
            ShowOffer(_offer1);

            PlayerPrefs.SetInt(LastOfferShownKey, 0);
            int nextOffer = _nBattles + App.UserProfileData.BattlesForSecondAndThirdOffers.RandomInt;
            PlayerPrefs.SetInt(NextBattleToShowKey, nextOffer);

            offersShown++;
            PlayerPrefs.SetInt(OffersShownKey, offersShown);
            PlayerPrefs.Save();

            // Only the first offer hides the close button for a while.
            StartCoroutine(DisableBack());
        }
        else if (offersShown == 1 && _nBattles >= nextOfferBattlesNeeded)
        {
            ShowOffer(_offer2);
                                   
            // Shifts the last-shown index back one slot. Indices 0 to 2 name the fixed offers and
            // share the index space of _allOffers.
            PlayerPrefs.SetInt(SecondLastOfferShownKey, PlayerPrefs.GetInt(LastOfferShownKey, 0));
            PlayerPrefs.SetInt(LastOfferShownKey, 1);
            int nextOffer = _nBattles + App.UserProfileData.BattlesForSecondAndThirdOffers.RandomInt;
            PlayerPrefs.SetInt(NextBattleToShowKey, nextOffer);
            offersShown++;
            PlayerPrefs.SetInt(OffersShownKey, offersShown);
            PlayerPrefs.Save();
        }
        else if (offersShown == 2 && _nBattles >= nextOfferBattlesNeeded)
        {
            ShowOffer(_offer3);
                                    
            PlayerPrefs.SetInt(SecondLastOfferShownKey, PlayerPrefs.GetInt(LastOfferShownKey, 1));
            PlayerPrefs.SetInt(LastOfferShownKey, 2);
            int nextOffer = _nBattles + App.UserProfileData.BattlesForOtherOffers.RandomInt;
            PlayerPrefs.SetInt(NextBattleToShowKey, nextOffer);
            offersShown++;
            PlayerPrefs.SetInt(OffersShownKey, offersShown);
            PlayerPrefs.Save();
        }
        else if (offersShown > 2 || _nBattles > maxOffersValue)
        {
            if (_nBattles >= nextOfferBattlesNeeded)
            {
                int offerToShow = 0;

                int lastOfferShown = PlayerPrefs.GetInt(LastOfferShownKey, 0);
                int secondLastOfferShowns = PlayerPrefs.GetInt(SecondLastOfferShownKey, 0);

                // Drops the last two shown indices; last 2 and second-last 1 leave {0, 3, 4, 5}.
                // Random.Range with int bounds excludes the upper one, so every remaining index
                // can be picked.
                List<int> nextOfferPosibilities = new List<int> { 0, 1, 2, 3, 4, 5 };
                nextOfferPosibilities.Remove(lastOfferShown);
                nextOfferPosibilities.Remove(secondLastOfferShowns);

                offerToShow = nextOfferPosibilities[UnityEngine.Random.Range(0, nextOfferPosibilities.Count)];

                ShowOffer(_allOffers[offerToShow]);

                PlayerPrefs.SetInt(SecondLastOfferShownKey, lastOfferShown);
                PlayerPrefs.SetInt(LastOfferShownKey, offerToShow);
                offersShown++;

                // The waiting range grows by the number of offers shown. With 4 shown and a range
                // of 3 to 6, the next offer comes a value drawn from 7 to 10 battles later.
                Utils.Range range = new Utils.Range(App.UserProfileData.BattlesForOtherOffers.Min + offersShown, App.UserProfileData.BattlesForOtherOffers.Max + offersShown);
                int nextOffer = _nBattles + range.RandomInt;
                PlayerPrefs.SetInt(NextBattleToShowKey, nextOffer);
                PlayerPrefs.SetInt(OffersShownKey, offersShown);
                PlayerPrefs.Save();
            }
        }
	
		_expirationDate = App.UserProfileData.UtcNow + TimeSpan.FromMinutes(1);
	}
    	
    IEnumerator DisableBack()
    {
        _closeButton.SetActive(false);

        // Waits until the offer window is actually active, then keeps the close button hidden for
        // five more seconds.
        while (!_offer.activeInHierarchy)
            yield return null;

        yield return new WaitForSeconds(5);
        _closeButton.SetActive(true);
    }

    void Update()
    {
        TimeSpan timeLeft = _expirationDate - App.UserProfileData.UtcNow;
        if (timeLeft <= TimeSpan.Zero)
        {
            timeLeft = TimeSpan.Zero;
        }
		
		// The localized text is a format string that takes the remaining time, clamped at zero
		// once expired.
		_expiration.text = string.Format(_expirationKey.GetLocalized(null), Utils.FormatTimeSpan(timeLeft));
    }

    void ShowOffer(PackItemData offer)
    {        
        // Builds the item to sell and marks it pending. Nothing is activated until the public
        // ShowOffer runs.
        _currentOffer = offer.CreatePackItem();
        _willShow = true;
    }

	public void ShowOffer()
	{
		_offer.SetActive(true);

        Analytics.OfferEvent("Print", "BattleEnd", "Subscription", true, false);
	}
	
    public void DeclineOffer()
    {        
        Analytics.OfferEvent("Declined", "BattleEnd", "Subscription", true, false);
    }

    public void Buy()    
    {
        UnityEngine.Debug.Log("Buy");
        Framework.CoroutineTasksExtensions.StartTask(this, BuyItemTask());
    }

    private IEnumerator BuyItemTask()
    {        
        // Yielding the order waits for it to finish. The currency is whichever one the store
        // reports as best for this item.
        Store.Order order = App.Store.Buy(_currentOffer, App.Store.GetBestCurrencyForBuyable(_currentOffer));        
        yield return order;
        
		_purchaseResult.Invoke(order);
		
		ShowPurchaseSuccesfullAnimation(order);
        
        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);

            _purchaseFail.Invoke();
        }
        else
        {
            Analytics.OfferEvent("Accepted", "BattleEnd", "Subscription", true, false);
        }
    }
    
    public void ShowPurchaseSuccesfullAnimation(Store.Order order)
    {
        // Only a claimed order closes the window and clears IsShowing. Any other state leaves the
        // offer open.
        if (order.State == Store.OrderState.Claimed)
        {
			_offer.SetActive(false);
            _willShow = false;
        }
    }

    /// <summary>
    /// After the given wait, shows the success object for one second, then hides it together with
    /// the offer window.
    /// </summary>
    IEnumerator StartAnimation(float wait)
    {
        yield return new WaitForSeconds(wait);

        _purchaseSuccesfulObject.SetActive(true);
        _purchaseSuccesfulAnim.Play("Open");

        yield return new WaitForSeconds(1f);

        _purchaseSuccesfulObject.SetActive(false);
        _offer.SetActive(false);
    }
}
