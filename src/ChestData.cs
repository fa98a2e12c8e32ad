/*
 * Chest definition asset whose gameplay values can be overridden at runtime without changing the
 * serialized fields. Each property returns the override when one is set and the inspector value
 * otherwise, and each setter writes only the override. Items created from the asset read through
 * to it, so they also see overrides made later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using BRIBEVEL.Modules;

[CreateAssetMenu]
public class ChestData : ScriptableObject, IItemData<ChestData, ChestData.Item>, IUniquelyIdentified, IThumbnail, IOverridable, ITitled
{
    public enum Type { Common, Rare, Legendary, Platinum, Diamond}

    #region overrides

    /// <summary>
    /// A null member means that value is not overridden.
    /// </summary>
    private struct Overrides
    {
        public Store.BuyableInfo? BaseStoreInfo;
        public int? NCards;
        public Utils.Range SoftReward;
        public Utils.Range HardReward;
        public int? MinRareCards;
        public int? MinLegendaryCards;
        public Type? ChestType;
    }

    /// <summary>
    /// _overrides is private and has no SerializeField, so Unity does not save it with the asset.
    /// </summary>
    private Overrides _overrides;

    #endregion

    #region items

    public class Item : IDataItem<ChestData, ChestData.Item>, User.Inventory.IItem, Store.IBuyable, Store.IClaimable, ITitled
    {
        public ChestData Data { get; private set; }

        public Item(ChestData data) { Data = data; }              

        public string Title { get { return Data.Title; } }

        private IEnumerable<Store.IClaimable> _claimables;
        public IEnumerable<Store.IClaimable> Claimables
        {
            get
            {
                // Yields nothing until a collection has been assigned. The stored collection is
                // read only when enumeration starts, and callers get an iterator rather than the
                // collection itself.
                if (_claimables == null) yield break;

                foreach (var claimable in _claimables)
                {
                    yield return claimable;
                }
            }
            set
            {
                _claimables = value;
            }
        }

        /// <summary>
        /// Reads through ChestData.BaseStoreInfo, so any override applies here too.
        /// </summary>
        public Store.BuyableInfo BaseStoreInfo { get { return Data.BaseStoreInfo; } }
    }
    #endregion

    #region inspector

    [SerializeField] UniqueId _uniqueId;

    [SerializeField][FormerlySerializedAs("_InventoryThumbnail")] Sprite _thumbnail;
    [SerializeField][FormerlySerializedAs("_3DThumbnail")] GameObject _3Dthumbnail;
    [SerializeField] LocalizationKey _title;

    [SerializeField] Type _type;
    [SerializeField] Store.BuyableInfo _storeInfo;
    [SerializeField] Utils.Range _softReward;
    [SerializeField] Utils.Range _hardReward;

    [SerializeField] int _nCards;
    [SerializeField] int _minRareCards;
    [SerializeField] int _minLegendaryCards; 

    #endregion

    #region properties 

    public UniqueId UniqueId { get { return _uniqueId; } }
    public Sprite Thumbnail { get { return _thumbnail; } }
    public GameObject Thumbnail3D { get { return _3Dthumbnail; } }

    /// <summary>
    /// Resolved through the localization key on every access rather than cached.
    /// </summary>
    public string Title { get { return _title.GetLocalized(); } }

    public ChestData.Item CreateItem()
    {
        return new Item(this);
    }

    /// <summary>
    /// For example, after BaseStoreInfo is set, every later read returns the new value, while
    /// _storeInfo in the asset stays unchanged.
    /// </summary>
    public Store.BuyableInfo BaseStoreInfo { get { return _overrides.BaseStoreInfo ?? _storeInfo; } set { _overrides.BaseStoreInfo = value; } }
    public int NCards { get { return _overrides.NCards ?? _nCards; } set { _overrides.NCards = value; } }
    public Utils.Range SoftReward { get { return _overrides.SoftReward ?? _softReward; } set { _overrides.SoftReward = value; } }
    public Utils.Range HardReward { get { return _overrides.HardReward ?? _hardReward; } set { _overrides.HardReward = value; } }
    public int MinRareCards { get { return _overrides.MinRareCards ?? _minRareCards; } set { _overrides.MinRareCards = value; } }
    public int MinLegendaryCards { get { return _overrides.MinLegendaryCards ?? _minLegendaryCards; } set { _overrides.MinLegendaryCards = value; } }

    public Type ChestType { get { return _overrides.ChestType ?? _type; } set { _overrides.ChestType = value; } }

    #endregion
}
