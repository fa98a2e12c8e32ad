/*
 * Out-of-energy window that chooses, each time it is shown, between a full-energy view and a
 * refill view with free, paid or video options. Update keeps the wait-time labels current and
 * rebuilds the view when unlimited energy ends while its panel is up. The video button follows ad
 * availability through an event that is subscribed only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using System;
using BRIBEVEL.Modules;


/// <summary>
/// Serializable so the inspector can show and wire an event that carries the pack.
/// </summary>
[Serializable]
public class BuyPackEvent : UnityEvent<PackItemData> { }

public class OutOfEnergy : GameScreen.Window
{
    
    [SerializeField] private BuyPackEvent _buyEvent;
    [SerializeField] private Text waitTime;
    [SerializeField] private Text _priceLabel;
    [SerializeField] private GameObject _refillGroup;
    [SerializeField] private GameObject _fullGroup;
    [SerializeField] private GameObject _freeButton;
    [SerializeField] private GameObject _paidButton;
    [SerializeField] private GameObject _videoButton;

    [SerializeField] private GameObject _unlimitedEnergyGroup;
    [SerializeField] private GameObject _unlimitedEnergyButtonGroup;
    [SerializeField] private LocalizedText _unlimitedEnergyWaitTime;
    [SerializeField] private UnlimitedEnergyController _unlimitedEnergyController;
    [SerializeField] private GameObject[] _freeSlotButton;
    
    [SerializeField] private Ads.PlacementData _energyAdPlacement;        

    private bool _oneBar;
    private bool _close = false;
    public bool OneBar
    {
        get
        {
            return _oneBar;
        }
        set
        {
            _oneBar = value;
        }
    }

    public void ShowMain()
    {
        // Full energy and an active free-energy period both use the full view.
        if(App.UserProfile.IsEnergyFull || App.UserProfile.HasFreeEnergy)
        {
            ShowFullGroup();
        }
        else
        {
            ShowRefillGroup();

            // Players at the first rank get only the free refill. Others see the hard-currency
            // price, which keeps its old text when the store reports no cost, plus the video
            // button when an ad can play.
            if(App.UserProfile.Rank == App.Ranks[0])
            {
                _freeButton.SetActive(true);
                _paidButton.SetActive(false);
                _videoButton.SetActive(false);
            }
            else
            {
                Store.BuyableInfo energyPackInfo = App.Store.GetBuyableInfo(App.UserProfileData.FullEnergyPack.CreateItem());
                int? cost = energyPackInfo.HardCurrencyCost;
                if (cost != null)
                {
                    _priceLabel.text = cost.Value.ToString();
                }
                _freeButton.SetActive(false);
                _paidButton.SetActive(true);
                _videoButton.SetActive(true);
                UpdateWatchAds();
            }

            // The unlimited-energy button group appears only without free energy and while the
            // controller reports itself active.
            _unlimitedEnergyButtonGroup.SetActive(!App.UserProfile.HasFreeEnergy && _unlimitedEnergyController.IsActive());
        }

        foreach(GameObject go in _freeSlotButton)
        {
            // These buttons are shown only to players not marked as paying.
            go.SetActive(!App.UserProfile.Paying);
        }
    }

    private void ShowRefillGroup()
    {
        _refillGroup.SetActive(true);
        _fullGroup.SetActive(false);
    }

    private void ShowFullGroup()
    {
        _refillGroup.SetActive(false);
        _fullGroup.SetActive(true);
        _unlimitedEnergyGroup.SetActive(App.UserProfile.HasFreeEnergy);
    }

    public void ShowValuePackGroup()
    {
        _refillGroup.SetActive(false);
        _fullGroup.SetActive(false);
    }

    public override void Show()
    {
        base.Show();
        ShowMain();
    }

    private void Update()
    {
        TimeSpan timeLeft = new TimeSpan();
        // Without OneBar, the label shows the time to recharge three units; with it, the time to
        // the next single unit.
        if(!_oneBar)
        {
            timeLeft = App.UserProfile.GetTimeToRechargeEnergy(3);
        }
        else
        {
            timeLeft = App.UserProfile.TimeToNextEnergy;
        }

        waitTime.text = Utils.FormatTimeSpanShorterTimeLeft(timeLeft);

        if(App.UserProfile.HasFreeEnergy)
        {
            _unlimitedEnergyWaitTime.SetParameters(Utils.FormatTimeSpanShorterTimeLeft(App.UserProfile.FreeEnergyTimeLeft));
        }
        else if (_fullGroup.activeInHierarchy && _unlimitedEnergyGroup.activeInHierarchy)
        {
            _unlimitedEnergyGroup.SetActive(false);
            ShowMain();
        }
    }

    void OnEnable()
    {
        Ads.AdsManager.AdAvailabilityChanged += AdAvailabilityChanged;
    }

    void AdAvailabilityChanged(Ads.PlacementData placement, bool isAvailable)
    {
        if(placement == _energyAdPlacement)
        {
            UpdateWatchAds();
        }
    }

    void OnDisable()
    {
        // Skips the unsubscribe when the ads manager is no longer valid.
        if(Ads.AdsManager.IsValid)
        {
            Ads.AdsManager.AdAvailabilityChanged -= AdAvailabilityChanged;
        }
    }

    void UpdateWatchAds()
    {
        _videoButton.SetActive(Ads.AdsManager.CanShowVideo(_energyAdPlacement));
    }

    public void WatchAds()
    {
        // The returned task is disposed once the video finishes.
        Ads.AdsManager.ShowVideo(_energyAdPlacement).OnFinished(task => task.Dispose());
    }
}
