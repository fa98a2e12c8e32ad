/*
 * Describes one tank type as a Unity asset: localized texts, prefab references, base stats, armor
 * multipliers, unlock and store data, and five upgradable parts. Many serialized values can be
 * replaced at runtime through property setters that write into a private Overrides struct, and
 * each getter returns the override when one is set, otherwise the serialized value. Attributes
 * holds raw stats and AttributesChange holds one ScaleBias per stat; changes multiply together,
 * and Attributes * AttributesChange applies them. Item is a per-player instance that owns an
 * UpgradeLevels tracker and an optional decal and pattern. Item computes its current stats as base
 * stats times the stacked part-upgrade changes times the customs changes, and BuyablePartUpgrade
 * exposes one part level to the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AssetSystem;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using static Store;
using UnityEngine.Serialization;
using UnityEngine.Networking;

[CreateAssetMenu(fileName = "Tank", menuName = "Scriptable Object/Data/Tanks", order = (int)ECreateAssetOrder.SoTank)]
public partial class TankData : ScriptableObject, IUniquelyIdentified, INamed, IOverridable, RankData.IUnlockable, IThumbnail, IItemData<TankData, TankData.Item>
{
    /// <summary>
    /// Returns the asset's object name, not the localized Title, so it stays the same in every
    /// language.
    /// </summary>
    public string Name { get { return name; } }
    public string Title { get { return _title.GetLocalized(); } }
    public string Origin { get { return _tankOrigin.GetLocalized(); } }
    public string TypeDescription { get { return _tankType.GetLocalized(); } }

    public UniqueId UniqueId { get { return _uniqueId; } }

    /// <summary>
    /// Loads from Resources by _prefabPath on every access rather than reading the serialized
    /// _prefab field; Resources.Load returns null when nothing is at that path.
    /// </summary>
    public GameObject Prefab { get { return Resources.Load<GameObject>(_prefabPath); } }
    public GameObjectId PrefabVisual { get { return _prefabVisual; } }
    public GameObjectId GaragePrefab { get { return _garagePrefab; } }
    public NetworkHash128 PrefabAssetId { get { return _prefabAssetId; } }
    public Sprite Thumbnail { get { return _thumbnail; } }

    public PartCollection Parts { get { return _parts; } }

    /// <summary>
    /// Immutable set of raw tank stats; instances are built only through the constructor or the *
    /// and - operators.
    /// </summary>
    [Serializable]
    public struct Attributes : IEquatable<Attributes>
    {
        public Attributes(float turnForce, float force, float forwardFriction, float rotationFriction, float roundsPerMinute, float turretSpeed, int totalEnergy, int baseDamage)
        {
            _turnForce = turnForce;
            _force = force;
            _forwardFriction = forwardFriction;
            _rotationFriction = rotationFriction;
            _roundsPerMinute = roundsPerMinute;
            _turretSpeed = turretSpeed;
            _totalEnergy = totalEnergy;
            _baseDamage = baseDamage;
        }

        public static bool operator ==(Attributes a1, Attributes a2)
        {
            return a1.Equals(a2);
        }

        public static bool operator !=(Attributes a1, Attributes a2)
        {
            return !a1.Equals(a2);
        }

        /// <summary>
        /// Field hashes are combined with XOR, so equal instances always hash equally, but
        /// different stat sets whose bits cancel out can collide.
        /// </summary>
        public override int GetHashCode()
        {
            return _turnForce.GetHashCode() ^
                    _force.GetHashCode() ^
                    _forwardFriction.GetHashCode() ^
                    _rotationFriction.GetHashCode() ^
                    RoundsPerMinute.GetHashCode() ^
                    _turretSpeed.GetHashCode() ^
                    _totalEnergy.GetHashCode() ^
                    _baseDamage.GetHashCode();
        }

        /// <summary>
        /// Boxed comparison; anything that is not an Attributes, including null, is unequal.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is Attributes))
            {
                return false;
            }

            return Equals((Attributes)other);
        }

        /// <summary>
        /// Floats are compared exactly with no tolerance, so values that differ only by rounding
        /// are unequal, and a NaN stat makes an instance unequal to itself.
        /// </summary>
        public bool Equals(Attributes other)
        {
            if (_turnForce != other.TurnForce)
            {
                return false;
            }

            if (_force != other.Force)
            {
                return false;
            }

            if (_forwardFriction != other.ForwardFriction)
            {
                return false;
            }

            if (_rotationFriction != other.RotationFriction)
            {
                return false;
            }

            if (RoundsPerMinute != other.RoundsPerMinute)
            {
                return false;
            }

            if (_turretSpeed != other.TurretSpeed)
            {
                return false;
            }

            if (_totalEnergy != other.TotalEnergy)
            {
                return false;
            }
            
            if (_baseDamage != other.BaseDamage)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies a change stat by stat, pairing each stat with its matching ScaleBias; the
        /// float-by-ScaleBias and int-by-ScaleBias operators come from ScaleBias and must yield
        /// float for the first six stats and int for the last two.
        /// </summary>
        public static Attributes operator *(Attributes a1, AttributesChange a2)
        {
            return new Attributes(a1.TurnForce * a2.TurnForce, a1.Force * a2.Force, a1.ForwardFriction * a2.ForwardFriction, a1.RotationFriction * a2.RotationFriction, a1.RoundsPerMinute * a2.RoundsPerMinute, a1.TurretSpeed * a2.TurretSpeed, a1.TotalEnergy * a2.TotalEnergy, a1.BaseDamage * a2.BaseDamage);
        }

        /// <summary>
        /// Field-by-field difference, e.g. upgraded minus current stats to show what an upgrade
        /// adds; int stats can go negative.
        /// </summary>
        public static Attributes operator -(Attributes a1, Attributes a2)
        {
            return new Attributes(a1.TurnForce - a2.TurnForce, a1.Force - a2.Force, a1.ForwardFriction - a2.ForwardFriction, a1.RotationFriction - a2.RotationFriction, a1.RoundsPerMinute - a2.RoundsPerMinute, a1.TurretSpeed - a2.TurretSpeed, a1.TotalEnergy - a2.TotalEnergy, a1.BaseDamage - a2.BaseDamage);
        }

        public float TurnForce { get { return _turnForce; } }
        public float Force { get { return _force; } }
        public float ForwardFriction { get { return _forwardFriction; } }
        public float RotationFriction { get { return _rotationFriction; } }
        /// <summary>
        /// Derived from RoundsPerMinute, not stored: 30 rpm gives 60 / 30 = 2 seconds per shot.
        /// </summary>
        public float ReloadTime { get { return TankData.RpmToReloadTime(RoundsPerMinute); } }
        public float RoundsPerMinute { get { return _roundsPerMinute; } }
        public float TurretSpeed { get { return _turretSpeed; } }
        public int TotalEnergy { get { return _totalEnergy; } }
        public int BaseDamage { get { return _baseDamage; } }

        [SerializeField]
        private float _turnForce;
        [SerializeField]
        private float _force;
        [SerializeField]
        private float _forwardFriction;
        [SerializeField]
        private float _rotationFriction;
        [SerializeField]
        private float _roundsPerMinute;
        [SerializeField]
        private float _turretSpeed;
        [SerializeField] 
        private int _totalEnergy;
        [SerializeField] 
        private int _baseDamage;

        public override string ToString()
        {
            return string.Format("{0} [TurnForce={1}, Force={2}, ForwardFriction={3}, RotationFriction={4}, RoundsPerMinute={5} TurretSpeed={6}, TotalEnergy={7}, BaseDamage={8}]", 
                typeof(Attributes), TurnForce, Force, ForwardFriction, RotationFriction, RoundsPerMinute, TurretSpeed, TotalEnergy, BaseDamage);
        }
    }

    /// <summary>
    /// Per-stat multipliers; several changes stack by multiplication before being applied to an
    /// Attributes.
    /// </summary>
    [Serializable]
    public struct AttributesChange : IEquatable<AttributesChange>
    {
        public ScaleBias TurnForce { get { return _turnForce; } }
        public ScaleBias Force { get { return _force; } }
        public ScaleBias ForwardFriction { get { return _forwardFriction; } }
        public ScaleBias RotationFriction { get { return _rotationFriction; } }
        public ScaleBias RoundsPerMinute { get { return _roundsPerMinute; } }
        public ScaleBias TurretSpeed { get { return _turretSpeed; } }
        public ScaleBias TotalEnergy { get { return _totalEnergy; } }
        public ScaleBias BaseDamage { get { return _baseDamage; } }

        /// <summary>
        /// Zero leaves every ScaleBias at its default struct value, while One holds ScaleBias.One
        /// for each stat and seeds every product in this file, so an empty product comes out as
        /// One.
        /// </summary>
        public static AttributesChange Zero = new AttributesChange();
        public static AttributesChange One = new AttributesChange(ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One);

        public AttributesChange(ScaleBias turnForce, ScaleBias force, ScaleBias forwardFriction, ScaleBias rotationFriction, ScaleBias roundsPerMinute, ScaleBias turretSpeed, ScaleBias totalEnergy, ScaleBias baseDamage)
        {
            _turnForce = turnForce;
            _force = force;
            _forwardFriction = forwardFriction;
            _rotationFriction = rotationFriction;
            _roundsPerMinute = roundsPerMinute;
            _turretSpeed = turretSpeed;
            _totalEnergy = totalEnergy;
            _baseDamage = baseDamage;
        }

        /// <summary>
        /// Stacks two changes stat by stat; part upgrades, decals and patterns all combine this
        /// way.
        /// </summary>
        public static AttributesChange operator *(AttributesChange a1, AttributesChange a2)
        {
            return new AttributesChange(a1.TurnForce * a2.TurnForce, a1.Force * a2.Force, a1.ForwardFriction * a2.ForwardFriction, a1.RotationFriction * a2.RotationFriction, a1.RoundsPerMinute * a2.RoundsPerMinute, a1.TurretSpeed * a2.TurretSpeed, a1.TotalEnergy * a2.TotalEnergy, a1.BaseDamage * a2.BaseDamage);
        }

        public static bool operator ==(AttributesChange a1, AttributesChange a2)
        {
            return a1.Equals(a2);
        }

        public static bool operator !=(AttributesChange a1, AttributesChange a2)
        {
            return !a1.Equals(a2);
        }

        /// <summary>
        /// Same XOR scheme as Attributes, so collisions are possible while equal values still hash
        /// equally.
        /// </summary>
        public override int GetHashCode()
        {
            return _turnForce.GetHashCode() ^
                    _force.GetHashCode() ^
                    _forwardFriction.GetHashCode() ^
                    _rotationFriction.GetHashCode() ^
                    _roundsPerMinute.GetHashCode() ^
                    _turretSpeed.GetHashCode() ^
                    _totalEnergy.GetHashCode() ^
                    _baseDamage.GetHashCode();
        }

        public override bool Equals(object other)
        {
            if (!(other is AttributesChange))
            {
                return false;
            }

            return Equals((AttributesChange)other);
        }

        /// <summary>
        /// Relies on ScaleBias inequality for each of the eight stats; the first mismatch returns
        /// false.
        /// </summary>
        public bool Equals(AttributesChange other)
        {
            if (_turnForce != other.TurnForce)
            {
                return false;
            }

            if (_force != other.Force)
            {
                return false;
            }

            if (_forwardFriction != other.ForwardFriction)
            {
                return false;
            }

            if (_rotationFriction != other.RotationFriction)
            {
                return false;
            }

            if (_roundsPerMinute != other.RoundsPerMinute)
            {
                return false;
            }

            if (_turretSpeed != other.TurretSpeed)
            {
                return false;
            }

            if (_totalEnergy != other.TotalEnergy)
            {
                return false;
            }

            if (_baseDamage != other.BaseDamage)
            {
                return false;
            }

            return true;
        }
        
        public override string ToString()
        {
            return string.Format("{0} [TurnForce={1}, Force={2}, ForwardFriction={3}, RotationFriction={4}, RoundsPerMinute={5}, TurretSpeed={6}, TotalEnergy={7}, BaseDamage={8}]", 
                typeof(AttributesChange), TurnForce, Force, ForwardFriction, RotationFriction, RoundsPerMinute, TurretSpeed, TotalEnergy, BaseDamage);
        }

        [SerializeField]
        private ScaleBias _turnForce;
        [SerializeField]
        private ScaleBias _force;
        [SerializeField]
        private ScaleBias _forwardFriction;
        [SerializeField]
        private ScaleBias _rotationFriction;
        [SerializeField]
        private ScaleBias _roundsPerMinute;
        [SerializeField]
        private ScaleBias _turretSpeed;
        [SerializeField]
        private ScaleBias _totalEnergy;
        [SerializeField]
        private ScaleBias _baseDamage;
    }

    /// <summary>
    /// Localization key behind Title; resolved on every Title read.
    /// </summary>
    [SerializeField]
    private LocalizationKey _title;

    [SerializeField]
    private LocalizationKey _tankOrigin;

    [SerializeField]
    private LocalizationKey _tankType;

    [SerializeField]
    private UniqueId _uniqueId;

    /// <summary>
    /// Serialized tier; read through Tier so that a runtime override wins.
    /// </summary>
    [SerializeField]
    private int _tier;
    [SerializeField]
    private GameObject _prefab;

    [SerializeField]
    private GameObjectId _prefabVisual;

    [SerializeField]
    private GameObjectId _garagePrefab;

    [SerializeField, FormerlySerializedAs("_garageThumbnail")]
    private Sprite _thumbnail;

    /// <summary>
    /// Used in MaxSpeed; 30 unless set on the asset.
    /// </summary>
    [SerializeField]
    private float _mass = 30f;

    /// <summary>
    /// Serialized starting stats; every Item computation reads them through BaseAttributes, so an
    /// override replaces them for all items.
    /// </summary>
    [SerializeField]
    private Attributes _baseAttributes;

    [SerializeField]
    private float _frontArmorMultiplier;

    [SerializeField]
    private float _sideArmorMultiplier;

    [SerializeField]
    private float _rearArmorMultiplier;

    /// <summary>
    /// Rank at which the tank unlocks; read through UnlockedRank, which honours the override flag.
    /// </summary>
    [RankDataPopup]
    [SerializeField]
    private RankData _unlockedRank;

    [SerializeField]
    private List<MedalData> _medalRequirements;

    [SerializeField]
    private bool _requiresPremium;

    [SerializeField]
    private Store.BuyableInfo _storeInfo;

    /// <summary>
    /// The five upgradable parts; shared by every Item created from this asset.
    /// </summary>
    [SerializeField]
    private PartCollection _parts;

    /// <summary>
    /// Returned by ShieldSize; 4 unless set on the asset.
    /// </summary>
    [SerializeField]
    private float _shieldSize = 4f;

    /// <summary>
    /// Resource path that Prefab loads from; read-only in the inspector.
    /// </summary>
    [SerializeField, ReadOnly]
    private string _prefabPath;

    [SerializeField, ReadOnly]
    private NetworkHash128 _prefabAssetId;

    /// <summary>
    /// Runtime overrides; a private field without SerializeField, so Unity does not save it and it
    /// holds values only while the asset stays loaded.
    /// </summary>
    private Overrides _overrides;

    /// <summary>
    /// Lazily yields the garage prefab id and then the in-game visual id each time it is
    /// enumerated.
    /// </summary>
    public IEnumerable<AssetId> AssetsToDownload
    {
        get
        {
            yield return _garagePrefab;
            yield return _prefabVisual;
        }
    }
    
    /// <summary>
    /// A null Tier in the overrides means no override; after a set, the serialized value no longer
    /// shows because the setter cannot store null.
    /// </summary>
    public int Tier { get { return _overrides.Tier ?? _tier; } set { _overrides.Tier = value; } }
    /// <summary>
    /// Uses a separate flag instead of ?? because null is a valid RankData override; without the
    /// flag, overriding to null would fall back to the serialized rank.
    /// </summary>
    public RankData UnlockedRank { get { return _overrides.UnlockedRankOverriden ? _overrides.UnlockedRank : _unlockedRank; } set { _overrides.UnlockedRankOverriden = true; _overrides.UnlockedRank = value; } }

    public Store.BuyableInfo BaseStoreInfo { get { return _overrides.BaseStoreInfo ?? _storeInfo; } set { _overrides.BaseStoreInfo = value; } }
    /// <summary>
    /// One optional slot per overridable value; a null or false slot means the serialized field is
    /// used.
    /// </summary>
    private struct Overrides
    {
        public int? Tier;
        public Store.BuyableInfo? BaseStoreInfo;
        public RankData UnlockedRank;
        public bool UnlockedRankOverriden;
        public Attributes? BaseAttributes;
        public float? FrontArmorMultiplier;
        public float? SideArmorMultiplier;
        public float? RearArmorMultiplier;
        /// <summary>
        /// The only slot that can be cleared through its setter: assigning null makes
        /// MedalsRequirements fall back to the serialized list.
        /// </summary>
        public List<MedalData> MedalsRequirements;
        public bool? RequiresPremium;
    }

    /// <summary>
    /// Seconds between shots: 60 / 30 rpm = 2; an rpm of 0 gives positive infinity under float
    /// division.
    /// </summary>
    public static float RpmToReloadTime(float rpm)
    {
        return 60 / rpm;
    }

    /// <summary>
    /// Inverse of RpmToReloadTime: a 2-second reload gives 60 / 2 = 30 rpm.
    /// </summary>
    public static float ReloadTimeToRpm(float reloadTime)
    {
        return 60 / reloadTime;
    }

    public Attributes BaseAttributes { get { return _overrides.BaseAttributes ?? _baseAttributes; } set { _overrides.BaseAttributes = value; } }
    public float FrontArmorMultiplier { get { return _overrides.FrontArmorMultiplier ?? _frontArmorMultiplier; } set { _overrides.FrontArmorMultiplier = value; } }
    public float SideArmorMultiplier { get { return _overrides.SideArmorMultiplier ?? _sideArmorMultiplier; } set { _overrides.SideArmorMultiplier = value; } }
    public float RearArmorMultiplier { get { return _overrides.RearArmorMultiplier ?? _rearArmorMultiplier; } set { _overrides.RearArmorMultiplier = value; } }
    public List<MedalData> MedalsRequirements { get { return _overrides.MedalsRequirements ?? _medalRequirements; } set { _overrides.MedalsRequirements = value; } }
    public bool RequiresPremium { get { return _overrides.RequiresPremium ?? _requiresPremium; } set { _overrides.RequiresPremium = value; } }

    /// <summary>
    /// Terminal speed from base stats only, ignoring upgrades: Force 600, ForwardFriction 2 and
    /// Mass 30 give 600 / (2 * 30) = 10; zero friction gives infinity, or NaN when Force is also 0.
    /// </summary>
    public float MaxSpeed { get { return BaseAttributes.Force / (BaseAttributes.ForwardFriction * Mass); } }

    /// <summary>
    /// Speed after t seconds from rest, rising toward MaxSpeed: with friction 2 and MaxSpeed 10, t
    /// = 0.5 gives 10 * (1 - e^-1) ≈ 6.32, and t = 0 gives 0.
    /// </summary>
    public float EvaluateSpeedAtTime(float t)
    {
        return MaxSpeed * (1f - Mathf.Exp(-BaseAttributes.ForwardFriction * t));
    }

    /// <summary>
    /// Serializable recipe for a ready-made Item: tank, part levels and optional decal and pattern.
    /// </summary>
    [Serializable]
    public struct FactoryInfo
    {
        public FactoryInfo(TankData data, PartCollection.UpgradeLevels.Info partsUpgrades, TankDecalData decal, TankPatternData pattern)
        {
            _tankData = data;
            _partsUpgrades = partsUpgrades;
            _decalData = decal;
            _patternData = pattern;
        }

        /// <summary>
        /// Builds a fresh item with every level at 0, then applies the stored levels through the
        /// clamping setters, so a stored level above a part's upgrade count becomes that count; a
        /// null decal or pattern leaves that slot empty.
        /// </summary>
        public Item CreateItem()
        {
            var item = _tankData.CreateItem();
            item.PartsUpgrades.SetFromInfo(_partsUpgrades);
            item.EquippedDecal = _decalData != null ? _decalData.CreateDecalItem() : null;
            item.EquippedPattern = _patternData != null ? _patternData.CreatePatternItem() : null;

            return item;
        }

        public TankData TankData { get { return _tankData; } }
        public PartCollection.UpgradeLevels.Info PartsUpgrades { get { return _partsUpgrades; } }
        public TankDecalData DecalData { get { return _decalData; } }
        public TankPatternData PatternData { get { return _patternData; } }

        [SerializeField]
        private TankData _tankData;
        [SerializeField]
        private PartCollection.UpgradeLevels.Info _partsUpgrades;
        [SerializeField]
        private TankDecalData _decalData;
        [SerializeField]
        private TankPatternData _patternData;
    }

    /// <summary>
    /// Groups the five parts of one tank; enumeration, the name indexer and AllUpgrades all rely on
    /// the same five fields.
    /// </summary>
    [Serializable]
    public class PartCollection : IEnumerable<PartCollection.NamePartPair>
    {
        public struct NamePartPair
        {
            public readonly PartName Name;
            public readonly Part Part;

            public NamePartPair(PartName name, Part part)
            {
                Name = name;
                Part = part;
            }
        }

        /// <summary>
        /// One upgradable part; its upgrades are addressed by 1-based level, and level 0 means no
        /// upgrade bought.
        /// </summary>
        [Serializable]
        public class Part : IEnumerable<Part.LevelUpgradePair>
        {
            /// <summary>
            /// Prefers the localization key when one is assigned and otherwise returns the plain
            /// string.
            /// </summary>
            public string Title { get { return _title != null ? _title.GetLocalized() : _titleString; } }

            /// <summary>
            /// Safe lookup: levels outside 1..Count, including 0, return null instead of throwing.
            /// </summary>
            public Upgrade Get(int level)
            {
                if (level < 1 || level > _upgrades.Count)
                {
                    return null;
                }

                return _upgrades[level - 1];
            }

            /// <summary>
            /// Unchecked 1-based lookup; level 0 or a level above Count throws from the list
            /// indexer.
            /// </summary>
            public Upgrade this[int level]
            {
                get
                {
                    return _upgrades[level - 1];
                }
            }

            /// <summary>
            /// Cumulative product of the first upgradeLevel upgrades, seeded with One: level 2
            /// gives One * u1 * u2, level 0 or a negative level gives One, and a level above Count
            /// uses every upgrade.
            /// </summary>
            public AttributesChange GetAttributesChange(int upgradeLevel)
            {
                return _upgrades.Take(upgradeLevel).Select(u => u.AttributesChange).Aggregate(AttributesChange.One, (total, i) => total * i);
            }

            /// <summary>
            /// Number of upgrades, which is also the part's maximum level.
            /// </summary>
            public int Count { get { return _upgrades.Count; } }
        

            /// <summary>
            /// One purchasable step of a part, with its own id, stat change and price; price and
            /// change can be overridden at runtime.
            /// </summary>
            [Serializable]
            public class Upgrade : IOverridable
            {
                public UniqueId UniqueId { get { return _uniqueId; } }

                public Store.BuyableInfo BaseStoreInfo { get { return _overrides.BaseStoreInfo ?? _storeInfo; } set { _overrides.BaseStoreInfo = value; } }

                /// <summary>
                /// Override wins when set; this value feeds GetAttributesChange and
                /// BuyablePartUpgrade.
                /// </summary>
                public AttributesChange AttributesChange { get { return _overrides.AttributesChange ?? _attributesChange; } set { _overrides.AttributesChange = value; } }

                [SerializeField]
                private UniqueId _uniqueId;
                [SerializeField]
                private AttributesChange _attributesChange;
                [SerializeField]
                private Store.BuyableInfo _storeInfo;

                private struct Overrides
                {
                    public Store.BuyableInfo? BaseStoreInfo;
                    public RankData UnlockedRank;
                    public AttributesChange? AttributesChange;
                }

                /// <summary>
                /// Not saved by Unity, so overrides exist only in memory.
                /// </summary>
                private Overrides _overrides;
            }

            public struct LevelUpgradePair
            {
                public readonly int Level;
                public readonly Upgrade Upgrade;

                public LevelUpgradePair(int level, Upgrade upgrade)
                {
                    Level = level;
                    Upgrade = upgrade;
                }
            }

            /// <summary>
            /// Yields levels starting at 1 so they match Get and the indexer; AllUpgrades is built
            /// from this sequence.
            /// </summary>
            public IEnumerator<LevelUpgradePair> GetEnumerator()
            {
                for (var i = 0; i < _upgrades.Count; i++)
                {
                    yield return new LevelUpgradePair(i + 1, _upgrades[i]);
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            [SerializeField]
            private string _titleString;
            [SerializeField]
            private LocalizationKey _title;
            [SerializeField]
            private List<Upgrade> _upgrades;
        }

        /// <summary>
        /// Fixed order Muzzle, Turret, Chassis, Track, Engine, which differs from the enum's
        /// declaration order; every aggregation over the parts follows this sequence.
        /// </summary>
        public IEnumerator<NamePartPair> GetEnumerator()
        {
            yield return new NamePartPair(PartName.Muzzle, Muzzle);
            yield return new NamePartPair(PartName.Turret, Turret);
            yield return new NamePartPair(PartName.Chassis, Chassis);
            yield return new NamePartPair(PartName.Track, Track);
            yield return new NamePartPair(PartName.Engine, Engine);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Part Muzzle { get { return _muzzle; } }
        public Part Turret { get { return _turret; } }
        public Part Chassis { get { return _chassis; } }
        public Part Track { get { return _track; } }
        public Part Engine { get { return _engine; } }

        /// <summary>
        /// Only the five named parts resolve; any other enum value throws ArgumentException.
        /// </summary>
        public Part this[PartName name]
        {
            get
            {
                switch (name)
                {
                    case PartName.Muzzle:
                        return Muzzle;
                    case PartName.Turret:
                        return Turret;
                    case PartName.Chassis:
                        return Chassis;
                    case PartName.Track:
                        return Track;
                    case PartName.Engine:
                        return Engine;
                    default:
                        throw new ArgumentException("Invalid PartName");
                }
            }
        }

        /// <summary>
        /// Returns a new tracker with every level at 0, bound to this collection for its maximum
        /// levels.
        /// </summary>
        public UpgradeLevels CreateUpgradeLevels()
        {
            return new UpgradeLevels(this);
        }

        /// <summary>
        /// Mutable per-item part levels; each is kept within 0..part Count by its setter, and
        /// Changed reports which part moved.
        /// </summary>
        public class UpgradeLevels : IEnumerable<UpgradeLevels.PartNameLevelPair>
        {
            public struct PartNameLevelPair
            {
                public readonly PartName Name;
                public readonly int Level;

                public PartNameLevelPair(PartName name, int level)
                {
                    Name = name;
                    Level = level;
                }
            }

            /// <summary>
            /// Raised only after a level actually changes; assigning the current or an equally
            /// clamped value raises nothing.
            /// </summary>
            public event Action<PartName> Changed;

            /// <summary>
            /// Plain serializable snapshot of five levels with no clamping; SetFromInfo applies it
            /// through the clamping setters.
            /// </summary>
            [Serializable]
            public struct Info
            {
                public Info(int muzzle, int turret, int chassis, int track, int engine)
                {
                    _muzzle = muzzle;
                    _turret = turret;
                    _chassis = chassis;
                    _track = track;
                    _engine = engine;
                }

                public int Muzzle { get { return _muzzle; } }
                public int Turret { get { return _turret; } }
                public int Chassis { get { return _chassis; } }
                public int Track { get { return _track; } }
                public int Engine { get { return _engine; } }

                [SerializeField]
                private int _muzzle;
                [SerializeField]
                private int _turret;
                [SerializeField]
                private int _chassis;
                [SerializeField]
                private int _track;
                [SerializeField]
                private int _engine;
            }

            /// <summary>
            /// Source of the maximum level for each part; the five levels start at 0.
            /// </summary>
            private PartCollection _parts;
            private int _muzzle;
            private int _turret;
            private int _chassis;
            private int _track;
            private int _engine;

            public UpgradeLevels(PartCollection parts)
            {
                _parts = parts;
            }

            public int Muzzle
            {
                get
                {
                    return _muzzle;
                }
                set
                {
                    // Clamps before comparing: with 3 upgrades, assigning 5 stores 3 and -1 stores
                    // 0, and assigning 5 again while already at 3 raises no event.
                    var clampedValue = Mathf.Clamp(value, 0, MaxMuzzle);

                    if (clampedValue != _muzzle)
                    {
                        _muzzle = clampedValue;

                        if (Changed != null)
                        {
                            Changed(PartName.Muzzle);
                        }
                    }
                }
            }

            /// <summary>
            /// Read from the part's current upgrade count on every call rather than cached.
            /// </summary>
            public int MaxMuzzle { get { return GetMaxLevel(PartName.Muzzle); } }

            public int Turret
            {
                get
                {
                    return _turret;
                }
                set
                {
                    var clampedValue = Mathf.Clamp(value, 0, MaxTurret);

                    if (clampedValue != _turret)
                    {
                        _turret = clampedValue;

                        if (Changed != null)
                        {
                            Changed(PartName.Turret);
                        }
                    }
                }
            }

            public int MaxTurret { get { return GetMaxLevel(PartName.Turret); } }

            public int Chassis
            {
                get
                {
                    return _chassis;
                }
                set
                {
                    var clampedValue = Mathf.Clamp(value, 0, MaxChassis);

                    if (clampedValue != _chassis)
                    {
                        _chassis = clampedValue;

                        if (Changed != null)
                        {
                            Changed(PartName.Chassis);
                        }
                    }
                }
            }

            public int MaxChassis { get { return GetMaxLevel(PartName.Chassis); } }

            public int Track
            {
                get
                {
                    return _track;
                }
                set
                {
                    var clampedValue = Mathf.Clamp(value, 0, MaxTrack);

                    if (clampedValue != _track)
                    {
                        _track = clampedValue;

                        if (Changed != null)
                        {
                            Changed(PartName.Track);
                        }
                    }
                }
            }

            public int MaxTrack { get { return GetMaxLevel(PartName.Track); } }

            public int Engine
            {
                get
                {
                    return _engine;
                }
                set
                {
                    var clampedValue = Mathf.Clamp(value, 0, MaxEngine);

                    if (clampedValue != _engine)
                    {
                        _engine = clampedValue;

                        if (Changed != null)
                        {
                            Changed(PartName.Engine);
                        }
                    }
                }
            }

            public int MaxEngine { get { return GetMaxLevel(PartName.Engine); } }

            /// <summary>
            /// Maximum level equals the part's upgrade count; names outside the five throw through
            /// the collection's indexer.
            /// </summary>
            public int GetMaxLevel(PartName name)
            {
                return _parts[name].Count;
            }

            /// <summary>
            /// The setter routes through the named properties, so clamping and the Changed event
            /// apply to indexed writes too.
            /// </summary>
            public int this[PartName name]
            {
                get
                {
                    switch (name)
                    {
                        case PartName.Muzzle:
                            return Muzzle;
                        case PartName.Turret:
                            return Turret;
                        case PartName.Chassis:
                            return Chassis;
                        case PartName.Track:
                            return Track;
                        case PartName.Engine:
                            return Engine;
                        default:
                            throw new ArgumentException("Invalid PartName");
                    }
                }
                set
                {
                    switch (name)
                    {
                        case PartName.Muzzle:
                            Muzzle = value;
                            break;
                        case PartName.Turret:
                            Turret = value;
                            break;
                        case PartName.Chassis:
                            Chassis = value;
                            break;
                        case PartName.Track:
                            Track = value;
                            break;
                        case PartName.Engine:
                            Engine = value;
                            break;
                        default:
                            throw new ArgumentException("Invalid PartName");
                    }
                }
            }

            /// <summary>
            /// Yields the current level of each part in the same order PartCollection enumerates
            /// parts, so the aggregations line up.
            /// </summary>
            public IEnumerator<PartNameLevelPair> GetEnumerator()
            {
                yield return new PartNameLevelPair(PartName.Muzzle, Muzzle);
                yield return new PartNameLevelPair(PartName.Turret, Turret);
                yield return new PartNameLevelPair(PartName.Chassis, Chassis);
                yield return new PartNameLevelPair(PartName.Track, Track);
                yield return new PartNameLevelPair(PartName.Engine, Engine);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Sum of all five levels: Turret 2, Chassis 1, Engine 0, Track 3 and Muzzle 0 give 6.
            /// </summary>
            public int TotalUpgrades()
            {
                return Turret + Chassis + Engine + Track + Muzzle;
            }

            /// <summary>
            /// Product over the five parts of each part's cumulative change up to its current
            /// level; with every level at 0 the result is One.
            /// </summary>
            public AttributesChange GetAttributesChange()
            {
                var parts = _parts;
                return this.Aggregate(AttributesChange.One, (total, i) => total * parts[i.Name].GetAttributesChange(i.Level));
            }

            /// <summary>
            /// Uses each part's maximum level and ignores the current levels, giving the change for
            /// a fully upgraded tank.
            /// </summary>
            public AttributesChange GetMaxedAttributesChange()
            {
                var parts = _parts;
                return this.Aggregate(AttributesChange.One, (total, i) => total * parts[i.Name].GetAttributesChange(GetMaxLevel(i.Name)));
            }

            /// <summary>
            /// Like GetAttributesChange but with one part forced to level; level 0 makes that part
            /// contribute One, and levels above its count are tolerated because Take stops at the
            /// end of the list.
            /// </summary>
            public AttributesChange GetAttributesChangeForUpgrade(PartName partName, int level)
            {
                var parts = _parts;
                return this.Aggregate(AttributesChange.One, (total, i) =>
                {
                    if (i.Name == partName)
                    {
                        return total * parts[i.Name].GetAttributesChange(level);
                    }

                    return total * parts[i.Name].GetAttributesChange(i.Level);
                });
            }

            /// <summary>
            /// True only when level is the next step after the current one, clamped to the maximum:
            /// a part at 2 of 3 accepts only level 3.
            /// </summary>
            public bool CanUpgrade(PartName name, int level)
            {
                return Mathf.Clamp(this[name] + 1, 0, GetMaxLevel(name)) == level;
            }

            /// <summary>
            /// Applies the snapshot in order Muzzle, Turret, Chassis, Track, Engine; each value is
            /// clamped, and Changed can fire up to five times.
            /// </summary>
            public void SetFromInfo(Info info)
            {
                Muzzle = info.Muzzle;
                Turret = info.Turret;
                Chassis = info.Chassis;
                Track = info.Track;
                Engine = info.Engine;
            }

            public override string ToString()
            {
                return string.Format("{0} [Muzzle={1}, Turret={2}, Chassis={3}, Track={4}, Engine={5}]", typeof(UpgradeLevels), Muzzle, Turret, Chassis, Track, Engine);
            }
        }

        /// <summary>
        /// Maps an upgrade's UniqueId back to its part and 1-based level for id-based lookups.
        /// </summary>
        public struct UniquePartNameLevel : IUniquelyIdentified
        {
            public UniquePartNameLevel(UniqueId id, PartName name, int level)
            {
                UniqueId = id;
                Name = name;
                Level = level;
            }

            public UniqueId UniqueId { get; private set; }

            public readonly PartName Name;
            public readonly int Level;
           
        }

        /// <summary>
        /// Lazily built cache; it is not serialized and is never rebuilt, so upgrades added to a
        /// part after the first AllUpgrades read do not appear in it.
        /// </summary>
        private UniquelyIdentifiedList<UniquePartNameLevel> _allUpgrades;

        /// <summary>
        /// Flattens every part's level/upgrade pairs into one id-keyed list on first access.
        /// </summary>
        public UniquelyIdentifiedList<UniquePartNameLevel> AllUpgrades { get { return _allUpgrades ?? (_allUpgrades = 
            this.SelectMany(np => np.Part, (np, lu) => new UniquePartNameLevel(lu.Upgrade.UniqueId, np.Name, lu.Level)).ToUniquelyIdentifiedList()); } }

        [SerializeField]
        private Part _muzzle;
        [SerializeField]
        private Part _turret;
        [SerializeField]
        private Part _chassis;
        [SerializeField]
        private Part _track;
        [SerializeField]
        private Part _engine;
    }

    /// <summary>
    /// Declaration order differs from the enumeration order used by PartCollection and
    /// UpgradeLevels.
    /// </summary>
    public enum PartName
    {
        Turret,
        Muzzle,
        Chassis,
        Engine,
        Track
    }

    public static readonly float SpeedToMovement = 6.547619f;
    
    public float Mass { get { return _mass; } }
    public Vector3 ShieldOffset { get { return _shieldOffset; } }

    public float ShieldSize { get { return _shieldSize; } }

    public TankData.CamDistance GarageCamera { get { return _garageCamera; } }
    public TankData.CamDistance InGameCamera { get { return _inGameCamera; } }

    /// <summary>
    /// New item with every part at level 0 and no decal or pattern.
    /// </summary>
    public Item CreateItem()
    {
        return new TankData.Item(this);
    }

    /// <summary>
    /// A player's owned copy of a tank type; it keeps part levels and equipped customs, while all
    /// static data stays on Data.
    /// </summary>
    public class Item : IDataItem<TankData, Item>, User.Inventory.IItem, Store.IBuyable, Store.IClaimable, RankData.IUnlockable, ITitled, INamed
    {
        /// <summary>
        /// Data must be non-null because its Parts are read here to build the level tracker.
        /// </summary>
        public Item(TankData data)
        {
            Data = data;
            PartsUpgrades = Data.Parts.CreateUpgradeLevels();
        }
        
        /// <summary>
        /// Decal change times pattern change, each replaced by One when nothing is equipped.
        /// </summary>
        public TankData.AttributesChange CustomsAttributesChange
        {
            get
            {
                return (EquippedDecal != null ? EquippedDecal.AttributesChange : TankData.AttributesChange.One)
                * (EquippedPattern != null ? EquippedPattern.AttributesChange : TankData.AttributesChange.One);
            }
        }
        public TankData.Attributes BaseAttributes { get { return Data.BaseAttributes; } }
        
        /// <summary>
        /// UpgradedAttributes covers base stats and part upgrades only, while CurrentAttributes
        /// also applies the equipped customs.
        /// </summary>
        public TankData.Attributes UpgradedAttributes { get { return Data.BaseAttributes * PartsUpgrades.GetAttributesChange(); } }
        public TankData.Attributes CurrentAttributes { get { return Data.BaseAttributes * PartsUpgrades.GetAttributesChange() * CustomsAttributesChange; } }
        
        /// <summary>
        /// Every part at its maximum level together with the currently equipped customs.
        /// </summary>
        public TankData.Attributes MaxedAttributes { get { return Data.BaseAttributes * PartsUpgrades.GetMaxedAttributesChange() * CustomsAttributesChange; } }

        /// <summary>
        /// Previews a different pattern and decal without equipping them; it starts from
        /// UpgradedAttributes, so the equipped customs are left out and null arguments mean no
        /// custom.
        /// </summary>
        public TankData.Attributes GetAttributesForCustoms(TankPatternData.Item pattern, TankDecalData.Item decal)
        {
            var patternAttributesChange = TankData.AttributesChange.One;
            var decalAttributesChange = TankData.AttributesChange.One;

            if (pattern != null)
            {
                patternAttributesChange = pattern.AttributesChange;
            }
        
            if (decal != null)
            {
                decalAttributesChange = decal.AttributesChange;
            }

            return UpgradedAttributes * patternAttributesChange * decalAttributesChange;
        }

        /// <summary>
        /// The default level 0 drops that part's upgrades from the preview; it does not mean the
        /// next level, unlike the 0 default of GetBuyablePartUpgrade.
        /// </summary>
        public TankData.Attributes GetAttributesForPartUpgrade(PartName partName, int level = 0)
        {
            return Data.BaseAttributes * PartsUpgrades.GetAttributesChangeForUpgrade(partName, level) * CustomsAttributesChange;
        }

        /// <summary>
        /// Level 0 selects the next level: a Turret at 2 yields level 3; the result is not clamped
        /// here, and CanUpgrade on the returned object reports whether it is valid.
        /// </summary>
        public BuyablePartUpgrade GetBuyablePartUpgrade(PartName partName, int level = 0)
        {
            if (level == 0)
            {
                level = PartsUpgrades[partName] + 1;
            }

            return new BuyablePartUpgrade(this, partName, level);
        }

        /// <summary>
        /// Store-facing wrapper for buying one specific part level of one item; it holds references
        /// and reads prices and changes on demand.
        /// </summary>
        public class BuyablePartUpgrade : Store.IBuyable, Store.IClaimable, INamed
        {
            public BuyablePartUpgrade(TankData.Item tank, PartName partName, int level)
            {
                Tank = tank;
                PartName = partName;
                Level = level;
            }

            public override string ToString()
            {
                return string.Format("{0} [Tank={1}, PartName={2}, Level={3}]", typeof(BuyablePartUpgrade), Tank, PartName, Level);
            }

            public TankData.Item Tank { get; private set; }
            public PartName PartName { get; private set; }
            public int Level { get; private set; }

            /// <summary>
            /// Refuses unless Level is exactly the next step; the write goes through the indexer,
            /// so it clamps and raises Changed.
            /// </summary>
            public bool Upgrade()
            {
                if (!CanUpgrade)
                {
                    return false;
                }

                Tank.PartsUpgrades[PartName] = Level;

                return true;
            }

            public bool CanUpgrade { get { return Tank.PartsUpgrades.CanUpgrade(PartName, Level); } }
            public TankData.AttributesChange AttributesChange { get { return PartUpgrade.AttributesChange; } }
            /// <summary>
            /// Applies only this level's own change on top of the current stats; since a part's
            /// cumulative change at level L equals its change at L - 1 times upgrade L, this
            /// matches reaching L when Level is the next step.
            /// </summary>
            public TankData.Attributes UpgradedAttributes { get { return Tank.CurrentAttributes * AttributesChange; } }

            public IEnumerable<Store.IClaimable> Claimables { get { yield return this; } }
            public Store.BuyableInfo BaseStoreInfo { get { return PartUpgrade.BaseStoreInfo; } }
            
            public PartCollection.Part Part { get { return Tank.Data.Parts[PartName]; } }
            /// <summary>
            /// 1-based indexer lookup; a Level outside 1..Count throws.
            /// </summary>
            public PartCollection.Part.Upgrade PartUpgrade { get { return Part[Level]; } }
            
            /// <summary>
            /// Tank name, part name and level padded to two digits: tank Alpha, Turret, level 3
            /// gives AlphaTurret03.
            /// </summary>
            public string Name { get { return string.Format("{0}{1}{2:d2}", Tank.Name, PartName, Level); }  }
        }

        /// <summary>
        /// Resolves the id through the cached AllUpgrades list; ContainsPartUpgrade tells whether
        /// the id belongs to this tank.
        /// </summary>
        public BuyablePartUpgrade GetBuyablePartUpgrade(UniqueId id)
        {
            var p = Data.Parts.AllUpgrades[id];
            return new BuyablePartUpgrade(this, p.Name, p.Level);
        }

        public bool ContainsPartUpgrade(UniqueId id)
        {
            return Data.Parts.AllUpgrades.Contains(id);
        }

        public PartCollection Parts { get { return Data.Parts; } }

        public override string ToString()
        {
            return string.Format("{0} ({1}) [PartsUpgrades={2}, EquippedDecal={3}, EquippedPattern={4}]", Data.Name, typeof(Item), PartsUpgrades, EquippedDecal, EquippedPattern);
        }

        public TankData Data { get; private set; }
        public PartCollection.UpgradeLevels PartsUpgrades { get; private set; }
        /// <summary>
        /// Null means no decal; any change takes effect on the next stat read because nothing here
        /// is cached.
        /// </summary>
        public TankDecalData.Item EquippedDecal { get; set; }
        public TankPatternData.Item EquippedPattern { get; set; }

        /// <summary>
        /// Yields the item itself as its only claimable.
        /// </summary>
        public IEnumerable<Store.IClaimable> Claimables { get { yield return this; } }

        public Store.BuyableInfo BaseStoreInfo { get { return Data.BaseStoreInfo; } }

        public RankData UnlockedRank { get { return Data.UnlockedRank; } }

        #region INamed implementation
        public string Name { get { return Data.Name; } }
        #endregion

        public string Title { get { return Data.Title; } }

        public int Tier { get { return Data.Tier; } }
        /// <summary>
        /// Every stat getter recomputes CurrentAttributes, rebuilding the full product of part and
        /// customs changes on each read.
        /// </summary>
        public float TurnForce { get { return CurrentAttributes.TurnForce; } }
        public float Force { get { return CurrentAttributes.Force; } }
        public float ForwardFriction { get { return CurrentAttributes.ForwardFriction; } }
        public float RotationFriction { get { return CurrentAttributes.RotationFriction; } }
        /// <summary>
        /// Derived from the current rounds per minute, so upgrades and customs that change rpm also
        /// change this value.
        /// </summary>
        public float ReloadTime { get { return CurrentAttributes.ReloadTime; } }
        public float TurretSpeed { get { return CurrentAttributes.TurretSpeed; } }
        public int TotalEnergy { get { return CurrentAttributes.TotalEnergy; } }
        public int BaseDamage { get { return CurrentAttributes.BaseDamage; } }
        /// <summary>
        /// Mass, armor multipliers, cameras and prefabs come straight from Data and are not
        /// affected by upgrades or customs.
        /// </summary>
        public float Mass { get { return Data.Mass; } }
        public float FrontArmorMultiplier { get { return Data.FrontArmorMultiplier; } }
        public float SideArmorMultiplier { get { return Data.SideArmorMultiplier; } }
        public float RearArmorMultiplier { get { return Data.RearArmorMultiplier; } }
        public TankData.CamDistance GarageCamera { get { return Data.GarageCamera; } }
        public TankData.CamDistance InGameCamera { get { return Data.InGameCamera; } }
        public GameObject Prefab { get { return Data.Prefab; } }
        public Sprite GarageTumbnail { get { return Data.Thumbnail; } }
        public GameObjectId GaragePrefab { get { return Data.GaragePrefab; } }
        public GameObjectId PrefabVisual { get { return Data.PrefabVisual; } }
        public NetworkHash128 PrefabAssetId { get { return Data.PrefabAssetId; } }
    }
}
