/*
 * Asset tying a map to three scene assets (map, base and HUD), a localized name, two thumbnails
 * and the player level that unlocks it. Only UnlockedLevel can be overridden at runtime. Every
 * other property returns its serialized value directly. The override is stored as a value plus a
 * flag, so null itself can be set as an override.
 */
using AssetSystem;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Serialization;

public class MapSceneData : ScriptableObject, IUniquelyIdentified, PlayerLevelData.IUnlockable, IOverridable
{
    #region Fields

    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private SceneAssetId _mapScene;

    [SerializeField]
    private SceneAssetId _baseScene;

    [SerializeField]
    private SceneAssetId _hudScene;

    [SerializeField]
    private LocalizationKey _name;

    /// <summary>
    /// FormerlySerializedAs lets thumbnails saved under the old field name _thumb keep loading into
    /// this field.
    /// </summary>
    [SerializeField, FormerlySerializedAs("_thumb")]
    private Sprite _thumbnail;

    [SerializeField]
    private Sprite _blurredThumbnail;

    [SerializeField, PlayerLevelDataPopup]
    private PlayerLevelData _unlockedLevel;

    /// <summary>
    /// Unserialized, so the override clears whenever Unity reloads the asset.
    /// </summary>
    private Overrides _overrides;

    #endregion

    #region Properties

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public SceneAssetId MapScene
    {
        get
        {
            return _mapScene;
        }
    }

    public SceneAssetId BaseScene
    {
        get
        {
            return _baseScene;
        }
    }

    public SceneAssetId HudScene
    {
        get
        {
            return _hudScene;
        }
    }

    public string Name
    {
        get
        {
            return _name.GetLocalized();
        }
    }

    public Sprite Thumbnail
    {
        get
        {
            return _thumbnail;
        }
    }

    public Sprite BlurredThumbnail
    {
        get
        {
            return _blurredThumbnail;
        }
    }

    public PlayerLevelData UnlockedLevel
    {
        get
        {
            // The flag, not a null check, decides which level is returned: after UnlockedLevel =
            // null, the result is null rather than the serialized level.
            return _overrides.UnlockedLevelOverriden ? _overrides.UnlockedLevel : _unlockedLevel;
        }
        set
        {
            _overrides.UnlockedLevelOverriden = true;
            _overrides.UnlockedLevel = value;
        }
    }

    #endregion

    struct Overrides
    {
        public PlayerLevelData UnlockedLevel;
        /// <summary>
        /// Needed because null is a valid override for a reference type, so null cannot also mean
        /// "not overridden".
        /// </summary>
        public bool UnlockedLevelOverriden;
    }
}
