/*
 * Drives the garage side bar: VIP level and points, VIP and coupon panels, coupon countdowns, the
 * tournament medal and the new-mission warning. Awake wires the static parts and hooks
 * App.ServerSyncDone, and OnServerSyncDone then subscribes to the profile's coupon and VIP events
 * and runs every handler once so the UI matches the loaded profile. The coupon handlers cache the
 * current coupon items in fields, and Update reads those fields each frame to redraw the time
 * left. OnDestroy removes the same subscriptions, checking first that the App singleton and
 * profile still exist.
 */
using System;
using Framework;
using GameScreen;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class GarageSideBar : Window
{
    [SerializeField] private GameObject _newMissionWarning;
    [SerializeField] private GameObject _dailyMissionContentButton;
    [SerializeField] private GameObject _xmasButton;

    [SerializeField] private MissionsWindow _missionsWindow;
    [SerializeField] private CouponsListWindow _couponsWindow;
    [SerializeField] private VipLevelInfoWindow _vipLevelWindow;
    [SerializeField] private GameObject _vipSubscriptionPanel;
    [SerializeField] private GameObject _vipPanel;


    [SerializeField]
    private GameObject _tournamentMedalPanel;

    [SerializeField] private Image _tournamentMedal;
    [SerializeField] private Text _medalName;
    [SerializeField] private Text _timeLeft;
    [SerializeField] private Text _timeLeftTournament;

    [SerializeField]
    private Slider _vipLevelSlider;
    [SerializeField] private Text _currentVipLevel;
    [SerializeField] private Text _nextVipLevel;
    [SerializeField] private GameObject _maxedOutUI;

    [SerializeField] private GameObject _discountCouponButton;
    [SerializeField] private GameObject _hcRewardCouponButton;

    [SerializeField] private Text _couponDiscountTimeLeft;
    [SerializeField] private Text _couponDiscountBenefit;
    [SerializeField] private Text _couponHcRewardTimeLeft;
    [SerializeField] private Text _couponHcRewardBenefit;

    [SerializeField] private GameObject _vipInfoPanel;

    [SerializeField] private Material _bwMaterial;
    [SerializeField] private GameObject _goToCouponsWindow;

    [SerializeField] private DailyMissionReward _hcRewardAnim;

    [SerializeField] private GameObject _screenshotButton;

    [SerializeField] private ScreenManager _screenManager;

    private DiscountCouponData.Item _discountCouponItem;
    private HcRewardCouponData.Item _hcRewardCouponItem;

    private bool _viewdCoupons;

    /// <summary>
    /// True only when the App singleton exists, a profile is loaded and the player has more than
    /// three battles, so a player with exactly 3 battles does not see the panel but one with 4
    /// does.
    /// </summary>
    private bool ShouldShowVipPanel
    {
        get { return Singleton<App>.IsValid && App.UserProfile != null && App.UserProfile.Stats.Battles > 3; }
    }

    protected override void Awake()
    {
        base.Awake();

        _vipInfoPanel.SetActive(ShouldShowVipPanel);


        _dailyMissionContentButton.SetActive(App.MissionsManager.DailyMissionEnabled);

        _missionsWindow.EventOnCloseTransitionFinished += OnMissionWindowClosed;

        _screenshotButton.SetActive(SnapshotConfig.ScreenshotEnabled() && SnapshotConfig.PlayedEnoughBattles);

        // The handler is added before the profile check so that later syncs still refresh the bar.
        App.ServerSyncDone += OnServerSyncDone;

        
        // The profile can already be loaded by the time Awake runs, when the sync event would not
        // fire for this instance, so the refresh is run directly in that case.
        if (App.UserProfile != null)
        {
            OnServerSyncDone();
        }
    }

    private void OnServerSyncDone()
    {
        // Each handler is removed before it is added so repeated server syncs leave exactly one
        // subscription per event instead of stacking duplicates.
        App.UserProfile.HcRewardCouponChanged -= OnHcRewardCouponChanged;
        App.UserProfile.HcRewardCouponChanged += OnHcRewardCouponChanged;
        App.UserProfile.DiscountCouponChanged -= OnDiscountCouponChanged;
        App.UserProfile.DiscountCouponChanged += OnDiscountCouponChanged;

        App.UserProfile.VipLevelChanged -= OnVipLevelChanged;
        App.UserProfile.VipLevelChanged += OnVipLevelChanged;
        App.UserProfile.VipPointsChanged -= OnVipPointsChanged;
        App.UserProfile.VipPointsChanged += OnVipPointsChanged;
        App.UserProfile.VipEndingDateChanged -= OnVipEndingDateChanged;
        App.UserProfile.VipEndingDateChanged += OnVipEndingDateChanged;

        // Runs every handler once so the UI reflects the freshly synced profile even if no change
        // event follows.
        OnHcRewardCouponChanged();
        OnDiscountCouponChanged();

        OnVipLevelChanged();

        // The arguments are ignored by the handler, which reads the points from the profile
        // itself.
        OnVipPointsChanged(0, 0);

        OnVipEndingDateChanged();
    }

    private void OnHcRewardCouponChanged()
    {
        // The cached item may become null, and Update relies on this field to decide whether to
        // draw a countdown.
        _hcRewardCouponItem = App.UserProfile.HcRewardCoupon;

        if (App.UserProfile.HcRewardCoupon != null)
        {
            _couponHcRewardBenefit.text = _hcRewardCouponItem.Data.HcReward.ToString();
        }

        // Both coupon handlers end here so each button's visibility always follows the cached
        // items, whichever coupon changed.
        OnSomeCouponChanged();
    }

    private void OnDiscountCouponChanged()
    {
        _discountCouponItem = App.UserProfile.DiscountCoupon;

        if (App.UserProfile.DiscountCoupon != null)
        {
            _couponDiscountBenefit.text = _discountCouponItem.Data.Discount;
        }

        OnSomeCouponChanged();
    }

    private void OnSomeCouponChanged()
    {
        _discountCouponButton.SetActive(_discountCouponItem != null);
        _hcRewardCouponButton.SetActive(_hcRewardCouponItem != null);
    }

    private void OnVipLevelChanged()
    {
        var currentLevel = App.UserProfile.VipLevel;
        var nextLevel = App.UserProfileData.VipLevels.GetNext(currentLevel);

        // The level Title is used as a format string with the level number as its {0} argument.
        _currentVipLevel.text = String.Format(currentLevel.Title, currentLevel.VipLevel);

        if (nextLevel != null)
        {
            _nextVipLevel.text = String.Format(nextLevel.Title, nextLevel.VipLevel);

            _vipLevelSlider.gameObject.SetActive(true);
            _currentVipLevel.gameObject.SetActive(true);
            _nextVipLevel.gameObject.SetActive(true);
            _maxedOutUI.SetActive(false);
        }
        else
        {
            _vipLevelSlider.gameObject.SetActive(false);
            _currentVipLevel.gameObject.SetActive(false);
            _nextVipLevel.gameObject.SetActive(false);
            _maxedOutUI.SetActive(true);
        }
    }

    private void OnVipPointsChanged(int oldVal, int newVal)
    {
        var currentPoints = App.UserProfile.VipPoints;
        // The level is derived from the point total here, not taken from UserProfile.VipLevel.
        var currentLevel = App.UserProfileData.VipLevels.GetByVipPoints(currentPoints);
        var nextLevel = App.UserProfileData.VipLevels.GetNext(currentLevel);

        if (nextLevel != null)
        {
            // The slider covers only the span of the current level. For example, if the current
            // level starts at 100 points and the next at 250, with 180 points the range is 0..150
            // and the value is 80.
            var max = nextLevel.VipPointsNeeded - currentLevel.VipPointsNeeded;
            var val = currentPoints - currentLevel.VipPointsNeeded;

            _vipLevelSlider.maxValue = max;
            _vipLevelSlider.minValue = 0;
            _vipLevelSlider.value = val;

            _vipLevelSlider.gameObject.SetActive(true);
            _currentVipLevel.gameObject.SetActive(true);
            _nextVipLevel.gameObject.SetActive(true);
            _maxedOutUI.SetActive(false);
        }
        else
        {
            _vipLevelSlider.gameObject.SetActive(false);
            _currentVipLevel.gameObject.SetActive(false);
            _nextVipLevel.gameObject.SetActive(false);
            _maxedOutUI.SetActive(true);
        }
    }

    private void OnVipEndingDateChanged()
    {
        var hasVip = App.UserProfile.HasVip;

        // Without VIP every Image in the VIP info panel is drawn with the black-and-white
        // material; a null material puts back the default one.
        var targetMaterial = _bwMaterial;
        if (hasVip)
        {
            targetMaterial = null;
        }

        // Passing true also includes inactive children, so hidden images are already greyed when
        // they appear.
        var images = _vipInfoPanel.GetComponentsInChildren(typeof(Image), true);

        foreach (Image image in images)
        {
            // Images tagged IgnoreBW keep their own material either way.
            if (image.tag != "IgnoreBW")
            {
                image.material = targetMaterial;
            }
        }

        // The shortcut to the coupons window is shown only to players without VIP.
        _goToCouponsWindow.SetActive(!hasVip);
    }

    private void OnMissionWindowClosed(Window obj)
    {
        // The warning stays on while any mission remains uncollected.
        _newMissionWarning.SetActive(!App.MissionsManager.CollectedEveryMission());
    }

    private void OnDestroy()
    {
        _missionsWindow.EventOnCloseTransitionFinished -= OnMissionWindowClosed;

        // At shutdown the App singleton may already be gone, so it is checked before
        // unsubscribing.
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSyncDone;

            if (App.UserProfile != null)
            {
                App.UserProfile.HcRewardCouponChanged -= OnHcRewardCouponChanged;
                App.UserProfile.DiscountCouponChanged -= OnDiscountCouponChanged;
                App.UserProfile.VipLevelChanged -= OnVipLevelChanged;
                App.UserProfile.VipPointsChanged -= OnVipPointsChanged;
                App.UserProfile.VipEndingDateChanged -= OnVipEndingDateChanged;
            }
        }
    }

    public override void Show()
    {
        base.Show();

        OnDailyMissionUpdated();
    }

    public void OnDailyMissionUpdated()
    {
        // Leaves the warning untouched until daily missions have been loaded.
        if (App.MissionsManager.DailyMissions == null)
        {
            return;
        }

        if (App.MissionsManager.IsSessionFirstMissions && App.MissionsManager.CollectedEveryMission())
        {
            _newMissionWarning.SetActive(false);
            return;
        }

        _newMissionWarning.SetActive(!App.MissionsManager.CollectedEveryMission());
    }

    private void Update()
    {
        // The cached coupon items and the medal list come from the profile, so nothing is drawn
        // before a profile exists.
        if (!Singleton<App>.IsValid || App.UserProfile == null)
        {
            return;
        }

        if (_hcRewardCouponItem != null)
        {
            var expireDateTime = _hcRewardCouponItem.ExpireTime;

            var startDateTime = App.UserProfileData.UtcNow;

            // The time left is recomputed each frame from the profile's server-based UtcNow, and
            // it is clamped so an expired coupon shows zero rather than a negative span.
            var timeLeft = expireDateTime - startDateTime;

            if (timeLeft < TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }

            var timeLeftStr = string.Format("{0}", Utils.FormatTimeSpanShorter(timeLeft));

            _couponHcRewardTimeLeft.text = timeLeftStr;
        }

        if (_discountCouponItem != null)
        {
            var expireDateTime = _discountCouponItem.ExpireTime;

            var startDateTime = App.UserProfileData.UtcNow;

            var timeLeft = expireDateTime - startDateTime;

            if (timeLeft < TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }

            var timeLeftStr = string.Format("{0}", Utils.FormatTimeSpanShorter(timeLeft));

            _couponDiscountTimeLeft.text = timeLeftStr;
        }


        // The panel is hidden at the start of each frame and shown again only while a medal with
        // ResetByLeague exists, so it disappears as soon as no such medal remains.
        _tournamentMedalPanel.SetActive(false);

        if (App.UserProfile.Medals != null)
        {
            // Only the first matching medal is shown.
            var medal = App.UserProfile.Medals.Find(x => x.ResetByLeague);


            if (medal != null)
            {
                _tournamentMedalPanel.SetActive(true);
                _timeLeftTournament.text = Utils.FormatTimeSpanShorter(LeagueController.TimeToNextReset);

                _tournamentMedal.gameObject.SetActive(true);

                _tournamentMedal.sprite = medal.Sprite;
                _medalName.text = medal.Title;
            }
        }
    }

    public void PressedRewardCoupon()
    {
        // The reward animation plays only for a VIP player who holds a reward coupon.
        if (App.UserProfile.HasVip && App.UserProfile.HcRewardCoupon != null)
        {
            _hcRewardAnim.Activate(3);
        }
    }

    public void PressedVip()
    {
        _screenManager.AppendWindow(_vipLevelWindow);

        // The coupons window is stacked after the VIP window at most once per lifetime of this
        // component, and only if the player holds a coupon.
        if (!_viewdCoupons)
        {
            if (App.UserProfile.HcRewardCoupon != null || App.UserProfile.DiscountCoupon != null)
            {
                _viewdCoupons = true;
                _screenManager.AppendWindow(_couponsWindow);
            }
        }
    }
}
