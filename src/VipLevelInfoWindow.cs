/*
 * Shows a two-column comparison of VIP levels, a progress slider toward the next level, a benefits
 * table for each column and bottom buttons that lead to the store or to coupons. Awake splits two
 * localized strings at a "{0}" placeholder into pairs of Text components and fills the premium
 * club texts. It then subscribes to the server sync event, and runs the sync handler at once if a
 * profile already exists. The sync handler subscribes to profile change events and calls Setup,
 * which picks the displayed pair of levels, fills both tables and the bottom panel. _leftData and
 * _rightData hold the pair on screen; the arrow handlers shift it one level at a time.
 */
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using System;

public class VipLevelInfoWindow : GameScreen.Window
{
    [SerializeField] private Text _collectHeaderText;
    [SerializeField] private Text _moreBenefitsHeaderText;
    [SerializeField] private Slider _pointsSlider;
    [SerializeField] private LocalizedText _sliderLeftLevel;
    [SerializeField] private LocalizedText _sliderRightLevel;
    [SerializeField] private Text _currentAndNextPoints;
    [SerializeField] private GameObject _maxedOutText;
    /// <summary>
    /// Coupon labels picked by ChooseCouponText: _benefitReward for hard currency rewards,
    /// _benefitCoupon for purchase discounts.
    /// </summary>
    [SerializeField] private LocalizationKey _benefitReward;
    [SerializeField] private LocalizationKey _benefitCoupon;
    /// <summary>
    /// Its localized text is split at the "{0}" placeholder between _collectHeaderText and
    /// _moreBenefitsHeaderText.
    /// </summary>
    [SerializeField] private LocalizationKey _collectHeaderLine;

    [SerializeField] private LocalizedText _leftLevel;
    [SerializeField] private Text _leftLevelText;
    [SerializeField] private Text _leftFundsBenefit;
    [SerializeField] private Text _leftUpgradeBenefit;
    [SerializeField] private Text _leftChestBenefit;
    [SerializeField] private Text _leftCustomsBenefit;
    [SerializeField] private Text _leftCouponBenefit;
    [SerializeField] private Image _leftCouponImage;
    [SerializeField] private Text _leftCouponLabel;
    [SerializeField] private GameObject _leftVipOutline;

    [SerializeField] private LocalizedText _rightLevel;
    [SerializeField] private Text _rightLevelText;
    [SerializeField] private Text _rightFundsBenefit;
    [SerializeField] private Text _rightUpgradeBenefit;
    [SerializeField] private Text _rightChestBenefit;
    [SerializeField] private Text _rightCustomsBenefit;
    [SerializeField] private Text _rightCouponBenefit;
    [SerializeField] private Image _rightCouponImage;
    [SerializeField] private Text _rightCouponLabel;
    [SerializeField] private GameObject _rightVipOutline;

    [SerializeField] private Button _leftArrow;
    [SerializeField] private Button _rightArrow;

    [SerializeField] private GameObject _inferiorButtonsPanel;
    [SerializeField] private GameObject _goToStoreButton;
    [SerializeField] private GameObject _goToCouponsButton;

    [SerializeField] private Sprite _cashSprite;
    [SerializeField] private Sprite _diamondSprite;

    [SerializeField] private GameObject _howToCollectInfopopUp;
    [SerializeField] private LocalizationKey _howToCollectKey;
    [SerializeField] private Text _howToCollectText1;
    [SerializeField] private Text _howToCollectText2;

    [SerializeField] private LocalizedText _activatePremiumLocalized;
    [SerializeField] private LocalizedText _dailyLoginLocalized;
    [SerializeField] private LocalizedText _dailyPremiumLoginLocalized;
    [SerializeField] private LocalizedText _purchasingItemLocalized;


    /// <summary>
    /// Level labels, outlines and column headers use _userLevelColor for the user's own level and
    /// _nonUserLevelColor for any other level.
    /// </summary>
    [SerializeField] private Color _userLevelColor;
    [SerializeField] private Color _nonUserLevelColor;

    /// <summary>
    /// The pair of levels currently shown. SetupPlayerLevel assigns them through its out
    /// parameters, and the arrow handlers shift them.
    /// </summary>
    private VipLevelData _leftData;
    private VipLevelData _rightData;

    protected override void Awake()
    {
        base.Awake();
        // Each localized line is cut at the placeholder, and the two Text components get the text
        // before and after it. For example, "Collect {0} more" yields "Collect " and " more".
        string[] separator = { "{0}" };
        string localizedString = _collectHeaderLine.GetLocalized();
        KeyPlaceholderToSprites(localizedString, separator, _collectHeaderText, _moreBenefitsHeaderText);
        localizedString = _howToCollectKey.GetLocalized();
        KeyPlaceholderToSprites(localizedString, separator, _howToCollectText1, _howToCollectText2);

        SetPremiumClubInfo();

        // Subscribing here lets every later sync re-run the setup. The immediate call covers a
        // profile that was already loaded before this window woke.
        App.ServerSyncDone += OnServerSync;
        if (App.UserProfile != null)
        {
            OnServerSync();
        }
    }

    /// <summary>
    /// Fills the parameters of the premium club texts, including the login bonus amounts without
    /// and with VIP from the profile data.
    /// </summary>
    private void SetPremiumClubInfo()
    {
        // Activate premium Club text
        _activatePremiumLocalized.SetParameters("-");

        // Daily logins text
        _dailyLoginLocalized.SetParameters("-", App.UserProfileData.LoginBonusNoVip.ToString());
        _dailyPremiumLoginLocalized.SetParameters("-", App.UserProfileData.LoginBonusVip.ToString());

        _purchasingItemLocalized.SetParameters("-");
    }

    /// <summary>
    /// Splits fullText on the one separator, putting the part before it into leftText and the part
    /// after it into rightText. A null Text or a separator array of another length only logs a
    /// warning. If the split does not give exactly two parts (no placeholder, or more than one), it
    /// logs and returns, leaving both texts as they were.
    /// </summary>
    private void KeyPlaceholderToSprites(string fullText, string[] separator, Text leftText, Text rightText)
    {
        if ( leftText == null || rightText == null)
        {
            Debug.LogWarning("Two not null text components should have been passed");
        }
        if ( separator.Length != 1)
        {
            Debug.LogWarning("Separator should have length 1!");
        }

        string[] parsedString = fullText.Split(separator, StringSplitOptions.None);

        if ( parsedString.Length != 2)
        {
            Debug.LogWarning("The key should have a correct separator");
            return;
        }
        leftText.text = parsedString[0];
        rightText.text = parsedString[1];
    }

    private void OnDestroy()
    {
        // Unsubscribes only while the App singleton is still valid and a profile exists, since
        // both are reached through App.
        if(Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSync;
            if(App.UserProfile != null)
            {
                App.UserProfile.VipPointsChanged -= OnVipPointsChanged;
                App.UserProfile.VipLevelChanged -= Setup;
                App.UserProfile.VipEndingDateChanged -= Setup;
                App.UserProfile.DiscountCouponChanged -= SetupInferiorButtonsPanel;
                App.UserProfile.HcRewardCouponChanged -= SetupInferiorButtonsPanel;
            }
        }        
    }

    private void OnServerSync()
    {
        // Removing before adding keeps exactly one subscription per handler, even though this runs
        // on every server sync. Without the removal, each sync would add another copy, and every
        // change would run Setup several times.
        App.UserProfile.VipPointsChanged -= OnVipPointsChanged;
        App.UserProfile.VipPointsChanged += OnVipPointsChanged;

        App.UserProfile.VipLevelChanged -= Setup;
        App.UserProfile.VipLevelChanged += Setup;

        App.UserProfile.VipEndingDateChanged -= Setup;
        App.UserProfile.VipEndingDateChanged += Setup;

        App.UserProfile.DiscountCouponChanged -= SetupInferiorButtonsPanel;
        App.UserProfile.DiscountCouponChanged += SetupInferiorButtonsPanel;

        App.UserProfile.HcRewardCouponChanged -= SetupInferiorButtonsPanel;
        App.UserProfile.HcRewardCouponChanged += SetupInferiorButtonsPanel;

        Setup();
    }

    /// <summary>
    /// The old and new values are ignored; any points change rebuilds the whole window through
    /// Setup.
    /// </summary>
    private void OnVipPointsChanged( int oldVal, int newVal )
    {
        Setup();
    }

    /// <summary>
    /// SetupPlayerLevel must come first, because it assigns _leftData and _rightData, which
    /// SetupTables then reads.
    /// </summary>
    private void Setup()
    {
        SetupPlayerLevel( out _leftData, out _rightData );
        SetupTables();
        SetupInferiorButtonsPanel();
    }

    /// <summary>
    /// The panel shows when the user has either coupon or lacks VIP. The store button shows only
    /// without VIP, and the coupons button only with a coupon. For example, a VIP user with no
    /// coupons gets the whole panel hidden.
    /// </summary>
    private void SetupInferiorButtonsPanel()
    {
        bool hasCoupons = App.UserProfile.DiscountCoupon != null || App.UserProfile.HcRewardCoupon != null;
        bool hasVip = App.UserProfile.HasVip;

        _inferiorButtonsPanel.SetActive(hasCoupons || !hasVip);
        _goToStoreButton.SetActive(!hasVip);
        _goToCouponsButton.SetActive(hasCoupons);
    }

    /// <summary>
    /// Normally the left column is the user's level and the right column is the next one. When
    /// GetNext returns null (the user is at the top level), the pair shifts down one step. The
    /// right column becomes the user's level and the left the previous level, the header colors
    /// swap, the maxed-out text shows and the points counter is hidden.
    /// </summary>
    private void SetupPlayerLevel( out VipLevelData leftData, out VipLevelData rightData )
    {
        VipLevelData leftLevel = App.UserProfile.VipLevel;
        VipLevelData rightLevel = App.UserProfileData.VipLevels.GetNext(leftLevel);

        if ( rightLevel == null )
        {
            rightLevel = leftLevel;
            leftLevel = App.UserProfileData.VipLevels.GetPrev(leftLevel);
            _leftLevelText.color = _nonUserLevelColor;
            _rightLevelText.color = _userLevelColor;
            _maxedOutText.SetActive(true);
            _currentAndNextPoints.gameObject.SetActive(false);
        }
        else
        {
            _leftLevelText.color = _userLevelColor;
            _rightLevelText.color = _nonUserLevelColor;
            // Shows the user's points over the requirement of the next level, with the requirement
            // wrapped in a rich-text color tag.
            _currentAndNextPoints.text = string.Format(
                "{0}/<color=#E1DC34FF>{1}</color>", App.UserProfile.VipPoints, rightLevel.VipPointsNeeded );
            _maxedOutText.SetActive(false);
            _currentAndNextPoints.gameObject.SetActive(true);
        }

        _sliderLeftLevel.SetParameters(leftLevel.VipLevel.ToString());
        _sliderRightLevel.SetParameters(rightLevel.VipLevel.ToString());
        // Progress within the band between the two levels. Example: left needs 100, right needs
        // 300, user has 200, giving (200-100)/(300-100) = 0.5. At the top level the right column
        // is the user's own level, so points at or above its requirement give 1 or more.
        _pointsSlider.value = ( App.UserProfile.VipPoints - leftLevel.VipPointsNeeded ) /
                              ( float )( rightLevel.VipPointsNeeded - leftLevel.VipPointsNeeded );
        // The out parameters are the _leftData and _rightData fields themselves. They are assigned
        // before SetUserLevelUI reads those fields to set the arrows.
        leftData = leftLevel;
        rightData = rightLevel;
        SetUserLevelUI( leftLevel, rightLevel );
    }

    /// <summary>
    /// Shifts the shown pair one level down: the old left becomes the right. Only the tables and
    /// highlights change; the slider and points counter still reflect the user's real level. If no
    /// previous level exists, nothing shifts, but the highlights and arrows are still refreshed.
    /// </summary>
    public void SeePreviousLevel()
    {
        VipLevelData prevLevel = App.UserProfileData.VipLevels.GetPrev(_leftData);
        if ( prevLevel != null )
        {
            _rightData = _leftData;
            _leftData = prevLevel;
            SetupTables();
        }
        SetUserLevelUI( _leftData, _rightData );
    }

    /// <summary>
    /// Mirror of SeePreviousLevel: shifts the pair one level up when a next level exists, so the
    /// old right becomes the left.
    /// </summary>
    public void SeeNextLevel()
    {
        VipLevelData nextLevel = App.UserProfileData.VipLevels.GetNext( _rightData );
        if ( nextLevel != null )
        {
            _leftData = _rightData;
            _rightData = nextLevel;
            SetupTables();
        }
        SetUserLevelUI( _leftData, _rightData );
    }

    /// <summary>
    /// Highlights whichever column is the user's current level, compared with ==, with an outline
    /// and _userLevelColor on its label. The arrows are enabled only if a level exists beyond each
    /// edge of the shown pair.
    /// </summary>
    private void SetUserLevelUI( VipLevelData leftLevel, VipLevelData rightLevel )
    {
        _leftVipOutline.SetActive(leftLevel == App.UserProfile.VipLevel );
        _rightVipOutline.SetActive(rightLevel == App.UserProfile.VipLevel );

        _leftLevel.gameObject.GetComponent<Text>().color = leftLevel == App.UserProfile.VipLevel ? _userLevelColor : _nonUserLevelColor;
        _rightLevel.gameObject.GetComponent<Text>().color = rightLevel == App.UserProfile.VipLevel ? _userLevelColor : _nonUserLevelColor;

        // Reads the fields rather than the parameters; every caller passes the same pair, so both
        // agree.
        VipLevelData prevLevel = App.UserProfileData.VipLevels.GetPrev(_leftData);
        _leftArrow.interactable = prevLevel != null;

        VipLevelData nextLevel = App.UserProfileData.VipLevels.GetNext(_rightData);
        _rightArrow.interactable = nextLevel != null;
    }

    private void SetupTables()
    {
        SetupLeftTable(_leftData);
        SetupRightTable(_rightData);
    }

    /// <summary>
    /// A null level hides every row in the column. Coupon texts are written only when the level has
    /// a coupon; otherwise the coupon rows are hidden and keep their earlier text.
    /// </summary>
    private void SetupLeftTable( VipLevelData data )
    {
        bool hasData = data != null;
        bool hasCoupon = false;
        bool couponUnlocked = false;
        if ( hasData )
        {
            VipLevelData.CouponReward couponType;
            string couponBenefit = data.GetCouponBenefit( out couponType );
            hasCoupon = couponType != VipLevelData.CouponReward.None;
            // The coupon row shows only for levels ranked above the user's current level by
            // VipLevelData's > comparison, so the user's own level and lower levels never show it.
            couponUnlocked = hasCoupon && data > App.UserProfile.VipLevel;
            _leftLevel.SetParameters( data.VipLevel.ToString());
            // Each multiplier is shown as a signed percentage gain; for example, 1.25 becomes
            // "+25%".
            _leftFundsBenefit.text = "+" + multiplierToPercentage( data.BattleRewardMultiplier );
            _leftUpgradeBenefit.text = "+" + multiplierToPercentage( data.UpgradeSpeedMultiplier );
            _leftChestBenefit.text = "+" + multiplierToPercentage( data.ChestSpeedMultiplier );
            _leftCustomsBenefit.text = "+" + multiplierToPercentage( data.CustomBonusTime );
            if ( hasCoupon )
            {
                _leftCouponBenefit.text = couponBenefit;
                _leftCouponImage.sprite = ChooseCouponSprite( couponType );
                _leftCouponLabel.text = ChooseCouponText( couponType );
            }
        }
        _leftLevel.gameObject.SetActive( hasData );
        _leftFundsBenefit.gameObject.SetActive( hasData );
        _leftUpgradeBenefit.gameObject.SetActive( hasData );
        _leftChestBenefit.gameObject.SetActive( hasData );
        _leftCustomsBenefit.gameObject.SetActive( hasData );
        _leftCouponBenefit.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
        _leftCouponImage.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
        _leftCouponLabel.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
    }

    /// <summary>
    /// Same logic as SetupLeftTable, applied to the right column's components.
    /// </summary>
    private void SetupRightTable( VipLevelData data )
    {
        bool hasData = data != null;
        bool hasCoupon = false;
        bool couponUnlocked = false;

        if ( hasData )
        {
            VipLevelData.CouponReward couponType;
            string couponBenefit = data.GetCouponBenefit( out couponType );
            hasCoupon = couponType != VipLevelData.CouponReward.None;
            couponUnlocked = hasCoupon && data > App.UserProfile.VipLevel;
            _rightLevel.SetParameters( data.VipLevel.ToString() );
            _rightFundsBenefit.text = "+" + multiplierToPercentage( data.BattleRewardMultiplier );
            _rightUpgradeBenefit.text = "+" + multiplierToPercentage( data.UpgradeSpeedMultiplier );
            _rightChestBenefit.text = "+" + multiplierToPercentage( data.ChestSpeedMultiplier );
            _rightCustomsBenefit.text = "+" + multiplierToPercentage( data.CustomBonusTime );
            if ( hasCoupon )
            {
                _rightCouponBenefit.text = couponBenefit;
                _rightCouponImage.sprite = ChooseCouponSprite( couponType );
                _rightCouponLabel.text = ChooseCouponText( couponType );
            }
        }
        _rightLevel.gameObject.SetActive( hasData );
        _rightFundsBenefit.gameObject.SetActive( hasData );
        _rightUpgradeBenefit.gameObject.SetActive( hasData );
        _rightChestBenefit.gameObject.SetActive( hasData );
        _rightCustomsBenefit.gameObject.SetActive( hasData );
        _rightCouponBenefit.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
        _rightCouponImage.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
        _rightCouponLabel.gameObject.SetActive( hasData && hasCoupon && couponUnlocked );
    }

    /// <summary>
    /// Coupon types other than the two handled here, including None, give an empty label.
    /// </summary>
    private string ChooseCouponText( VipLevelData.CouponReward type )
    {
        switch ( type )
        {
            case VipLevelData.CouponReward.HardCurrencyReward:
                return _benefitReward.GetLocalized();
            case VipLevelData.CouponReward.IapDiscount:
                return _benefitCoupon.GetLocalized();
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Coupon types other than the two handled here give no sprite.
    /// </summary>
    private Sprite ChooseCouponSprite( VipLevelData.CouponReward type )
    {
        switch ( type )
        {
            case VipLevelData.CouponReward.HardCurrencyReward:
                return _diamondSprite;
            case VipLevelData.CouponReward.IapDiscount:
                return _cashSprite;
            default:
                return null;
        }
    }
    
    /// <summary>
    /// Converts a multiplier to its gain over 1 in whole percent. For example, 1.1 gives 10 and
    /// "10%". Mathf.RoundToInt sends exact halves to the even integer, so 1.125 gives 12.5 and then
    /// 12.
    /// </summary>
    private string multiplierToPercentage( float fraction )
    {
        return String.Format("{0}%",Mathf.RoundToInt( ( fraction - 1 ) * 100 ));
    }

    /// <summary>
    /// Show and hide only toggle the "how to collect" popup object; its text is set once in Awake.
    /// </summary>
    public void ShowInfoPopup()
    {
        _howToCollectInfopopUp.SetActive(true);
    }

    public void DismissInfoPopup()
    {
        _howToCollectInfopopUp.SetActive(false);
    }
}
