/*
 * Builds two scrollable rows of clan badge choices, one row for each entry in
 * App.ClanBadgeBackgrounds and App.ClanBadgePatterns, and keeps the selection in step with
 * _createLegion. Awake builds the rows and subscribes to each ScrollViewSelection's
 * EventTankSelected. A scroll-driven choice stores the index and invokes the matching UnityEvent
 * with that row's data, while a click on a row waits one frame and then asks the scroll selector
 * to move to it. On enable, the current indices come from _createLegion, the rows are rebuilt if
 * needed and the current rows are selected as if clicked. On disable, both scrolls jump instantly
 * to the current rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[Serializable]
public class ClanBackgroundSelectEvent: UnityEngine.Events.UnityEvent<ClanBadgeBackgroundData> {}

[Serializable]
public class ClanPatternSelectEvent: UnityEngine.Events.UnityEvent<ClanBadgePatternData> {}

public class FlagsListsController : GameScreen.Window
{
    [SerializeField] private GameObject _backgroundListItem;
    [SerializeField] private GameObject _patternListItem;
    [SerializeField] private RectTransform _backgroundContent;
    [SerializeField] private RectTransform _patternContent;

    [SerializeField] private ClanBackgroundSelectEvent _clanBackgroundSelected;
    [SerializeField] private ClanPatternSelectEvent _clanPatternSelected;
    [SerializeField] private ScrollViewSelection _backgroundScrollSelection;
    [SerializeField] private ScrollViewSelection _patternScrollSelection;
    [SerializeField] private CreateLegion _createLegion;

    private int _currentBackground;
    private int _currentPattern;

    /// <summary>
    /// Item and rect lists run in parallel, with the same index as the App catalogues, because rows
    /// are added in catalogue order.
    /// </summary>
    private List<ClanBadgeBackgroundItem> _backgroundListItems;
    private List<ClanBadgePatternItem> _patternListItems;
    private List<RectTransform> _backgroundListItemsRects;
    private List<RectTransform> _patternListItemsRects;

    protected override void Awake()
    {
        base.Awake();

        _backgroundListItems = new List<ClanBadgeBackgroundItem>(App.ClanBadgeBackgrounds.Count);
        _backgroundListItemsRects = new List<RectTransform>(App.ClanBadgeBackgrounds.Count);
        _patternListItems = new List<ClanBadgePatternItem>(App.ClanBadgePatterns.Count);
        _patternListItemsRects = new List<RectTransform>(App.ClanBadgePatterns.Count);

        InstantiateItems();

        // The scroll selectors report a row index, which BackgroundSelected and PatternSelected
        // read against these lists.
        _backgroundScrollSelection.EventTankSelected += BackgroundSelected;
        _patternScrollSelection.EventTankSelected += PatternSelected;
    }

    private void InstantiateItems()
    {
        foreach (ClanBadgeBackgroundData clanBadgeBackgroundData in App.ClanBadgeBackgrounds)
        {
            GameObject go = InstantiateListItem(_backgroundListItem, _backgroundContent.transform);
            ClanBadgeBackgroundItem itemList = go.GetComponent<ClanBadgeBackgroundItem>();
            itemList.Init(clanBadgeBackgroundData);

            itemList.EventItemSelected += BackgroundSelectedOnClick;

            _backgroundListItems.Add(itemList);
            _backgroundListItemsRects.Add(itemList.GetComponent<RectTransform>());
        }

        foreach (ClanBadgePatternData clanBadgePatternData in App.ClanBadgePatterns)
        {
            GameObject go = InstantiateListItem(_patternListItem, _patternContent.transform);
            ClanBadgePatternItem itemList = go.GetComponent<ClanBadgePatternItem>();
            itemList.Init(clanBadgePatternData);

            itemList.EventItemSelected += PatternSelectedOnClick;

            _patternListItems.Add(itemList);
            _patternListItemsRects.Add(itemList.GetComponent<RectTransform>());
        }
    }

    private void SetUp()
    {
        // If the data count has changed since the items were built, the old rows are removed and
        // InstantiateItems builds rows for the whole catalogue again.
        if (_backgroundListItems.Count != App.ClanBadgeBackgrounds.Count)
        {
            // DestroyImmediate removes the rows at once, so the content holds only the new rows
            // when InstantiateItems runs.
            foreach (ClanBadgeBackgroundItem item in _backgroundListItems)
                DestroyImmediate(item.gameObject);
            foreach (ClanBadgePatternItem item in _patternListItems)
                DestroyImmediate(item.gameObject);
            _backgroundListItems.Clear();
            _backgroundListItemsRects.Clear();
            _patternListItems.Clear();
            _patternListItemsRects.Clear();
            InstantiateItems();
        }

        // IndexOf gives -1 when _createLegion's data is not in the catalogue, and that value is
        // passed on to the scroll selectors as it is.
        _currentBackground = App.ClanBadgeBackgrounds.IndexOf(_createLegion.BackgroundData);
        _currentPattern = App.ClanBadgePatterns.IndexOf(_createLegion.PatternData);
        
        
        _backgroundScrollSelection.SetUp(_backgroundListItemsRects, _currentBackground);
        _patternScrollSelection.SetUp(_patternListItemsRects, _currentPattern);
    }

    void OnEnable()
    {
        _currentBackground = App.ClanBadgeBackgrounds.IndexOf(_createLegion.BackgroundData);
        _currentPattern = App.ClanBadgePatterns.IndexOf(_createLegion.PatternData); 

        SetUp(); // regenerating NEW items when showing updated packs
        // Items are read after SetUp, so they come from the rebuilt lists.
        var backgroundData = _backgroundListItems[_currentBackground];
        var patternData = _patternListItems[_currentPattern];
        // Selecting through the click handlers makes the scroll selectors move to the current rows
        // one frame later.
        if(backgroundData != null)
            BackgroundSelectedOnClick(backgroundData);
        if(patternData != null)
            PatternSelectedOnClick(patternData);
    }
    
    public void OnDisable()
    {
        // Skipped once the App singleton is no longer valid.
        if (Framework.Singleton<App>.IsValid)
        {
            // The jump is instant, so the next time the window opens it starts on the current rows
            // without an animated scroll.
            _backgroundScrollSelection.InstantScrollTo(_backgroundListItemsRects[_currentBackground]);
            _patternScrollSelection.InstantScrollTo(_patternListItemsRects[_currentPattern]);
        }
    }

    void Start()
    {
        // On first activation Unity calls OnEnable before Start, so SetUp runs twice; the second
        // run finds the counts equal and only re-reads the indices.
        SetUp();
    }


    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject go = Instantiate(item);
        go.SetActive(true);
        go.transform.SetParent(parent);
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;

        return go;
    }

    private void BackgroundSelected(int currentBackground)
    {
        // Scroll reports are ignored while Dismissing is set, so closing the window does not
        // change the chosen badge.
        if (!Dismissing)
        {
            _currentBackground = currentBackground;
            _clanBackgroundSelected.Invoke(_backgroundListItems[_currentBackground].Data);
        }
    }

    private void PatternSelected(int currentPattern)
    {
        if (!Dismissing)
        {
            _currentPattern = currentPattern;
            _clanPatternSelected.Invoke(_patternListItems[_currentPattern].Data);
        }
    }

    private void BackgroundSelectedOnClick(ClanBadgeBackgroundItem itemList)
    {
        StartCoroutine(BackgroundSelectedOnClickCor(itemList));
    }

    private void PatternSelectedOnClick(ClanBadgePatternItem itemList)
    {
        StartCoroutine(PatternSelectedOnClickCor(itemList));
    }

    private IEnumerator BackgroundSelectedOnClickCor(ClanBadgeBackgroundItem itemList)
    {
        yield return null;
        // The lookup and scroll run one frame after the click; the catalogue index matches the row
        // index because rows are built in catalogue order.
        _currentBackground = App.ClanBadgeBackgrounds.IndexOf(itemList.Data);
        _backgroundScrollSelection.SelectedOnClick(_currentBackground);
    }

    private IEnumerator PatternSelectedOnClickCor(ClanBadgePatternItem itemList)
    {
        yield return null;
        _currentPattern = App.ClanBadgePatterns.IndexOf(itemList.Data);
        _patternScrollSelection.SelectedOnClick(_currentPattern);
    }

}
