/*
 * Keeps a VIP coupons panel in step with the user profile: the active discount coupon, the active
 * hard-currency reward coupon, and the queues of pending ones. Awake hooks server sync, and each
 * sync binds four profile change events to Setup. Setup rebuilds the queue rows and restyles both
 * active coupons, while Update refreshes their countdowns each frame from the items Setup cached.
 * Without VIP both active coupons are drawn in grayscale and a go-to-store panel shows. The press
 * handlers open store tabs or, for a VIP reward coupon, claim it and play the reward animation.
 */
using System;
using System.Collections.Generic;
using GameScreen;
using static Store;
using UnityEngine;
using UnityEngine.UI;

public class CouponsWindow : Window
{
    [SerializeField] private Text _rewardBenefit;
    [SerializeField] private Text _rewardTimeLeft;
    [SerializeField] private Text _discountBenefit;
    [SerializeField] private Text _discountTimeLeft;
    [SerializeField] private GameObject _goToStorePanel;
    [SerializeField] private GameObject _queuePanel;
    [SerializeField] private GameObject _discountQueueListItem;
    [SerializeField] private GameObject _rewardQueueListItem;
    [SerializeField] private RectTransform _discountQueueContent;
    [SerializeField] private RectTransform _rewardQueueContent;
    [SerializeField] private GameObject _activeDiscountCoupon;
    [SerializeField] private GameObject _activeRewardCoupon;
    [SerializeField] private Material _grayscaleMaterial;
    [SerializeField] private GameScreen.ScreenManager _screenManager;
    [SerializeField] private GameScreen.UIScreen _storeScreen;
    [SerializeField] private StoreWindow _storeWindow;
    [SerializeField] private RewardCouponClaimer _rewardCouponClaimer;
    [SerializeField] private DailyMissionReward _hcRewardAnim;

    /// <summary>
    /// Cached by SetupActiveDiscount and SetupActiveReward; null means no active coupon, which
    /// stops Update from writing that countdown.
    /// </summary>
    private DiscountCouponData.Item _discountCouponItem;
    private HcRewardCouponData.Item _hcRewardCouponItem;
    /// <summary>
    /// Spawned queue rows, kept so the next SetupQueues can destroy them before rebuilding.
    /// </summary>
    private List<CouponQueueListItem> _discountItems;
    private List<CouponQueueListItem> _rewardItems;

    protected override void Awake()
    {
        base.Awake();
        _discountItems = new List<CouponQueueListItem>(2);
        _rewardItems = new List<CouponQueueListItem>(2);
        App.ServerSyncDone += OnServerSync;

        // If a profile already exists when this window wakes, the handler runs now instead of
        // waiting for the next ServerSyncDone.
        if (App.UserProfile != null)
        {
            OnServerSync();
        }
    }

    void OnDestroy()
    {
        // Skips unsubscribing when the App singleton is no longer valid, and skips the profile
        // events when there is no profile.
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSync;

            if (App.UserProfile != null)
            {
                App.UserProfile.VipEndingDateChanged -= Setup;
                App.UserProfile.DiscountCouponChanged -= Setup;
                App.UserProfile.HcRewardCouponChanged -= Setup;
                App.UserProfile.VipLevelChanged -= Setup;
            }
        }
    }

    private void OnServerSync()
    {
        // Each event is removed before it is added, so repeated syncs leave one Setup subscription
        // per event instead of stacking duplicates that would run Setup several times per change.
        App.UserProfile.VipEndingDateChanged -= Setup;
        App.UserProfile.VipEndingDateChanged += Setup;
        App.UserProfile.DiscountCouponChanged -= Setup;
        App.UserProfile.DiscountCouponChanged += Setup;
        App.UserProfile.HcRewardCouponChanged -= Setup;
        App.UserProfile.HcRewardCouponChanged += Setup;
        App.UserProfile.VipLevelChanged -= Setup;
        App.UserProfile.VipLevelChanged += Setup;
        Setup();
    }
    
    private void Update()
    {
        if (!Framework.Singleton<App>.IsValid || App.UserProfile == null) { return; }

        if (_hcRewardCouponItem != null)
        {
            var endTime = _hcRewardCouponItem.ExpireTime;
            // Time left is measured against the profile's UtcNow and clamped at zero, e.g. expiry
            // 10:00 and now 10:05 gives minus five minutes, which is shown as zero.
            var timeLeft = endTime - App.UserProfileData.UtcNow;

            if (timeLeft < TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }

            _rewardTimeLeft.text = string.Format("{0}", Utils.FormatTimeSpanShorter(timeLeft));
        }

        if (_discountCouponItem != null)
        {
            var endTime = _discountCouponItem.ExpireTime;
            var timeLeft = endTime - App.UserProfileData.UtcNow;

            if (timeLeft < TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }

            _discountTimeLeft.text = string.Format("{0}", Utils.FormatTimeSpanShorter(timeLeft));
        }
    }

    private void Setup()
    {
        // HasVip is read once, so the queues, both active coupons and the store panel are all
        // styled from the same value.
        var hasVip = App.UserProfile.HasVip;
        SetupQueues();
        SetupActiveDiscount(hasVip);
        SetupActiveReward(hasVip);
        _goToStorePanel.SetActive(!hasVip);
    }

    private void SetupActiveDiscount(bool hasVip)
    {
        _discountCouponItem = App.UserProfile.DiscountCoupon;
        _discountBenefit.gameObject.SetActive(_discountCouponItem != null);
        _discountTimeLeft.gameObject.SetActive(_discountCouponItem != null);
        // A null material puts the images back on their default material; without VIP every Image
        // under the coupon, inactive ones included, gets the grayscale material.
        var matUsed = hasVip ? null : _grayscaleMaterial;
        var parentComponents = _activeDiscountCoupon.GetComponentsInChildren(typeof(Image), true);
        foreach (Image component in parentComponents)
        {
            component.material = matUsed;
        }

        var discountItem = App.UserProfile.DiscountCoupon;
        if (discountItem != null)
        {
            _discountBenefit.text = discountItem.Data.Discount;
        }
    }

    private void SetupActiveReward(bool hasVip)
    {
        _hcRewardCouponItem = App.UserProfile.HcRewardCoupon;
        _rewardTimeLeft.gameObject.SetActive(_hcRewardCouponItem != null);
        _rewardBenefit.gameObject.SetActive(_hcRewardCouponItem != null);
        var matUsed = hasVip ? null : _grayscaleMaterial;
        var parentComponents = _activeRewardCoupon.GetComponentsInChildren(typeof(Image), true);
        foreach (Image component in parentComponents)
        {
            component.material = matUsed;
        }

        var hcRewardItem = App.UserProfile.HcRewardCoupon;
        if (hcRewardItem != null)
        {
            _rewardBenefit.text = hcRewardItem.Data.HcReward.ToString();
        }
    }

    private void SetupQueues()
    {
        ExpirableCouponQueue discountCouponQueue = App.UserProfile.PendingDiscountCoupons;
        ExpirableCouponQueue hcRewardCouponQueue = App.UserProfile.PendingHcRewardCoupons;

        _queuePanel.SetActive(discountCouponQueue.Count > 0 || hcRewardCouponQueue.Count > 0);

        // Old rows are destroyed and the list cleared before respawning, so each call leaves one
        // row per pending coupon.
        _discountItems.ForEach(item => { Destroy(item.gameObject); });
        _discountItems.Clear();
        foreach (IExpirableCoupon discountCoupon in discountCouponQueue)
        {
            var item = InstantiateQueueItem(_discountQueueListItem, _discountQueueContent).GetComponent<CouponQueueListItem>();
            // The cast requires each entry of the pending discount queue to be a
            // DiscountCouponData.Item; any other type throws InvalidCastException.
            item.Setup(((DiscountCouponData.Item) discountCoupon).Data.Discount);
            _discountItems.Add(item);
        }

        _rewardItems.ForEach(item => { Destroy(item.gameObject); });
        _rewardItems.Clear();
        foreach (IExpirableCoupon hcRewardCoupon in hcRewardCouponQueue)
        {
            var item = InstantiateQueueItem(_rewardQueueListItem, _rewardQueueContent).GetComponent<CouponQueueListItem>();
            item.Setup(((HcRewardCouponData.Item) hcRewardCoupon).Data.HcReward.ToString());
            _rewardItems.Add(item);
        }
    }

    private GameObject InstantiateQueueItem(GameObject item, Transform parent)
    {
        // The clone is activated, parented under the content and given local position zero and
        // scale one, so it sits at the parent's origin at unit scale.
        GameObject queueItem = Instantiate(item);
        queueItem.SetActive(true);
        queueItem.transform.SetParent(parent);
        queueItem.transform.localPosition = Vector3.zero;
        queueItem.transform.localScale = Vector3.one;
        return queueItem;
    }

    public void PressedDiscountCoupon()
    {
        // The store screen opens on every press; with no active discount coupon neither tab switch
        // runs.
        _screenManager.ShowScreen(_storeScreen);
        if (App.UserProfile.HasVip && _discountCouponItem != null)
        {
            _storeWindow.ShowHard();
        }
        else if (_discountCouponItem != null)
        {
            _storeWindow.ShowSubscriptions();
        }
    }

    public void PressedRewardCoupon()
    {
        if (App.UserProfile.HasVip && _hcRewardCouponItem != null)
        {
            _rewardCouponClaimer.ClaimHcRewardCoupon();
            // 3 makes DailyMissionReward show its third diamond icon, the one used for three or
            // more.
            _hcRewardAnim.Activate(3);
        }
        else if (_hcRewardCouponItem != null)
        {
            // A reward coupon without VIP sends the user to the subscriptions tab instead of
            // claiming it.
            _screenManager.ShowScreen(_storeScreen);
            _storeWindow.ShowSubscriptions();
        }
    }
}
