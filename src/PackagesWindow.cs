/*
 * Builds the store's pack list under _content. Each pack gets a discount row when the store
 * applies a coupon and a normal row otherwise. Offers-category rows are also tracked so that
 * expiry or purchase removes them. Refresh tears down every row and rebuilds it, and passes a
 * running purchase animation on to the new row at the same position. The window also shows the
 * last expired pack, marks offers as seen, and offers a static check for new offers worth showing.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class PackagesWindow : GameScreen.Window
{
    /// <summary>
    /// Records which row position was playing a purchase animation when Refresh ran; isValid is
    /// cleared as soon as the rebuilt row has replayed it.
    /// </summary>
    public struct PurchaseAnimInfoWrapper
    {
        public bool isValid;
        public bool isIap;
        public int index;
    }

    [SerializeField] private GameObject _listItem;
    [SerializeField] private GameObject _discountListItem;
    [SerializeField] private RectTransform _content;
    [SerializeField] private PackListItem _lastExpired;

    /// <summary>
    /// Makes Setup do nothing after its first run until Refresh clears the flag.
    /// </summary>
    private bool _setUp = false;

    private List<GameObject> _instantiatedItems = null;
    /// <summary>
    /// The Offers-category rows, looked up by UniqueId when one expires or is bought.
    /// </summary>
    private List<PackListItem> _offerItems; // To Refresh

    private PurchaseAnimInfoWrapper _purchaseWrapper;

    // Use this for initialization
    protected virtual void Start()
    {
        _animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Expects Setup to have run first, because both lists are walked without null checks. If
    /// several rows are animating, the last one found overwrites the saved index.
    /// </summary>
    public void Refresh(System.Linq.IOrderedEnumerable<PackItemData.Item> packs)
    {
        _setUp = false;
        for (int i = 0; i < _instantiatedItems.Count; ++i)
        {
            if (_instantiatedItems[i])
            {
                StoreListItem packListItem = _instantiatedItems[i].GetComponent<StoreListItem>();
                if (packListItem && packListItem.IsPlayingPurchaseAnimation)
                {
                    _purchaseWrapper = default(PurchaseAnimInfoWrapper);
                    _purchaseWrapper.index = i;
                    _purchaseWrapper.isIap = packListItem.IsIapBuyable;
                    _purchaseWrapper.isValid = true;
                }
                Destroy(_instantiatedItems[i]);
            }
        }

        for (int i = 0; i < _offerItems.Count; ++i)
        {
            Destroy(_offerItems[i]);
        }

        _instantiatedItems = null;
        _offerItems = null;

        // Works only while Setup's ordering matches the previous one, since the saved index is a
        // position and not an id.
        Setup(packs);
    }

    public void Setup(System.Linq.IOrderedEnumerable<PackItemData.Item> packs)
    {
        if (_setUp) return;

        // Count() walks the ordered sequence once before the loop walks it again.
        _instantiatedItems = new List<GameObject>(packs.Count());
        _offerItems = new List<PackListItem>();

        CheckLastExpired();

        int currentSetup = 0;
        foreach (PackItemData.Item item in packs)
        {
            GameObject newListItem;
            Store.IBuyable buyable = item;
            // Couponfy can swap the buyable for a discounted version through the ref; when it
            // returns true, the discount row is set up from that replacement.
            if (App.Store.Couponfy(ref buyable))
            {
                newListItem = InstantiateListItem(_discountListItem, _content.transform);

                DiscountListItem discountListItem = newListItem.GetComponent<DiscountListItem>();
                discountListItem.Setup(buyable as PackItemData.DiscountItem);
            }
            else
            {
                newListItem = InstantiateListItem(_listItem, _content.transform);

                StoreListItem packListItem = newListItem.GetComponent<StoreListItem>();
                packListItem.Setup(item);
            }

            // Offer rows subscribe RemoveFromList to both expiry and purchase, so either event
            // takes the row out.
            if (item.Category == PackItemData.PackCategory.Offers)
            {
                PackListItem packListItem = newListItem.GetComponent<PackListItem>();
                packListItem.Setup(item);

                _offerItems.Add(packListItem);

                packListItem.EventPackExpired += RemoveFromList;
                packListItem.EventPackBought += RemoveFromList;
            }

            // currentSetup counts rows in the order they are built; the row at the saved position
            // replays the animation, and IAP purchases get their own timing.
            if (_purchaseWrapper.isValid && currentSetup == _purchaseWrapper.index)
            {
                _purchaseWrapper.isValid = false;
                StoreListItem packListItem = newListItem.GetComponent<StoreListItem>();
                if (packListItem != null)
                {
                    packListItem.ForceShowPurchaseSuccesfullAnimation(_purchaseWrapper.isIap);
                }
            }

            ++currentSetup;

            _instantiatedItems.Add(newListItem);
        }

        _setUp = true;
    }

    /// <summary>
    /// Hides the slot and shows it only when OffersStats reports a last expired pack. It runs on
    /// setup and after each removal, because removing an offer can change that pack.
    /// </summary>
    private void CheckLastExpired()
    {
        if (_lastExpired == null) return;

        _lastExpired.gameObject.SetActive(false);

        PackItemData lastExpiredPack = App.OffersStats.GetLastExpiredPack();
        if(lastExpiredPack != null)
        {
            _lastExpired.Setup(lastExpiredPack.CreatePackItem());
            _lastExpired.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// SetParent keeps world position by default, so local position and scale are reset afterwards
    /// to place the row at the parent's origin at unit scale.
    /// </summary>
    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject newListItem = Instantiate(item);
        newListItem.SetActive(true);
        newListItem.transform.SetParent(parent);
        newListItem.transform.localPosition = Vector3.zero;
        newListItem.transform.localScale = Vector3.one;

        return newListItem;
    }

    /// <summary>
    /// Matches by UniqueId; an id that no tracked offer row has is ignored. The row is dropped from
    /// both lists before it is destroyed.
    /// </summary>
    private void RemoveFromList(UniqueId id)
    {
        PackListItem toRemove = _offerItems.Find(x => x.Item.Data.UniqueId == id);
        if(toRemove != null)
        {
            _instantiatedItems.Remove(toRemove.gameObject);
            _offerItems.Remove(toRemove);

            Destroy(toRemove.gameObject);

            CheckLastExpired();
        }
    }

    /// <summary>
    /// Writes 1 under each offer row's seen key and saves PlayerPrefs once at the end.
    /// </summary>
    public void SetAsShown()
    {
        foreach(PackListItem packListItem in _offerItems)
        {
            string seenKey = App.OffersStats.GetSeenKey(packListItem.Item.Data);
            PlayerPrefs.SetInt(seenKey, 1);
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Keeps Offers packs that have an IapId and an unlocked rank, then pack items that pass the
    /// tournament-medal check, can still be bought, have not expired and count as seen. The lazy
    /// query runs once for Count and again to fill the list; with no match, offers is null and the
    /// result is false.
    /// </summary>
    public static bool CheckNewOffer(out List<PackItemData.Item> offers)
    {
        IEnumerable<PackItemData.Item> availableOffers = App.Packs.Where(p => p.Category == PackItemData.PackCategory.Offers && p.BaseStoreInfo.IapId != null && App.UserProfile.IsRankUnlocked(p))
            .Select(p => p.CreatePackItem())
            .Where(pi => App.UserProfile.IsPackUnlockedTournamentMedal(pi) && App.OffersStats.PackCanBuy(pi.Data) && !App.OffersStats.PackHasExpired(pi.Data) && App.OffersStats.PackSeen(pi.Data));

        if(availableOffers != null && availableOffers.Count() > 0)
        {
            offers = new List<PackItemData.Item>(availableOffers);
            return true;
        }

        offers = null;

        return false;
    }
}
