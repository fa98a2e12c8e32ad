/*
 * Lists the user's coupons and rebuilds the whole list whenever coupon or VIP data changes. After
 * each server sync it resubscribes Refresh to four profile events and refreshes. Refresh destroys
 * every row, and Setup recreates them: first the current discount and reward coupons (active only
 * with VIP), then all pending coupons, greyed out under the pending title. The VIP and non-VIP
 * groups are toggled to match.
 */
using UnityEngine;
using UnityEngine.UI;

public class CouponsListWindow : GameScreen.Window
{
    [SerializeField]
    private GameObject _discountListItem;

    [SerializeField]
    private GameObject _rewardListItem;

    [SerializeField]
    private RectTransform _content;

    [SerializeField]
    private GameObject _vipGroup;

    [SerializeField]
    private GameObject _noVipGroup;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _pendingTitle;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _activeDiscountTitle;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _activeRewardTitle;

    protected override void Awake()
    {
        base.Awake();
        // Subscribing here and also calling OnServerSync when a profile already exists covers a
        // window opened either before or after the first sync.
        App.ServerSyncDone += OnServerSync;
        if (App.UserProfile != null)
        {
            OnServerSync();
        }
    }

    void OnDestroy()
    {
        // Skips teardown once App is gone.
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSync;
            if (App.UserProfile != null)
            {
                App.UserProfile.VipEndingDateChanged -= Refresh;
                App.UserProfile.DiscountCouponChanged -= Refresh;
                App.UserProfile.HcRewardCouponChanged -= Refresh;
                App.UserProfile.VipLevelChanged -= Refresh;
            }
        }
    }

    private void OnServerSync()
    {
        // Removing before adding keeps one subscription per event, because this runs on every
        // sync. Removing an absent handler does nothing.
        App.UserProfile.VipEndingDateChanged -= Refresh;
        App.UserProfile.VipEndingDateChanged += Refresh;
        App.UserProfile.DiscountCouponChanged -= Refresh;
        App.UserProfile.DiscountCouponChanged += Refresh;
        App.UserProfile.HcRewardCouponChanged -= Refresh;
        App.UserProfile.HcRewardCouponChanged += Refresh;
        App.UserProfile.VipLevelChanged -= Refresh;
        App.UserProfile.VipLevelChanged += Refresh;
        Refresh();
    }

    private void Setup()
    {
        if (!Framework.Singleton<App>.IsValid || App.UserProfile == null)
        {
            return;
        }

        var hasVip = App.UserProfile.HasVip;
        // Exactly one of the two groups is visible.
        _vipGroup.SetActive(hasVip);
        _noVipGroup.SetActive(!hasVip);

        // Localized once and shared by every pending row.
        var pendingText = _pendingTitle.GetLocalized();
        SetupCoupon(App.UserProfile.DiscountCoupon, hasVip, _activeDiscountTitle.GetLocalized());
        SetupCoupon(App.UserProfile.HcRewardCoupon, hasVip, _activeRewardTitle.GetLocalized());
        foreach (DiscountCouponData.Item c in App.UserProfile.PendingDiscountCoupons)
        {
            SetupCoupon(c, false, pendingText);
        }

        foreach (HcRewardCouponData.Item c in App.UserProfile.PendingHcRewardCoupons)
        {
            SetupCoupon(c, false, pendingText);
        }
    }

    private void Refresh()
    {
        // Destroy takes effect at the end of the frame, so the old rows are still children while
        // Setup adds the new ones.
        RemoveAll();

        // Setup window
        Setup();
    }

    void SetupCoupon(DiscountCouponData.Item coupon, bool active, string title = null)
    {
        // A null coupon means there is none, and no row is made.
        if (coupon != null)
        {
            GameObject list_item = InstantiateListItem(_discountListItem, _content);
            var item = list_item.GetComponent<CouponDiscountListItem>();
            item.Setup(coupon, active);
            // A null title keeps the title from the prefab.
            if (title != null)
            {
                item.SetTitle(title);
            }
        }
    }

    void SetupCoupon(HcRewardCouponData.Item coupon, bool active, string title = null)
    {
        if (coupon != null)
        {
            GameObject list_item = InstantiateListItem(_rewardListItem, _content);
            var item = list_item.GetComponent<CouponRewardListItem>();
            item.Setup(coupon, active);
            if (title != null)
            {
                item.SetTitle(title);
            }
        }
    }

    /// <summary>
    /// Activates the copy even if the prefab is inactive, then resets local position and scale
    /// after parenting so the row sits at the content origin at unit scale.
    /// </summary>
    GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        var list_item = Instantiate(item);
        list_item.SetActive(true);
        list_item.transform.SetParent(parent);
        list_item.transform.localPosition = Vector3.zero;
        list_item.transform.localScale = Vector3.one;
        return list_item;
    }

    private void RemoveAll()
    {
        foreach (Transform child in _content)
        {
            Destroy(child.gameObject);
        }
    }

}
