using Framework;
using System.Collections.Generic;
using System.Linq;
using static Store;
using BRIBEVEL.Modules;
using UnityEngine;

/// <summary>
/// Tracks per-player offer state in PlayerPrefs, using keys prefixed with the public profile id so
/// that two accounts on one device do not share state.
/// </summary>
public class OffersStatsController : MonoBehaviour
{
    private class Config
    {
        public static readonly Config Default = new Config();

        /// <summary>
        /// Index into the serialized offer groups, chosen by remote config; an index out of range
        /// falls back to group 0.
        /// </summary>
        public int Group = 1;
    }

    [System.Serializable]
    private class OfferGroup
    {
        public List<OfferStats> Offer;
    }

    [System.Serializable]
    public class OfferStats
    {
        public PackItemData packItemData;
        public int showOrder;

        public string GetExpirationKey()
        {
            // The key is the profile id followed by the pack id and a suffix; the four suffixes
            // keep each pack's expiration, seen, popup and shown-count values apart.
            return App.UserProfile.PublicId + packItemData.UniqueId.ToString() + "Expiration";
        }

        public string GetSeenKey()
        {
            return App.UserProfile.PublicId + packItemData.UniqueId.ToString() + "Seen";
        }

        public string GetPopUpKey()
        {
            return App.UserProfile.PublicId + packItemData.UniqueId.ToString() + "PopUp";
        }

        private string GetTimesShownKey()
        {
            return App.UserProfile.PublicId + packItemData.UniqueId.ToString() + "Shown";
        }

        /// <summary>
        /// Returns true if one offer has to be shown, and has not been shown yet
        /// </summary>
        /// <returns></returns>
        public bool GetAvaibleAndNotSeen()
        {
            var key = GetSeenKey();
            var seen = PlayerPrefs.GetInt(key, 0) == 1;
            return !seen;
        }

        public void SetSeen(bool seen)
        {
            var key = GetSeenKey();
            var pref = (seen == true) ? 1 : 0;
            PlayerPrefs.SetInt(key, pref);
            PlayerPrefs.Save();
        }

        public bool GetPopUp()
        {
            var key = GetPopUpKey();
            var seen = PlayerPrefs.GetInt(key, 0) == 1;
            return seen;
        }

        public void SetPopUp(bool seen)
        {
            var key = GetPopUpKey();
            var pref = (seen == true) ? 1 : 0;
            PlayerPrefs.SetInt(key, pref);
            PlayerPrefs.Save();
        }

        public int GetTimesShown()
        {
            return PlayerPrefs.GetInt(GetTimesShownKey(), defaultValue: 0);
        }

        public void SetTimesShown(int times)
        {
            PlayerPrefs.SetInt(GetTimesShownKey(), times);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns true if we have reached the expiration date, and we have to reshow the offer.
        /// </summary>
        /// <returns></returns>
        public bool HasExpired()
        {
            var key = GetExpirationKey();
            // "NOT-SET" is the sentinel for "no expiration stored", and ResetKeys writes it back.
            var savedDate = PlayerPrefs.GetString(key, "NOT-SET");

            if (savedDate == "NOT-SET")
            {
                return false;
            }
            // Parses using the current culture; the stored string must be in a format
            // DateTime.Parse accepts.
            var parsedDate = System.DateTime.Parse(savedDate);

            var remainingTime = (parsedDate - App.UserProfileData.UtcNow);
            // A negative remaining time means the expiration has passed, e.g. expiring at 10:00
            // and checked at 10:05 gives -5 minutes, so the method returns true.
            return (remainingTime.TotalMilliseconds < 0);
        }

        public System.TimeSpan GetSpanSinceExpiration()
        {
            var key = GetExpirationKey();
            var savedDate = PlayerPrefs.GetString(key, "NOT-SET");

            if (savedDate == "NOT-SET")
            {
                // With no date stored, the span is MaxValue, so the smallest-span searches skip
                // this offer unless no other offer has a date.
                return System.TimeSpan.MaxValue;
            }
            var parsedDate = System.DateTime.Parse(savedDate);

            var timeSpan = (App.UserProfileData.UtcNow - parsedDate);
            return timeSpan;
        }

        /// <summary>
        /// This pack can be bought or there is an error with the store(you are in trial monthcoin)
        /// </summary>
        /// <returns></returns>
        public bool CanBuy()
        {
            var orderError = App.Store.CanBuy(packItemData.CreatePackItem(), Store.Currency.Iap);
            return orderError == OrderError.None;
        }

        public void ResetKeys()
        {
            var key = GetExpirationKey();
            PlayerPrefs.SetString(key, "NOT-SET");
            var seenkey = GetSeenKey();
            PlayerPrefs.SetInt(seenkey, 0);
            var popUpkey = GetPopUpKey();
            PlayerPrefs.SetInt(popUpkey, 0);
            PlayerPrefs.Save();
        }
    }

    [SerializeField]
    private List<OfferGroup> _offersGroup;

    private static Config GetConfig()
    {
        return RemoteConfig.Get("OffersStats", Config.Default);
    }

    private List<OfferStats> Offers
    {
        get
        {
            var config = GetConfig();
            // Group comes from remote config, so an out-of-range index falls back to the first
            // group rather than throwing.
            if (config.Group < _offersGroup.Count)
            {
                return _offersGroup[config.Group].Offer;
            }

            return _offersGroup[0].Offer;
        }
    }

    /// <summary>
    /// Retrieves the playerprefs key used to store the expiration date of one Pack, OfferStats contains the full information about one pack
    /// including a pack instance
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public string GetExpirationKey(PackItemData item)
    {
        // Packs not listed in the active group return an empty key instead of null.
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            return string.Empty;
        }

        return offerStats.GetExpirationKey();
    }

    public string GetSeenKey(PackItemData item)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            return string.Empty;
        }

        return offerStats.GetSeenKey();
    }

    /// <summary>
    /// This method will be used by the ShopPack, to know if the timer should be shown.
    ///
    /// Returns true if we are passed the expiration date. Which means it should display a timer 0
    ///
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool PackHasExpired(PackItemData item)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return false;
        }
        return offerStats.HasExpired();
    }

    public bool PackCanBuy(PackItemData item)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return false;
        }
        return offerStats.CanBuy();
    }

    public bool PackSeen(PackItemData item)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return false;
        }
        return offerStats.GetAvaibleAndNotSeen();
    }

    public bool PackPopUp(PackItemData item)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return false;
        }
        return offerStats.GetPopUp();
    }

    public void SetPackPopUp(PackItemData item, bool seen)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return;
        }
        offerStats.SetPopUp(seen);
    }

    public void SetTimesShown(PackItemData item, int plus)
    {
        var offerStats = Offers.Find(x => x.packItemData.UniqueId == item.UniqueId);
        if (offerStats == null)
        {
            // Not all packs are using the OffersStats
            return;
        }
        offerStats.SetTimesShown(offerStats.GetTimesShown() + plus);
    }

    public PackItemData GetLastExpiredPack()
    {
        // Check every offer, and returns the one that needs to be shown.
        var listExpiredShown = Offers.FindAll(x => x.HasExpired() && x.CanBuy());
        // FindAll never returns null, so this branch always runs; an empty list gives null through
        // itemToShow.
        if (listExpiredShown != null)
        {
            var longestSpan = System.TimeSpan.MaxValue;
            PackItemData itemToShow = null;

            foreach (var offer in listExpiredShown)
            {
                // Picks the offer with the smallest time since expiration, meaning the one that
                // expired most recently.
                if (offer.GetSpanSinceExpiration() < longestSpan)
                {
                    longestSpan = offer.GetSpanSinceExpiration();
                    itemToShow = offer.packItemData;
                }
            }

            return itemToShow;
        }

        return null;
    }

    /// <summary>
    /// Should called by:
    ///     IapController-OnInitializedPurchase()
    ///         When offers are initialized(they have exparitation date) calls this method to check if we have to reshow one offer that has expired.
    ///
    /// After that call the OffersController-UpdateInfo() will check if one offer has expired and call GetLastExpiredPack, this means
    /// one offer has expired and we need to show it.
    /// </summary>
    public void CheckShouldReshowOffer()
    {
        // Bail out while any offer that has been shown still has no stored expiration.
        if (Offers.Any(x => x.GetTimesShown() > 0 && PlayerPrefs.GetString(x.GetExpirationKey(), "NOT-SET") == "NOT-SET"))
        {
            // Temporal fix: if one of the offers has NOT-SET expiration, we should return here and not check discounts
            return;
        }

        var longestSpan = System.TimeSpan.MaxValue;
        PackItemData itemToReSet = null;

        var listExpiredShown = Offers.FindAll(x => x.CanBuy() && App.UserProfile.IsRankUnlocked(x.packItemData)
            && App.UserProfile.IsPackUnlockedTournamentMedal(x.packItemData.CreatePackItem()));
        foreach (var offer in listExpiredShown)
        {
            // Finds the smallest time since expiration among buyable, unlocked offers.
            if (offer.GetSpanSinceExpiration() < longestSpan)
            {
                longestSpan = offer.GetSpanSinceExpiration();
                itemToReSet = offer.packItemData;
            }
        }

        //If the shortest time since the expiration is bigger than seven days, reset the least shown offer
        if (itemToReSet != null)
        {
            // The reset happens only when even the most recent expiration is more than 7 days old,
            // e.g. 8 days triggers it and 6 days does not.
            if (longestSpan > System.TimeSpan.FromDays(7))
            {
                // The least-shown offer goes first, and ties are broken by showOrder; clearing its
                // keys makes it eligible to be shown again.
                var orderedList = listExpiredShown.OrderBy(x => x.GetTimesShown()).ThenBy(x => x.showOrder);
                orderedList.First().ResetKeys();
                Debug.Log(orderedList.First().packItemData.Name);
            }
        }
    }

    public List<PackItemData.Item> GetAllAvaiableOffer()
    {
        // Only offers that have not expired, can be bought and are unlocked are returned, each as
        // a fresh pack item.
        var listAvaiable = Offers.FindAll(x => !x.HasExpired() && x.CanBuy() && App.UserProfile.IsRankUnlocked(x.packItemData)
            && App.UserProfile.IsPackUnlockedTournamentMedal(x.packItemData.CreatePackItem()));

        var itemsAvaiable = new List<PackItemData.Item>();

        foreach (var offer in listAvaiable)
        {
            itemsAvaiable.Add(offer.packItemData.CreatePackItem());
        }

        return itemsAvaiable;
    }


}
