/*
 * Draws one tank row in a selection list and keeps its colors in step with selection and the
 * equipped tank. Setup fills the row and works out the lock and the affordability alert. Selected
 * and Equipped recolor the background, and Equipped also reruns Setup for the equipped row. The
 * row listens for equipped-tank changes: it hooks in at start if the profile exists, and again
 * after each server sync. OnSelected hands the row to EventItemSelected listeners.
 */
using System;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TankItemList : UIBehaviour
{
    [SerializeField] private Text _tankName;
    [SerializeField] private Text _tankTier;

    [SerializeField] private Text _power;
    [SerializeField] private Text _powerValue;

    [SerializeField] private Image _tankTumb;
    [SerializeField] private Image _bgSelected;
    [SerializeField] private Image _lockImage;
    [SerializeField] private Image _premiumImage;
    [SerializeField] private Image _bottomBar;
    [SerializeField] private Image _premiumBG;
    
    [SerializeField] private Color _selectedColor;
    [SerializeField] private Color _equippedColor;
    [SerializeField] private Color _selectableColor;
    [SerializeField] private Color _comparableColor;
    
    [SerializeField] private Color _normalBottomBarColor;
    [SerializeField] private Color _premiumBottomBarColor;

    [SerializeField] private LocalizationKey _tierText;

    [SerializeField] private GameObject _alert;

    /// <summary>
    /// Plain delegate field that OnSelected raises with this row; it may be null.
    /// </summary>
    public Action<TankItemList> EventItemSelected;
    
    private TankData.Item _tank;

    public TankData.Item Tank
    {
        get { return _tank; }
    }
    
    protected override void Start()
    {
        App.ServerSyncDone += RegisterEvents;
        if (App.UserProfile != null)
        {
            RegisterEvents();
        }

        base.Start();
    }
    
    protected override void OnDestroy()
    {
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            if (App.UserProfile != null)
                App.UserProfile.EquippedTankChanged -= Equipped;
        }
        base.OnDestroy();
    }

    private void RegisterEvents()
    {
        // Removing before adding keeps a single subscription even when both Start and
        // ServerSyncDone call this.
        App.UserProfile.EquippedTankChanged -= Equipped;
        App.UserProfile.EquippedTankChanged += Equipped;
    }

    public void Setup(TankData.Item tank)
    {
        _tank = tank;
        _tankTumb.sprite = tank.GarageTumbnail;
        _tankTumb.SetNativeSize();

        _tankName.text = tank.Title.ToUpper();
        _tankTier.text = string.Format(_tierText.GetLocalized(), tank.Tier);
        _premiumImage.gameObject.SetActive(_tank.Data.RequiresPremium);
        _premiumBG.gameObject.SetActive(_tank.Data.RequiresPremium);
        _bottomBar.color = _tank.Data.RequiresPremium ? _premiumBottomBarColor : _normalBottomBarColor;
        // A tank is blocked when its rank is locked, or when the rank is unlocked but the medal
        // requirements are not met. Owning the tank clears the block.
        var isBlocked = !App.UserProfile.IsRankUnlocked(_tank);
        if (!isBlocked) isBlocked = !App.UserProfile.HasMedalRequirements(tank.Data.MedalsRequirements);
        isBlocked = !App.UserProfile.Inventory.Contains(tank) && isBlocked;
        _lockImage.gameObject.SetActive(isBlocked);

        _powerValue.text = UIAttributes.MaxTankPower(tank).ToString();

        // Soft cost is checked first. With neither cost set, the alert keeps its previous state.
        // The alert shows only when the player can pay, the tank is not blocked and it is not
        // owned.
        if (tank.BaseStoreInfo.SoftCurrencyCost.HasValue)
        {
            _alert.SetActive(App.UserProfile.SoftCurrency >= tank.BaseStoreInfo.SoftCurrencyCost.Value && !isBlocked && !App.UserProfile.Inventory.Contains(tank));
        }
        else if (tank.BaseStoreInfo.HardCurrencyCost.HasValue)
        {
            _alert.SetActive(App.UserProfile.HardCurrency >= tank.BaseStoreInfo.HardCurrencyCost.Value && !isBlocked && !App.UserProfile.Inventory.Contains(tank));
        }
    }

    public void Refresh()
    {
        Setup(_tank);
    }

    public void Selected(bool selected)
    {
        // Text is white when selected and grey (180) otherwise. The equipped row keeps white text
        // even when unselected and gets the comparable background.
        _tankTier.color = (selected) ? RGB(255,255,255,255) : RGB(180,180,180,255);
        _power.color = (selected) ? RGB(255,255,255,255) : RGB(180,180,180,255);
        _powerValue.color = (selected) ? RGB(255,255,255,255) : RGB(180,180,180,255);
        
        if (selected && IsTheEquippedTank(_tank))
        {
            _bgSelected.color = _equippedColor;
        }
        else if (!selected && IsTheEquippedTank(_tank))
        {
            _bgSelected.color = _comparableColor;
            _tankTier.color = RGB(255, 255, 255, 255);
            _power.color = RGB(255, 255, 255, 255);
            _powerValue.color = RGB(255, 255, 255, 255);
        }
        else if(selected)
        {
            _bgSelected.color = _selectedColor;
        }
        else
        {
            _bgSelected.color = _selectableColor;
        }
    }

    public void Equipped()
    {
        if (IsTheEquippedTank(_tank))
        {
            _bgSelected.color = _equippedColor;
            // Refresh reruns Setup so the equipped row's lock and alert reflect the current
            // profile.
            Refresh();
        }
        else
        {
            _bgSelected.color = _selectableColor;
        }
    }
    
    private Color RGB(int r, int g, int b, int a)
    {
        return new Color(r/ 255f, g/255f, b/255f, a/255f);
    }

    public void OnSelected()
    {
        if (EventItemSelected != null)
            EventItemSelected(this);
    }

    /// <summary>
    /// Compares the equipped tank's Data.UniqueId with this row's tank; returns false when no tank
    /// is equipped.
    /// </summary>
    private bool IsTheEquippedTank(TankData.Item tank)
    {
        if (App.UserProfile.EquippedTank == null)
            return false;
        return App.UserProfile.EquippedTank.Data.UniqueId == _tank.Data.UniqueId;
    }
}

[Serializable]
public class TankSelectEvent : UnityEngine.Events.UnityEvent<TankData.Item>
{}
