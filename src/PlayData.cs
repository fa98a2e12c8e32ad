using System;
using AssetSystem;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;

///  \~Spanish Datos para una partida.
///  \~English Set of data for a play session.
public class PlayData : ScriptableObject, IUniquelyIdentified, IThumbnail, PlayerLevelData.IUnlockable
{
    /// \~Spanish Id unica
    /// \~English Unique ID
    [SerializeField]
    private UniqueId _uniqueId;

    /// \~Spanish Datos del modo de juego
    /// \~English Data of the game mode
    [SerializeField]
    private ModeData _mode;

    /// \~Spanish Nombre de la escena que se va a usar de juego.
    /// \~English Name scene of play session.
    [SerializeField]
    private SceneAssetId _playScene;

    /// \~Spanish Datos del mapa
    /// \~English Map data
    [SerializeField]
    private MapSceneData _mapSceneData;

    /// \~English Localizated message of this gamemode
    [SerializeField]
    private LocalizationKey _battleObjectiveMessage;

    /// \~English Level in which is available
    private PlayerLevelData _unlockedLevel;

    public SceneAssetId PlayScene
    {
        get { return _playScene; }
    }

    public SceneAssetId SceneToDownload
    {
        get { return _mapSceneData.MapScene; }
    }

    public UniqueId UniqueId { get { return _uniqueId; } }

    public String Name { get { return _mapSceneData.Name; } }

    public ModeData Mode { get { return _mode; } }

    public MapSceneData MapSceneData { get { return _mapSceneData; } }

    public UniqueId ModeId { get { return _mode.UniqueId; } }

    public UniqueId MapSceneId { get { return _mapSceneData.UniqueId; } }

    public Sprite Thumbnail { get { return _mapSceneData.Thumbnail; } }

    public Sprite BlurredThumbnail { get { return _mapSceneData.BlurredThumbnail; } }

    public string BattleObjectiveMessage
    {
        get { return _battleObjectiveMessage != null ? _battleObjectiveMessage.GetLocalized() : string.Empty;  }
    }

    /// <summary>
    /// Returns the maximum level of the map or game mode available
    /// </summary>
    public PlayerLevelData UnlockedLevel
    {
        get
        {
            // A null level from either the mode or the map means no requirement, so the other
            // side's level is used.
            if (_mode.UnlockedLevel == null)
            {
                return _mapSceneData.UnlockedLevel;
            }

            if (_mapSceneData.UnlockedLevel == null)
            {
                return _mode.UnlockedLevel;
            }

            // The stricter (higher) of the two unlock levels applies, e.g. a mode unlocked at
            // level 5 on a map unlocked at level 8 needs level 8.
            return _mode.UnlockedLevel > _mapSceneData.UnlockedLevel ? _mode.UnlockedLevel : _mapSceneData.UnlockedLevel;
        }
    }

    public TankNetwork.GameRulesInfo GetGameRulesInfo()
    {
        // The battle and wait times go through the mode's overrides, while the team count always
        // comes from the authored rules.
        return new TankNetwork.GameRulesInfo(_mode.GameMode, _mode.BattleTimeSeconds, _mode.WaitTimeSeconds, _mode.Rules.Teams);
    }

}
