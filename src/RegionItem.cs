/*
 * One selectable region row: it shows the localized region name and a ping-colored indicator, and
 * on click raises EventItemSelected with its RegionPing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System;

public class RegionItem : UIBehaviour, IPointerClickHandler
{
    [SerializeField]
    private Text _title;
    [SerializeField]
    private Image _pingIndicator;

    public System.Action<RegionPing> EventItemSelected;

    private RegionPing _region;

    public void Setup(RegionPing region)
    {
        var r = region.Region;
        // The first localized entry matching the region string supplies the name; with no match
        // the raw region string is shown.
        foreach(var rl in App.GetCommonLocalizedTexts().Regions)
        {
            if(rl.region == r)
            {
                r = rl.key.GetLocalized();
                break;
            }
        }
        _title.text = r;
        _region = region;

        // Above 400 is red, above 200 up to 400 yellow, 200 or less green; 250 and exactly 400 are
        // both yellow.
        if(region.Time > 400d)
        {
            _pingIndicator.color = Color.red;
        }
        else if(region.Time > 200d)
        {
            _pingIndicator.color = Color.yellow;
        }
        else
        {
            _pingIndicator.color = Color.green;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // With no subscriber attached, a click does nothing.
        if(EventItemSelected != null)
        {
            EventItemSelected(this._region);
        }
    }
}
