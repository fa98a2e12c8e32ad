/*
 * Base window for a scrollable list of customization rows. Start calls the overridable SetUp, Show
 * hands the row rects and current index to the scroll selection, and clicks go through
 * CustomSelectedOnClick to that selection. Between OnEnable and Dismiss it re-renders the rows
 * after each server sync, and UpdateSelected reports the row at _currentCustom through
 * _customSelected.
 */
using System.Collections.Generic;
using GameScreen;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Serializable so the Inspector can wire handlers that receive the selected item.
/// </summary>
[System.Serializable]
public class CustomSelectEvent : UnityEvent<TankCustomsData.Item>
{

}

public class CustomsListWindow : Window {
    [SerializeField] protected GameObject _listItem;
    [SerializeField] protected RectTransform _content;
    [SerializeField] protected CustomSelectEvent _customSelected;
    [SerializeField] protected ScrollViewSelection _scrollSelection;

    protected List<CustomsListItem> _listItems;
    protected List<RectTransform> _listItemsRects;

    /// <summary>
    /// -1 means no row is selected yet; UpdateSelected indexes the list with it, so it needs a
    /// valid index first.
    /// </summary>
    protected int _currentCustom = -1;

    public virtual void SetUp()
    {

    }

    public virtual void OnEnable()
    {
        App.ServerSyncDone += RefreshList;
    }

    public override void Show()
    {
        base.Show();
        _scrollSelection.SetUp(_listItemsRects, _currentCustom);
    }

    public override void Dismiss()
    {
        base.Dismiss();
        App.ServerSyncDone -= RefreshList;
    }

    public void Start()
    {
        SetUp();
    }

    public void RefreshList()
    {
        foreach (CustomsListItem item in _listItems)
        {
            if (item.Customs != null)
            {
                // Each real row is rebuilt from the inventory entry matching its data, so it
                // reflects the synced inventory; the none row is skipped.
                item.Setup(DataItemExtensions.FirstOrCreate<User.Inventory.IItem, TankCustomsData, TankCustomsData.Item>(App.UserProfile.Inventory, item.Customs.Data));
            }
        }

        if (Active)
        {
            UpdateSelected();
        }
    }

    protected GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject scene = Instantiate(item);
        scene.SetActive(true);
        scene.transform.SetParent(parent);
        scene.transform.localPosition = Vector3.zero;
        scene.transform.localScale = Vector3.one;
        return scene;
    }

    protected virtual void CustomSelected(int currentCustom)
    {
        if (_currentCustom != currentCustom)
        {
            _currentCustom = currentCustom;
            UpdateSelected();
        }
    }

    private void UpdateSelected()
    {
        for (int i = 0; i < _listItems.Count; i++)
        {
            _listItems[i].Selected(_listItems[i] == _listItems[_currentCustom]);
        }

        _customSelected.Invoke(_listItems[_currentCustom].Customs);
    }

    protected void CustomSelectedOnClick(CustomsListItem itemList)
    {
        // FindIndex gives -1 when no row holds that item; the index is not stored here but passed
        // to the scroll selection.
        int pos = _listItems.FindIndex(i=> i.Customs == itemList.Customs);

        if (_currentCustom != pos)
        {
            _scrollSelection.SelectedOnClick(pos);
        }
    }
}
