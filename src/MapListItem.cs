/*
 * One selectable entry in a map list. Setup fills the title, thumbnail and lock overlay from the
 * map data and starts the entry unselected. SetSelected swaps the selected and unselected frames,
 * shows the thumbnail in colour only when selected, and raises _mapSelected when the entry becomes
 * selected.
 */
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL;
using System;
using BRIBEVEL.Modules;
using UnityEngine.Events;

public class MapListItem : MonoBehaviour {

    #region Mark References
    [SerializeField]
    Image _thumb;
    [SerializeField]
    Text _title;
    [SerializeField]
    Image _select;
    [SerializeField]
    Image _notSelect;
    [SerializeField]
    GameObject _lock;
    [SerializeField]
    Text _lockedLvl;
    [SerializeField]
    LocalizationKey _lockedLvlKey;
    [SerializeField]
    Material _bw;
    [SerializeField]
    UnityEvent _mapSelected;
    #endregion

    #region Private

    MapSceneData _mapData;
    #endregion

    #region Public

    public MapSceneData MapData { get { return _mapData; } }
    #endregion Public

    #region Public
    public void Setup(MapSceneData mapData)
    {
        _mapData = mapData;
        _title.text = _mapData.Name.ToUpper();
        _thumb.sprite = _mapData.Thumbnail;

        // Setup goes through SetSelected(false), so filling an entry never raises the selection
        // event.
        SetSelected(false);

        if (App.UserProfile.IsPlayerLevelUnlocked(_mapData) == false)
        {
            _lock.SetActive(true);
            // The localized text is a format string whose first placeholder receives the title of
            // the level that unlocks the map.
            _lockedLvl.text = string.Format(_lockedLvlKey.GetLocalized(), _mapData.UnlockedLevel.Title);
        }
        else
        {
            _lock.SetActive(false);
        }
    }

    public void SetSelected(bool selected)
    {
        _select.gameObject.SetActive(selected);
        _notSelect.gameObject.SetActive(!selected);
        _thumb.material = selected ? null : _bw;

        if(selected)
        {
            _mapSelected.Invoke();
        }
    }
    #endregion Public
}
