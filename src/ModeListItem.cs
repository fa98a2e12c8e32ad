/*
 * A single row in a game mode list. Setup fills in the title, battle length, goal, icon and lock
 * state for a PlayingMode, or shows a coming-soon placeholder instead. For rotative modes, Update
 * compares the start and end times with App.UserProfileData.UtcNow every frame. Once the mode
 * starts it enables the button and refreshes the countdown; once it ends it swaps in the
 * placeholder, clears ModeData and raises EventModeInactivated. Selection is forwarded through
 * EventItemSelected, and SetSelected tints the row.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ModeListItem : MonoBehaviour
{
    [SerializeField]
    GameObject _item;
    [SerializeField]
    Text _title;
    [SerializeField]
    Image _icon;
    [SerializeField]
    Text _time;
    [SerializeField]
    BRIBEVEL.Modules.LocalizationKey _timeKey;
    [SerializeField]
    Text _win;
    [SerializeField]
    Image _selected;
    [SerializeField]
    Image _locked;
    [SerializeField]
    Text _lvlToUnlock;
    [SerializeField]
    BRIBEVEL.Modules.LocalizationKey _lvlToUnlockKey;
    [SerializeField]
    Color _fade;
    [SerializeField]
    GameObject _rotative;
    [SerializeField]
    Text _timeTo;
    [SerializeField]
    BRIBEVEL.Modules.LocalizationKey _startsInKey;
    [SerializeField]
    BRIBEVEL.Modules.LocalizationKey _endsInKey;
    [SerializeField]
    GameObject _comingSoon;

    [SerializeField]
    Sprite _randomSprite;

    CurrentPlayingModes.PlayingMode _playingMode;

    public Action<ModeListItem> EventItemSelected;
    public Action<ModeListItem> EventModeInactivated;

    Button _button;

    public CurrentPlayingModes.PlayingMode PlayingMode { get { return _playingMode; } }

    public void Setup(CurrentPlayingModes.PlayingMode playingMode)
    {
        _playingMode = playingMode;
        _button = GetComponent<Button>();

        // The placeholder is used for a null mode, a rotative mode starting more than a day from
        // now, or one that has already ended. A start 30 hours away shows the placeholder; 20
        // hours away shows the row with a "starts in" countdown and a disabled button.
        if (_playingMode == null
            || (_playingMode.IsRotative && _playingMode.StartDate - App.UserProfileData.UtcNow > TimeSpan.FromDays(1))
            || (_playingMode.IsRotative && _playingMode.EndDate < App.UserProfileData.UtcNow))
        {
            _item.SetActive(false);
            _comingSoon.SetActive(true);
            _button.enabled = false;
            return;
        }

        _item.SetActive(true);
        _comingSoon.SetActive(false);
        _title.text = _playingMode.ModeData.Title;
        if (_playingMode.PlayData != null)
        {
            _title.text += "\n" + _playingMode.PlayData.MapSceneData.Name;
        }
        // TimeSpan.Minutes is the minutes component, not the total. So 600 seconds shows 10, but
        // 3600 seconds shows 0.
        _time.text = string.Format(_timeKey.GetLocalized(null), TimeSpan.FromSeconds(_playingMode.ModeData.Rules.BattleTimeSeconds).Minutes);
        _win.text = _playingMode.ModeData.Goal;
        // locked holds the result of IsPlayerLevelUnlocked, and the lock icon appears when it is
        // false. The map's level is checked only when the mode itself passes, so the unlock text
        // names the level of whichever check failed.
        var locked = App.UserProfile.IsPlayerLevelUnlocked(_playingMode.ModeData);
        var playerLevelData = _playingMode.ModeData.UnlockedLevel;
        if (locked)
        {
            if (_playingMode.PlayData != null)
            {
                locked = App.UserProfile.IsPlayerLevelUnlocked(_playingMode.PlayData.MapSceneData);
                playerLevelData = _playingMode.PlayData.MapSceneData.UnlockedLevel;
            }
        }
        _locked.gameObject.SetActive(!locked);
        if (!locked)
        {
            _lvlToUnlock.text = string.Format(_lvlToUnlockKey.GetLocalized(), playerLevelData.Title);
        }
        _icon.sprite = _playingMode.ModeData.Thumbnail;
        if (_playingMode.PlayData != null)
        {
            // Any mode with PlayData uses _randomSprite in place of the mode thumbnail.
            _icon.sprite = _randomSprite;
        }
        _rotative.SetActive(_playingMode.IsRotative);
        _button.enabled = true;
        if (_playingMode.IsRotative)
        {
            // A rotative mode that has not started keeps its button disabled and counts down to
            // the start. Otherwise it counts down to the end.
            if (_playingMode.StartDate > App.UserProfileData.UtcNow)
            {
                _timeTo.text = string.Format(_startsInKey.GetLocalized(), Utils.FormatTimeSpanShorter(_playingMode.StartDate.Value - App.UserProfileData.UtcNow));
                _button.enabled = false;
            }
            else
            {
                _timeTo.text = string.Format(_endsInKey.GetLocalized(), Utils.FormatTimeSpanShorter(_playingMode.EndDate.Value - App.UserProfileData.UtcNow));
            }
        }
    }

    void Update()
    {
        if (_playingMode != null)
        {
            if (_playingMode.IsRotative)
            {
                if (_playingMode.EndDate < App.UserProfileData.UtcNow)
                {
                    // The active-item check makes the end handling run once, because the item is
                    // deactivated right here. ModeData is nulled afterwards.
                    if (_item.activeInHierarchy)
                    {
                        _item.SetActive(false);
                        _comingSoon.SetActive(true);
                        _button.enabled = false;
                        _playingMode.ModeData = null;
                        if (EventModeInactivated != null)
                        {
                            EventModeInactivated(this);
                        }
                    }
                }
                else
                {
                    // The button is re-enabled as soon as the start time passes, and the label
                    // switches from "starts in" to "ends in".
                    if (App.UserProfileData.UtcNow > _playingMode.StartDate)
                    {
                        if (!_button.enabled)
                        {
                            _button.enabled = true;
                        }
                        _timeTo.text = string.Format(_endsInKey.GetLocalized(), Utils.FormatTimeSpanShorter(_playingMode.EndDate.Value - App.UserProfileData.UtcNow));
                    }
                    else
                    {
                        _timeTo.text = string.Format(_startsInKey.GetLocalized(), Utils.FormatTimeSpanShorter(_playingMode.StartDate.Value - App.UserProfileData.UtcNow));
                    }
                }
            }
        }
    }

    public void ModeSelected()
    {
        if (EventItemSelected != null)
        {
            // Selection is forwarded only once the player has played at least one battle.
            if (App.UserProfile.Stats.Battles > 0)
            {
                EventItemSelected(this);
            }
        }
    }

    public void SetSelected(bool selected)
    {
        // Selected rows are tinted white and others take the _fade color. The _win text and lock
        // visuals are left untouched.
        Color color = _fade;
        if (selected)
        {
            color = Color.white;
        }
        _selected.color = color;
        _icon.color = color;
        _title.color = color;
        _time.color = color;
    }
}
