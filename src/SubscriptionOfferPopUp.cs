/*
 * Fills a subscription offer pop-up in one of three variants and runs the purchase when the player
 * accepts. Init must run first. It writes localized texts into both the old and new layouts, picks
 * the visible layout from remote config, and stores the source used by every later analytics
 * event. On the first showing of each variant it also locks closing for five seconds. Buy starts a
 * store order as a task, and DeclineOffer only reports to analytics.
 */
using System.Collections;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SubscriptionOfferPopUp : GameScreen.Window
{
    /// <summary>
    /// Raised with the finished order whether it succeeded or failed; _purchaseFail is raised in
    /// addition only when the order is faulted.
    /// </summary>
    [SerializeField] private PurchaseEvent _purchaseResult;
    [SerializeField] private UnityEvent _purchaseFail;
    [SerializeField] private Text _title;
    [SerializeField] private Text _msg;
    [SerializeField] private GameObject _closeButton;
    [SerializeField] private Text _titleNew;
    [SerializeField] private Text _msgNew;
    [SerializeField] private GameObject _closeButtonNew;
    [SerializeField] private Image _biggerImage;
    [SerializeField] private Image _topRightImage;
    [SerializeField] private Image _bottomRightImage;
    [SerializeField] private Sprite _tanks;
    [SerializeField] private Sprite _coins;
    [SerializeField] private Sprite _upgrades;
    [SerializeField] private Text _biggerMsg;
    [SerializeField] private Text _topRightMsg;
    [SerializeField] private Text _bottomRightMsg;
    [SerializeField] private Text _line;
    [SerializeField] private LocalizationKey _tanksMsg;
    [SerializeField] private LocalizationKey _coinsMsg;
    [SerializeField] private LocalizationKey _upgradesMsg;
    [SerializeField] private LocalizationKey _upgradesLineMsg;
    [SerializeField] private LocalizationKey _coinsLineMsg;
    [SerializeField] private LocalizationKey _tanksLineMsg;

    [SerializeField] private LocalizationKey _premiumTankTitle;
    [SerializeField] private LocalizationKey _premiumTankMsg;
    [SerializeField] private LocalizationKey _premiumMapsTitle;
    [SerializeField] private LocalizationKey _premiumMapsMsg;
    [SerializeField] private LocalizationKey _premiumChestTitle;
    [SerializeField] private LocalizationKey _premiumChestMsg;
    
    [SerializeField] private BuyablePackData _subscriptionOffer;

    [SerializeField] private GameScreen.ScreenManager _screenManager;

    [SerializeField] private GameObject _oldPopUp;
    [SerializeField] private GameObject _newPopUp;
    
	/// <summary>
	/// Origin passed to Init and reused as the source of the Print, Declined and Accepted analytics
	/// events; it stays null if Init was never called.
	/// </summary>
	private string _source;

    #region Config
    
    /// <summary>
    /// Shape of the remote config entry. With Default, UseNewPopUp is false, so the old layout
    /// shows unless remote config says otherwise.
    /// </summary>
    private class Config
    {
        public bool UseNewPopUp;

        public static readonly Config Default = new Config();        
    }
     
    private static Config GetConfig()
    {
        // Read again on each call, so Init queries it three times: twice for the layout toggle and
        // once for analytics.
        return RemoteConfig.Get("PopUpSubscription", Config.Default);
    }
    
    #endregion

    public enum PopUpType
    {
        Tanks,
        Maps,
        Chests
    }
	
    public void Init(PopUpType popUpType, string source, PlayerLevelData playerLevelData = null)
    {
        string key = string.Empty;
        
        // The variants rotate the three perks (tanks, coins, upgrades) through the three image
        // slots. The perk tied to the variant takes the bigger image and the matching line text,
        // e.g. Chests puts upgrades in the big slot and uses the upgrades line.
        switch (popUpType)
        {
            case PopUpType.Tanks:
                _title.text =  _titleNew.text = _premiumTankTitle.GetLocalized();
                _msg.text = _msgNew.text = _premiumTankMsg.GetLocalized();
                
                _biggerImage.sprite  = _tanks;
                _biggerMsg.text  = _tanksMsg.GetLocalized();
                
                _topRightImage.sprite = _coins;
                // The multiplier becomes a percentage bonus. A BattleRewardMultiplier of 1.5 gives
                // 1.5 * 100 - 100 = 50, which is formatted into the localized message.
                _topRightMsg.text = string.Format(_coinsMsg.GetLocalized(), (App.UserProfile.VipLevel.BattleRewardMultiplier * 100 - 100));
                
                _bottomRightImage.sprite = _upgrades;
                _bottomRightMsg.text = string.Format(_upgradesMsg.GetLocalized(), (App.UserProfile.VipLevel.UpgradeSpeedMultiplier * 100 - 100));
                
                _line.text = _tanksLineMsg.GetLocalized();
                
                key = "_TanksFirstTime";
                break;
            
            case PopUpType.Maps:
                // playerLevelData is read only in this case, so a Maps pop-up needs a non-null
                // value or this line throws.
                _title.text = _titleNew.text = string.Format(_premiumMapsTitle.GetLocalized(), playerLevelData.Title);
                _msg.text = _msgNew.text = _premiumMapsMsg.GetLocalized();
                
                _biggerImage.sprite  = _coins;
                _biggerMsg.text = string.Format(_coinsMsg.GetLocalized(), (App.UserProfile.VipLevel.BattleRewardMultiplier * 100 - 100));
                
                _topRightImage.sprite = _tanks;
                _topRightMsg.text  = _tanksMsg.GetLocalized();
                
                _bottomRightImage.sprite = _upgrades;
                _bottomRightMsg.text = string.Format(_upgradesMsg.GetLocalized(), (App.UserProfile.VipLevel.UpgradeSpeedMultiplier * 100 - 100));
                
                _line.text = _coinsLineMsg.GetLocalized();
                
                key = "_MapsFirstTime";
                break;
            
            case PopUpType.Chests:
                _title.text = _titleNew.text = _premiumChestTitle.GetLocalized();
                _msg.text = _msgNew.text = _premiumChestMsg.GetLocalized();
                
                _biggerImage.sprite  = _upgrades;
                _biggerMsg.text = string.Format(_upgradesMsg.GetLocalized(), (App.UserProfile.VipLevel.UpgradeSpeedMultiplier * 100 - 100));
                 
                _topRightImage.sprite = _tanks;
                _topRightMsg.text = _tanksMsg.GetLocalized();
                
                _bottomRightImage.sprite = _coins;
                _bottomRightMsg.text = string.Format(_coinsMsg.GetLocalized(), (App.UserProfile.VipLevel.BattleRewardMultiplier * 100 - 100));
                
                _line.text = _upgradesLineMsg.GetLocalized();
                
                key = "_ChestsFirstTime";
                break;
        }

        // The flag is stored per variant. A value of 0, which is also the default when unset,
        // means this variant was never shown. Setting it to 1 and saving at once limits the close
        // lock to a single showing.
        if (PlayerPrefs.GetInt(key, 0) == 0)
        {
            _screenManager.CanDismissExternal = false;
            _closeButton.SetActive(false);
            _closeButtonNew.SetActive(false);
            // Invoke finds EnableBack by its name string, so renaming that method would stop the
            // close buttons from ever coming back.
            Invoke("EnableBack", 5);
            
            PlayerPrefs.SetInt(key,1);
            PlayerPrefs.Save();
        }

        _source = source;

        // Exactly one of the two layouts is active, and both already hold the same title and
        // message.
        _newPopUp.SetActive(GetConfig().UseNewPopUp);           
        _oldPopUp.SetActive(!GetConfig().UseNewPopUp);            
            
        Analytics.OfferEvent("Print", _source, "Subscription", true, GetConfig().UseNewPopUp);
    }

    /// <summary>
    /// Lifts the first-showing lock after the five-second delay by allowing external dismissal
    /// again and showing both close buttons.
    /// </summary>
    void EnableBack()
    {
        _screenManager.CanDismissExternal = true;
        _closeButton.SetActive(true);
        _closeButtonNew.SetActive(true);
    }

    public void Buy()
    {
        this.StartTask(BuyItemTask());
    }

    public void DeclineOffer()
    {
        Analytics.OfferEvent("Declined", _source, "Subscription", true, GetConfig().UseNewPopUp);
    }

    /// <summary>
    /// Waits for the store order to complete before reporting, so _purchaseResult fires once per
    /// Buy with the finished order. A faulted order logs its exception message and raises
    /// _purchaseFail; otherwise the acceptance goes to analytics.
    /// </summary>
    private IEnumerator BuyItemTask()
    {
        var item = _subscriptionOffer.CreateItem();
        var currency = App.Store.GetBestCurrencyForBuyable(item);

        var order = App.Store.Buy(item, currency);
        yield return order;
        _purchaseResult.Invoke(order);
        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
            _purchaseFail.Invoke();
        }
        else
        {
            Analytics.OfferEvent("Accepted", _source, "Subscription", true, GetConfig().UseNewPopUp);
        }
    }
}
