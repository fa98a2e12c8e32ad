/*
 * A selectable clan badge pattern tile. Init stores the data and shows its sprite, and
 * ItemSelected hands this tile to the EventItemSelected listener, if one is set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ClanBadgePatternItem : MonoBehaviour
{
    [SerializeField]
    private Image _image;
    
    private ClanBadgePatternData _pattern;
    public ClanBadgePatternData Data
    {
        get
        {
            return _pattern;
        }
    }
    
    public Action<ClanBadgePatternItem> EventItemSelected;

    public void Init(ClanBadgePatternData pattern)
    {
        _pattern = pattern;
        _image.sprite = _pattern.Sprite;
    }
    public void ItemSelected()
    {
        if(EventItemSelected != null)
            EventItemSelected(this);
    }
}
