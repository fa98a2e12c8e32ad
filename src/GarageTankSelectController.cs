/*
 * Drives the garage screen's tank preview and shop panel. Selecting a tank starts a coroutine task
 * that downloads the tank's bundles if needed, spawns its garage prefab at the spawn point and
 * reframes the orbit camera. Selecting a decal, pattern or part upgrade switches _vendingType, so
 * that UpdateBuyRegionInternal fills the buy and attributes windows for that kind of item. Buy
 * methods start store orders whose finish callback feeds InvokeEvents, and profile and store
 * events re-run the same refresh. Profile events are hooked only after the server sync signal,
 * which also spawns the equipped tank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AssetSystem;
using Framework;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Serializable so the purchase-result callback can be wired in the Unity inspector with the
/// finished order as its argument.
/// </summary>
[Serializable]
public class PurchaseEvent : UnityEvent<Store.Order> { }

public class GarageTankSelectController : MonoBehaviour
{
    [SerializeField] private Transform _spawnPoint;
    [SerializeField] private UnityEvent _purchaseFail;
    [SerializeField] private UnityEvent _tankBusyForUpgrade;
    [SerializeField] private PurchaseEvent _purchaseResult;
    [SerializeField] private Orbitable _orbitableCamera;
    [SerializeField] private PaintEffect _paintEffect;
    [SerializeField] private BuyButtonWindow _buyRegion;
    [SerializeField] private AttributesInfoWindow _attributesWindow;
    [SerializeField] private UpgradeInProgressWindow _upgradeInProgressWindow;
    [SerializeField] private DownloadWindow _downloadWindow;

    /// <summary>
    /// Chooses which branch UpdateBuyRegionInternal fills; each Select method sets it before
    /// refreshing.
    /// </summary>
    private BuyButtonWindow.BuyRegionVeding _vendingType;

    private GameObject _instance;
    private TankVisualCustoms _visualCustoms;
    private PartHightlightController _partHighlight;

    /// <summary>
    /// SelectTank sets this as soon as it sees a new id, before the download finishes, so a later
    /// call for the same tank takes the re-apply path.
    /// </summary>
    private TankData.Item _selected = null;
    /// <summary>
    /// Shared by decals and patterns. Whichever apply method ran last wins, so after ApplyCustoms
    /// it holds the pattern.
    /// </summary>
    private TankCustomsData.Item _selectedCustoms = null;
    private TankData.Item.BuyablePartUpgrade _buyableUpgrade = null;
    private RendererToggle _renderers;
    private GarageCamera _garageCamera;

    private Coroutine _adjustCameraCoroutine;
    /// <summary>
    /// Handle to the running download-and-spawn task. It is disposed before a replacement starts or
    /// when a download is cancelled.
    /// </summary>
    private Task _selectTankTask;

    public GameObject TankInstance
    {
        get
        {
            return _instance;
        }
    }

    public TankData.Item SelectedTank
    {
        get
        {
            return _selected;
        }
    }

    public TankData.Item.BuyablePartUpgrade SelectedUpgrade
    {
        get
        {
            return _buyableUpgrade;
        }
    }

    public TankCustomsData.Item SelectedCustom
    {
        get
        {
            return _selectedCustoms;
        }
    }

    void Start()
    {
        // RegisterEvents then hooks the profile events and spawns the equipped tank.
        App.ServerSyncDone += RegisterEvents;
        _garageCamera = _orbitableCamera.GetComponent<GarageCamera>();
        if (Singleton<App>.IsValid)
        {
            App.Store.OrderFinished += OnOrderCompleted;
        }
    }
    void OnDestroy()
    {
        // Handlers are removed only while the App singleton still exists; if it was torn down
        // first, nothing is unhooked.
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            App.Store.OrderFinished -= OnOrderCompleted;
            if (App.UserProfile != null)
            {
                App.UserProfile.DecalChanged -= OnEquippedDecalChanged;
                App.UserProfile.PatternChanged -= OnEquippedPatternChanged;
                App.UserProfile.Inventory.Added -= OnInventoryChanged;
                App.UserProfile.Inventory.Removed -= OnInventoryChanged;
            }
        }
    }

    /// <summary>
    /// Cancels only when the screen is not appended and the equipped tank's garage prefab is
    /// already available, so falling back to that tank needs no download of its prefab.
    /// </summary>
    public void CancelDownload(GameScreen.UIScreen screen)
    {
        if( !screen.IsAppended && AssetManager.AreAssetIdsAvailable( new [] { App.UserProfile.EquippedTank.GaragePrefab } ) )
        {
            if(_selectTankTask != null)
                _selectTankTask.Dispose();
            _selectTankTask = null;

            _downloadWindow.Dismiss();
            _buyRegion.ContentActive(true);
            // Clearing the selection makes SelectTank treat the equipped tank as new, so it spawns
            // again even if it has the same id as the cancelled one.
            _selected = null;
            SpawnCurrent();
        }
    }

    /// <summary>
    /// A different id, or no current selection, starts a fresh load task. The same id only
    /// re-applies customs, hides part highlights and, if the buy panel is open and not closing,
    /// switches it back to tank vending.
    /// </summary>
    public void SelectTank(TankData.Item tank)
    {
        if (_selected == null || tank.Data.UniqueId != _selected.Data.UniqueId)
        {
            _selected = tank;
            if( _selectTankTask != null )
                _selectTankTask.Dispose();

            _selectTankTask = this.StartTask(SelectTankTask(tank));
        }
        else
        {
            if (_visualCustoms != null)
            {
                ApplyCustoms(tank);
            }
            if (_partHighlight != null)
            {
                _partHighlight.HideAll();
            }

            if(!_buyRegion.Dismissing && _buyRegion.Active)
            {
                _vendingType = BuyButtonWindow.BuyRegionVeding.Tank;
                UpdateBuyRegionInternal();
            }
        }
    }

    /// <summary>
    /// Destroys the current preview first, so nothing shows while loading. Both the garage prefab
    /// and visual bundles are loaded, but only the garage prefab asset is instantiated.
    /// </summary>
    private IEnumerator SelectTankTask(TankData.Item tank)
    {
        if (_instance)
        {
            Destroy(_instance);
        }

        // Checked before the load starts, so the download window appears only when bundles are
        // actually missing.
        bool downloadNeeded = !AssetManager.AreAssetIdsAvailable( new [] { tank.GaragePrefab, tank.PrefabVisual } );
        using( AssetManager.BundlesLoadTask tankDownloadTask = AssetManager.LoadBundlesTask( new [] { tank.GaragePrefab, tank.PrefabVisual } ) )
        {
            if(downloadNeeded)
            {
                _buyRegion.ContentActive(false);
                _downloadWindow.Show();
                // Tells the window whether the tank being fetched is the equipped one.
                _downloadWindow.DownloadRequired( (App.UserProfile.EquippedTank.Data.UniqueId == tank.Data.UniqueId) );
            }

            // Polls once per frame to pass downloaded and total bytes to the progress display.
            while( !tankDownloadTask.IsFinished )
            {
                _downloadWindow.UpdateProgress( tankDownloadTask.DownloadedBytes, tankDownloadTask.DownloadSize );
                yield return null;
            }

            // On failure it logs the exception and ends the coroutine here; the spawn and the
            // window steps after this block don't run.
            if( tankDownloadTask.IsFaulted )
            {
                Debug.LogWarning( tankDownloadTask.Exception );
                yield break;
            }

            // Forces a full bar, e.g. 5000 of 5000 bytes, since the last polled frame may have
            // shown less.
            _downloadWindow.UpdateProgress( tankDownloadTask.DownloadSize, tankDownloadTask.DownloadSize );

            using( AssetLoadTask<GameObject> loadTankTask = tankDownloadTask.LoadAssetTask<GameObject>((AssetId<GameObject>)tank.GaragePrefab) )
            {
                // Waits for the asset to load from the bundle before spawning.
                yield return loadTankTask;

                SpawnTank( tank, loadTankTask.Asset );
                _vendingType = BuyButtonWindow.BuyRegionVeding.Tank;
                UpdateBuyRegionInternal();
            }

            _downloadWindow.Dismiss();
        }

        _downloadWindow.Dismiss();
        _buyRegion.ContentActive(true);
    }

    public void BuyTank()
    {
        if (_selected != null)
        {
            this.StartTask(BuyTankTask());
        }
    }

    /// <summary>
    /// The store picks the currency. InvokeEvents handles both outcomes from the order's finish
    /// callback, while the buy sound waits for the yield and plays only on success.
    /// </summary>
    private IEnumerator BuyTankTask()
    {
        var currency = App.Store.GetBestCurrencyForBuyable(_selected);
        var order = App.Store.Buy(_selected, currency).WaitBought().OnFinished(w => InvokeEvents(w));
        yield return order;
        if (!order.IsFaulted)
        {
            _buyRegion.PlayBuySound(currency);
        }
    }

    private void InvokeEvents(Store.Order.WaitTask wait)
    {
        Refresh(wait.Order);
        _purchaseResult.Invoke(wait.Order);

        if (wait.IsFaulted)
        {
            // The cast assumes the failure is a Store.OrderException. BuyerCantBuy counts as busy
            // only when another order upgrades a different part on the same owned tank; any other
            // failure fires the generic fail event.
            if(((Store.OrderException)wait.Order.Exception).Error == Store.OrderError.BuyerCantBuy && AreTanksBusyForThisOrderClaimables(wait.Order) )
            {
                _tankBusyForUpgrade.Invoke();
            }
            else
            {
                _purchaseFail.Invoke();
            }
        }
    }

    public void EquipTank()
    {
        if (_selected != null)
        {
            App.UserProfile.EquippedTank = _selected;
            UpdateBuyRegionInternal();
        }
    }
    
    /// <summary>
    /// Removing each handler before adding it keeps one subscription per handler, even if the sync
    /// signal fires more than once.
    /// </summary>
    private void RegisterEvents()
    {
        if (App.UserProfile != null)
        {
            App.UserProfile.DecalChanged -= OnEquippedDecalChanged;
            App.UserProfile.PatternChanged -= OnEquippedPatternChanged;
            App.UserProfile.Inventory.Added -= OnInventoryChanged;
            App.UserProfile.Inventory.Removed -= OnInventoryChanged;
            App.UserProfile.DecalChanged += OnEquippedDecalChanged;
            App.UserProfile.PatternChanged += OnEquippedPatternChanged;
            App.UserProfile.Inventory.Added += OnInventoryChanged;
            App.UserProfile.Inventory.Removed += OnInventoryChanged;
            SpawnCurrent();
        }
    }

    public void SpawnCurrent()
    {
        if(App.UserProfile != null)
        {
            SelectTank( App.UserProfile.EquippedTank );
        }
    }

    public void SetTankVisualState(bool visible)
    {
        if(_renderers)
            _renderers.SetState( visible );
    }
    
    private void OnInventoryChanged(User.Inventory.IItem obj)
    {
        UpdateBuyRegionInternal();
    }

    /// <summary>
    /// Replaces the preview instance and reframes the camera with the tank's own orbit limits and
    /// offset.
    /// </summary>
    private void SpawnTank(TankData.Item tank, UnityEngine.Object prefab)
    {
        if (_instance)
        {
            Destroy(_instance);
        }

        // Component lookups may return null. Customs and highlight calls check for that.
        _instance = Instantiate(prefab, _spawnPoint.position, _spawnPoint.rotation) as GameObject;
        _visualCustoms = _instance.GetComponent<TankVisualCustoms>();
        _partHighlight = _instance.GetComponent<PartHightlightController>();
        _renderers = _instance.GetComponent<RendererToggle>();
        ApplyCustoms(tank);
        // Stops any running camera move, so two coroutines don't drive the distance at once.
        if (_adjustCameraCoroutine != null)
        {
            StopCoroutine(_adjustCameraCoroutine);
        }
        _adjustCameraCoroutine = StartCoroutine(_orbitableCamera.SetNewDistance(tank.GarageCamera.MinDistance,
                                                                                tank.GarageCamera.MaxDistance,
                                                                                tank.GarageCamera.MinYDistance,
                                                                                tank.GarageCamera.MaxYDistance,
                                                                                tank.GarageCamera.PosOffset));

        if (_garageCamera != null)
        {
            _garageCamera.ResetFov();
        }

        if (_partHighlight != null)
        {
            _partHighlight.HideAll();
        }
    }

    /// <summary>
    /// A tank the player doesn't own shows no decal or pattern. An owned one gets the decal and
    /// pattern of the profile's equipped tank. Both apply calls also overwrite _selectedCustoms,
    /// which ends up holding the pattern.
    /// </summary>
    private void ApplyCustoms(TankData.Item tank)
    {
        if (App.UserProfile.Inventory.FirstOrDefault(tank.Data) == null)
        {
            ApplyDecalInternal(null);
            ApplyPatternInternal(null);
        }
        else
        {
            ApplyDecalInternal(App.UserProfile.EquippedTank.EquippedDecal);
            ApplyPatternInternal(App.UserProfile.EquippedTank.EquippedPattern);
        }
    }

    private void OnEquippedDecalChanged()
    {
        ApplyDecal();
        UpdateBuyRegionInternal();
    }

    private void OnEquippedPatternChanged()
    {
        ApplyPattern();
        UpdateBuyRegionInternal();
    }

    public void SelectDecal(TankCustomsData.Item decal)
    {
        // The as-cast turns a non-decal item into null, which clears both the preview decal and
        // the selection.
        ApplyDecalInternal(decal as TankDecalData.Item);
        _vendingType = BuyButtonWindow.BuyRegionVeding.Decal;
        UpdateBuyRegionInternal();
    }

    public void SelectPattern(TankCustomsData.Item pattern)
    {
        // Uses the animated switch, passing 0.5 to the pattern transition and 0.6 to the paint
        // effect.
        ApplyPatternInternalTransition(pattern as TankPatternData.Item);
        _vendingType = BuyButtonWindow.BuyRegionVeding.Pattern;
        UpdateBuyRegionInternal();
    }

    public void BuyCustoms()
    {
        if(_selectedCustoms != null)
        {
            this.StartTask(BuyCustomsTask());
        }
    }

    private IEnumerator BuyCustomsTask()
    {
        var currency = App.Store.GetBestCurrencyForBuyable(_selectedCustoms);
        var order = App.Store.Buy(_selectedCustoms, currency).WaitBought().OnFinished(w => InvokeEvents(w));
        yield return order;
        if (!order.IsFaulted)
        {
            _buyRegion.PlayBuySound(currency);
        }
    }

    public void EquipPattern()
    {
        // Any selection that is not a pattern, including a selected decal, unequips the pattern.
        if (_selectedCustoms != null && _selectedCustoms is TankPatternData.Item)
        {
            App.UserProfile.EquippedPattern = _selectedCustoms as TankPatternData.Item;
        }
        else
        {
            App.UserProfile.EquippedPattern = null;
        }
        UpdateBuyRegionInternal();
    }

    public void EquipDecal()
    {
        // Any selection that is not a decal, including a selected pattern, unequips the decal.
        if (_selectedCustoms != null && _selectedCustoms is TankDecalData.Item)
        {
            App.UserProfile.EquippedDecal = _selectedCustoms as TankDecalData.Item;
        }
        else
        {
            App.UserProfile.EquippedDecal = null;
        }
        UpdateBuyRegionInternal();
    }

    private void ApplyPatternInternalTransition(TankPatternData.Item pattern)
    {
        _selectedCustoms = pattern;
        if (_visualCustoms != null)
        {
            _visualCustoms.ApplyPatternTransition(pattern, 0.5f);
            _paintEffect.PlayAnim(0.6f);
        }
    }

    private void ApplyPatternInternal(TankPatternData.Item pattern)
    {
        _selectedCustoms = pattern;
        if (_visualCustoms != null)
        {
            _visualCustoms.ApplyPattern(pattern);
        }
    }

    private void ApplyDecalInternal(TankDecalData.Item decal)
    {
        _selectedCustoms = decal;
        if (_visualCustoms != null)
        {
            _visualCustoms.ApplyDecal(decal);
        }
    }

    public void ApplyPattern()
    {
        if (_visualCustoms != null)
        {
            _visualCustoms.ApplyPattern(App.UserProfile.EquippedPattern);
        }
    }

    public void ApplyDecal()
    {
        if (_visualCustoms != null)
        {
            _visualCustoms.ApplyDecal(App.UserProfile.EquippedDecal);
        }
    }

    /// <summary>
    /// Records the upgrade, refreshes the panel in upgrade mode and highlights the matching part if
    /// the preview has a highlight controller.
    /// </summary>
    public void SelectUpgrade(TankData.Item.BuyablePartUpgrade upgrade, TankData.PartName partName)
    {
        _buyableUpgrade = upgrade;
        _vendingType = BuyButtonWindow.BuyRegionVeding.Upgrade;
        UpdateBuyRegionInternal();
        if (_partHighlight != null)
        {
            _partHighlight.HightlightPart(upgrade, partName);
        }
    }

    public void BuyUpgrade()
    {
        if (_buyableUpgrade != null)
        {
            this.StartTask(BuyUpgradeTask());
        }
    }

    private IEnumerator BuyUpgradeTask()
    {
        var currency = App.Store.GetBestCurrencyForBuyable(_buyableUpgrade);
        var order = App.Store.Buy(_buyableUpgrade, currency).WaitBought().OnFinished(w => InvokeEvents(w));
        yield return order;
        if (!order.IsFaulted)
        {
            _buyRegion.PlayBuySound(currency);
        }
    }

    /// <summary>
    /// Checks each part-upgrade claimable whose tank is owned and can still be upgraded. If an
    /// order in the profile claims a different upgrade on that same tank, the window is told which
    /// order blocks this one and the method returns true. For example, buying a turret upgrade
    /// while a hull upgrade order for that tank is pending returns true.
    /// </summary>
    private bool AreTanksBusyForThisOrderClaimables(Store.Order order)
    {
        foreach(var claimable in order.Buyable.Claimables)
        {
            var partUpgrade = claimable as TankData.Item.BuyablePartUpgrade;
            if( partUpgrade != null )
            {
                if(App.UserProfile.Inventory.Contains(partUpgrade.Tank) )
                {
                    if(partUpgrade.CanUpgrade)
                    {
                        var busyWith = (from o in App.UserProfile.Orders
                                from p in o.Buyable.Claimables.OfType<TankData.Item.BuyablePartUpgrade>()
                                where p != partUpgrade && p.Tank == partUpgrade.Tank
                                           select o).FirstOrDefault();

                        // No competing order for this part, so the remaining claimables are
                        // checked.
                        if(busyWith == null)
                            continue;

                        _upgradeInProgressWindow.SetOrderWaitingOn(busyWith, order);
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public void UpdateBuyRegion()
    {
        UpdateBuyRegionInternal();
    }

    /// <summary>
    /// FirstOrCreate yields the owned item or a new one, so unowned items still show in the panel.
    /// With no decal or pattern selected, the panel shows only what the equipped tank wears.
    /// </summary>
    private void UpdateBuyRegionInternal()
    {
        switch (_vendingType)
        {
            case BuyButtonWindow.BuyRegionVeding.Tank:
                if (_selected != null)
                {
                    _buyRegion.Setup(App.UserProfile.Inventory.FirstOrCreate(_selected.Data), App.UserProfile.EquippedTank, _vendingType);
                    _attributesWindow.SetupTank(App.UserProfile.Inventory.FirstOrCreate(_selected.Data));
                }
                break;
            case BuyButtonWindow.BuyRegionVeding.Decal:
                if (_selectedCustoms == null)
                {
                    _buyRegion.Setup(null, App.UserProfile.EquippedTank.EquippedDecal, _vendingType);
                    _attributesWindow.SetupCustom(null, _vendingType);
                }
                else
                {
                    _buyRegion.Setup(App.UserProfile.Inventory.FirstOrCreate(_selectedCustoms.Data), App.UserProfile.EquippedTank.EquippedDecal, _vendingType);
                    _attributesWindow.SetupCustom(App.UserProfile.Inventory.FirstOrCreate(_selectedCustoms.Data), _vendingType);
                }
                break;
            case BuyButtonWindow.BuyRegionVeding.Pattern:
                if (_selectedCustoms == null)
                {
                    _buyRegion.Setup(null, App.UserProfile.EquippedTank.EquippedPattern, _vendingType); 
                    _attributesWindow.SetupCustom(null, _vendingType);
                }
                else
                {
                    _buyRegion.Setup(App.UserProfile.Inventory.FirstOrCreate(_selectedCustoms.Data), App.UserProfile.EquippedTank.EquippedPattern, _vendingType);
                    _attributesWindow.SetupCustom(App.UserProfile.Inventory.FirstOrCreate(_selectedCustoms.Data), _vendingType);
                }
                break;
            case BuyButtonWindow.BuyRegionVeding.Upgrade:
                if (_buyableUpgrade == null)
                {
                    _buyRegion.Setup(null, null, _vendingType);
                }
                else
                {
                    _buyRegion.Setup(_buyableUpgrade, null, _vendingType);
                }
                // Runs even with no upgrade selected, in which case it passes null.
                _attributesWindow.SetupUpgrade(_buyableUpgrade);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Redraws only when the order has a buyable, and reports success only when the order isn't
    /// faulted.
    /// </summary>
    public void Refresh(Store.Order order)
    {
        var buyable = order.Buyable;
        if (buyable != null)
        {
            UpdateBuyRegionInternal();
        }
        if (!order.IsFaulted)
        {
            _buyRegion.Success(order);
        }
    }

    /// <summary>
    /// Reacts to every order the store reports finished. Failed orders are ignored here and handled
    /// through InvokeEvents.
    /// </summary>
    private void OnOrderCompleted(Store.Order order)
    {
        if (!order.IsFaulted)
        {
            _buyRegion.RefreshLists();
            _buyRegion.Success(order);
            UpdateBuyRegionInternal();
        }
    }
}
