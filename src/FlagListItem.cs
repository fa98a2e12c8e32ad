/*
 * A clickable list row that is set up either as a flag, with its name and sprite, or as a
 * continent with only its name, and reports clicks through EventItemSelected.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FlagListItem : UIBehaviour, IPointerClickHandler
{
    public Action<FlagListItem> EventItemSelected;

    [SerializeField] private Text _label;
    [SerializeField] private Image _flag;

    private FlagData _flagData;
    private FlagData.Continent _continent;

    public FlagData FlagData { get{return _flagData;}}
    public FlagData.Continent Continent{get{return _continent;}}

    /// <summary>
    /// A row set up as a continent keeps _flagData null, which is how FlagSelectWindow tells the
    /// two modes apart.
    /// </summary>
    public bool IsFlag{get{return _flagData != null;}}

    public void Setup(FlagData flagData)
    {
        _flagData = flagData;
        _label.text = flagData.Name;

        // The flag image's parent is turned on only in flag mode; continent rows leave it as it
        // is.
        _flag.transform.parent.gameObject.SetActive(true);
        _flag.sprite = this.FlagData.Sprite;
    }

    public void Setup(FlagData.Continent continent)
    {
        _continent = continent;
        _label.text = FlagData.ContinentName(continent);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (EventItemSelected != null)
        {
            EventItemSelected(this);
        }
    }
}
