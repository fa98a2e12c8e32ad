/*
 * A selectable clan badge background tile. Init stores the data and shows its sprite, and
 * ItemSelected hands this tile to the EventItemSelected listener, if one is set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ClanBadgeBackgroundItem : MonoBehaviour
{
    [SerializeField]
    private Image _image;

    private ClanBadgeBackgroundData _bg;
    public ClanBadgeBackgroundData Data
    {
        get
        {
            return _bg;
        }
    }
    
    public Action<ClanBadgeBackgroundItem> EventItemSelected;

    public void Init(ClanBadgeBackgroundData bg)
    {
        _bg = bg;
        _image.sprite = _bg.Sprite;
    }
    public void ItemSelected()
    {
        if(EventItemSelected != null)
            EventItemSelected(this);
    }
}
