/*
 * A selectable map entry in a level list that shows selection through thumbnail material and name
 * colour. Selection is reported through EventItemSelected, but a party member triggers
 * _partyMemberChangingMap instead. It hooks the profile's VIP-ending-date change, which calls
 * Refresh. Refresh re-runs Setup with the stored PlayData. Unlock checks use the party's state
 * while a party exists and the player's own otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BRIBEVEL.Modules;
using User;

using HandlerResponses;

public class LevelListItem : UIBehaviour
{
    public Action<LevelListItem> EventItemSelected;

    [SerializeField]
    private Image _thumb;

    [SerializeField]
    private Text _levelName;

    [SerializeField]
    private Material _uibw;

    [SerializeField]
    private Material _uioutline;

    [SerializeField]
    private Image _teamCircles;

    [SerializeField]
    private Image _lockImage;
    
    [SerializeField]
    private Text _lockText;

    [SerializeField]
    private Color _selectedColor;

    [SerializeField]
    private Color _notSelectedColor;

    [SerializeField]
    private LocalizationKey _lockedString;

    [SerializeField]
    private GameObject _newAlert;

    [SerializeField]
    private UnityEvent _partyMemberChangingMap;


    private PlayData _playData;

    public PlayData PlayData
    {
        get
        {
            return _playData;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // Hooks ServerSyncDone for profiles that load later, and hooks at once when a profile is
        // already available.
        App.ServerSyncDone += SyncServer;
        if (App.IsValid && App.UserProfile != null)
        {
            SyncServer();
        }
    }

    protected override void OnDestroy()
    {
        if (App.IsValid && App.UserProfile != null)
        {
            App.UserProfile.VipEndingDateChanged -= Refresh;
        }

        App.ServerSyncDone -= SyncServer;
        base.OnDestroy();
    }

    private void SyncServer()
    {
        // Removing before adding keeps a single Refresh handler across repeated syncs.
        App.UserProfile.VipEndingDateChanged -= Refresh;
        App.UserProfile.VipEndingDateChanged += Refresh;
    }

    public void Setup(PlayData data)
    {
    }
    public void Selected(bool selected)
    {
        if (_playData != null)
        {
            // Selected entries get _uioutline and _selectedColor, others _uibw and
            // _notSelectedColor. Nothing changes while no PlayData is stored.
            _thumb.material = selected ? _uioutline : _uibw;
            _levelName.color = selected ? _selectedColor : _notSelectedColor;
        }
    }

    public void Refresh()
    {
        if (_playData != null)
        {
            Setup(_playData);
        }
    }

    private Color RGB(int r, int g, int b, int a)
    {
        // Turns 0–255 channel values into Unity's 0–1 range, for example RGB(255, 128, 0, 255)
        // gives about (1, 0.502, 0, 1).
        return new Color((float)r / 255, (float)g / 255, (float)b / 255, (float)a / 255);
    }

    public void OnSelected()
    {
        if (_playData != null && EventItemSelected != null)
        {
            // A party member gets the _partyMemberChangingMap event instead of selecting the map.
            if (App.UserProfile.CurrentParty != null && App.UserProfile.IsMemberOfParty)
            {
                 _partyMemberChangingMap.Invoke();
            }
            else
            {
                EventItemSelected.Invoke(this);
            }

        }
    }

    /// <summary>
    /// While the user is in a party, unlock status comes from the party's check, otherwise from the
    /// player's own.
    /// </summary>
    private bool CheckLevelUnlocked(PlayerLevelData.IUnlockable unlockable)
    {
        if (App.UserProfile.CurrentParty != null)
        {
            return App.UserProfile.IsPartyLevelUnlocked(unlockable);
        }
        else
        {
            return App.UserProfile.IsPlayerLevelUnlocked(unlockable);
        }
    }
}
