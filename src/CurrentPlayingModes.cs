/*
 * Keeps a MonoBehaviour-held list of playing modes. Each mode is built from a server metagame
 * entry by resolving its mode and, when a map id is given, its play data from App.NetworkManager.
 * The list is created on first access, so PlayingModes never returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HandlerResponses;
using static HandlerResponses.Metagame;
using UnityEngine;

public class CurrentPlayingModes : MonoBehaviour
{
    private List<PlayingMode> _playingModes;

    public List<PlayingMode> PlayingModes
    {
        get
        {
            if (_playingModes == null)
            {
                _playingModes = new List<PlayingMode>();
            }

            return _playingModes;
        }
    }

    /// <summary>
    /// Empties the list in place, so any reference obtained earlier from PlayingModes sees the
    /// change.
    /// </summary>
    public void Reset()
    {
        PlayingModes.Clear();
    }

    public void AddPlayingMode(PlayingMode playingMode)
    {
        PlayingModes.Add(playingMode);
    }

    public class PlayingMode
    {
        public ModeData ModeData;
        public PlayData PlayData;
        public bool IsRotative;
        public DateTime? StartDate;
        public DateTime? EndDate;

        public PlayingMode(HandlerResponses.Metagame.PlayingMode playingMode)
        {
            if (playingMode.mapId != null)
            {
                // First throws when no play data matches both the map scene id and the mode id.
                // Without a map id, PlayData stays null.
                PlayData = Enumerable.First(App.NetworkManager.PlayDatas, p => p.MapSceneId == playingMode.mapId.Value && p.Mode.UniqueId == playingMode.modeId.Value);
            }
            ModeData = App.NetworkManager.Modes.Get((UniqueId) playingMode.modeId);
            IsRotative = playingMode.isRotative;
            StartDate = playingMode.startDate;
            EndDate = playingMode.endDate;
        }
    }
}
