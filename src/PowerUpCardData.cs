/*
 * Defines a power-up card asset: identity, presentation, localized text, unlock rank and the
 * prefab to spawn. Rank, rarity and tier can be overridden at runtime through a private struct,
 * and reads fall back to the serialized values when no override is set. Item wraps a card for
 * inventory and store use and forwards to it.
 */
using System;
using UnityEngine;
using static Store;
using UnityEngine.Serialization;

[CreateAssetMenu]
public class PowerUpCardData : ScriptableObject, IItemData<PowerUpCardData, PowerUpCardData.Item>, IUniquelyIdentified, IOverridable, INamed, RankData.IUnlockable, IThumbnail
{

    [SerializeField]
    private UniqueId _uniqueId;
    [SerializeField]
    private Rarity _rarity;
    [SerializeField]
    private Behaviour _behaviour;
    [SerializeField]
    private int _tier;
    /// <summary>
    /// FormerlySerializedAs lets asset data saved under the listed name load into this field.
    /// </summary>
    [SerializeField, FormerlySerializedAs("_InventoryThumbnail")]
    private Sprite _thumbnail;
    [SerializeField, FormerlySerializedAs("_MinimapIcon")]
    private Sprite _minimapIcon;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _title;
    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _description;

    [SerializeField, RankDataPopup]
    private RankData _unlockedRank;
    [SerializeField]
    private GameObject _toSpawn;
    [SerializeField]
    private bool _requiresPosition;

    protected Type _type;
    private Overrides _overrides;

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }
    public Sprite Thumbnail
    {
        get
        {
            return _thumbnail;
        }
    }

    public Sprite MinimapIcon
    {
        get
        {
            return _minimapIcon;
        }
    }

    /// <summary>
    /// Returns the asset object's own name, not the localized title.
    /// </summary>
    public string Name
    {
        get
        {
            return base.name;
        }
    }

    public string Title
    {
        get
        {
            return _title.GetLocalized();
        }
    }

    public string Description
    {
        get
        {
            return _description.GetLocalized();
        }
    }

    public Behaviour CardBehaviour
    {
        get
        {
            return _behaviour;
        }
    }

    public virtual Type CardType
    {
        get
        {
            return _type;
        }
    }
    public GameObject ToSpawn
    {
        get
        {
            return _toSpawn;
        }
    }

    public bool RequiresPosition
    {
        get
        {
            return _requiresPosition;
        }
    }

    public RankData UnlockedRank
    {
        get
        {
            // A separate flag is used because RankData is a reference type, so overriding with
            // null is still distinguishable from no override.
            return _overrides.UnlockedRankOverriden ? _overrides.UnlockedRank : _unlockedRank;
        }
        set
        {
            _overrides.UnlockedRankOverriden = true;
            _overrides.UnlockedRank = value;
        }
    }
    /// <summary>
    /// Once set, the rarity and tier overrides stay in place; no setter clears them back to null.
    /// </summary>
    public Rarity CardRarity
    {
        get
        {
            // Null override falls back to the serialized rarity.
            return _overrides.CardRarity ?? _rarity;
        }
        set
        {
            _overrides.CardRarity = value;
        }
    }
    public int Tier
    {
        get
        {
            return _overrides.Tier?? _tier;
        }
        set
        {
            _overrides.Tier = value;
        }
    }


    public Item CreateItem()
    {
        return new Item(this);
    }

    /// <summary>
    /// Lightweight inventory wrapper that reads every property live from the card, so overrides
    /// show through immediately.
    /// </summary>
    public class Item : IDataItem<PowerUpCardData, Item>, User.Inventory.IItem, RankData.IUnlockable, ITitled, INamed, Store.IClaimable
    {
        public Item(PowerUpCardData data)
        {
            Data = data;
        }

        public PowerUpCardData Data
        {
            get; private set;
        }


        public string Name
        {
            get
            {
                return Data.Name;
            }
        }

        public string Title
        {
            get
            {
                return Data.Title;
            }
        }

        public RankData UnlockedRank
        {
            get
            {
                return Data.UnlockedRank;
            }
        }
    }

    public enum Type
    {
        Attack = 0,
        Support,
        Defense
    }
    public enum Rarity
    {
        Common = 0,
        Rare,
        Legendary
    }

    public enum Behaviour
    {
        Area = 0,
        AreaAI,
        TankAttribute,
        Gameplay,
        Healing
    }

    /// <summary>
    /// Held by value in the card, so the setters change the card's own copy.
    /// </summary>
    private struct Overrides
    {
        public RankData UnlockedRank;
        public bool UnlockedRankOverriden;

        public Rarity? CardRarity;

        public int? Tier;
    }
}
