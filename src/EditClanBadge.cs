/*
 * Stores the picked badge background and pattern, refreshes the preview once both are set, and on
 * save raises EventBadgeUpdated with the background id followed by the pattern id.
 */
using UnityEngine;

public class EditClanBadge : GameScreen.Window
{
    [SerializeField]
    GameObject _clanBadgePatternItem;

    [SerializeField]
    GameObject _clanBadgeBackgroundItem;


    [SerializeField]
    BadgeItemUI _badgeUI;


    ClanBadgePatternData _selectedPattern;
    ClanBadgeBackgroundData _selectedBackground;

    public System.Action<UniqueId, UniqueId> EventBadgeUpdated;

    public void BackgroundChanged(ClanBadgeBackgroundData background)
    {
        _selectedBackground = background;
        UpdateBadge();
    }

    public void PatternChanged(ClanBadgePatternData pattern)
    {
        _selectedPattern = pattern;
        UpdateBadge();
    }

    void UpdateBadge()
    {
        if (_selectedBackground != null && _selectedPattern != null)
            _badgeUI.UpdateBadge(_selectedBackground, _selectedPattern);
    }

    public void SaveBadge()
    {
        if (EventBadgeUpdated != null)
        {
            // Reads both selections, so both must have been picked before saving.
            EventBadgeUpdated(_selectedBackground.UniqueId, _selectedPattern.UniqueId);
        }
    }
}
