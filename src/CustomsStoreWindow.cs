/*
 * Switches a customization store between a decals list and a patterns list, with one bottom button
 * for each. A switch dismisses the active list; when that list's close transition finishes,
 * ShowActiveWindow shows whichever list is active by then, so the new one opens only after the old
 * one closes. Advice arrives through TakeAdvise, which forwards it to the matching list and
 * selects its tab.
 */
using System;

using GameScreen;

using static Store;

using UnityEngine;


public class CustomsStoreWindow : Window, IAdvisable<TankCustomsData>, IAdvisable
{
    private enum SellingCustom
    {
        Decals,
        Patterns
    }

    [SerializeField] private StoreBottonButton _decalsButton;
    [SerializeField] private StoreBottonButton _patternsButton;
    [SerializeField] private DecalsListWindow _decalsList;
    [SerializeField] private PatternsListWindow _patternsList;

    private CustomsListWindow _activeWindow;
    private StoreBottonButton _activeButton;
    private bool _initialized;
    /// <summary>
    /// Set by TakeAdvise so Init does not show the default patterns list when advice is being
    /// followed.
    /// </summary>
    private bool _advised;
    private CustomsStoreWindow.SellingCustom _activeSelling = CustomsStoreWindow.SellingCustom.Patterns;

    protected override void Awake()
    {
        base.Awake();
    }

    public void Init()
    {
        // Init runs its body once, since both Start and SetActiveSelling call it.
        if (_initialized) { return; }
        _decalsButton.Deselect();
        _patternsButton.Deselect();
        _activeWindow = _patternsList;
        _activeButton = _patternsButton;
        _activeButton.Select();
        _decalsList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _patternsList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _initialized = true;

        if (!_advised)
        {
            ShowActiveWindow(null);
        }
    }

    public void Start()
    {
        Init();
    }

    public override void Show()
    {
        base.Show();
        if (_activeWindow != null)
        {
            _activeWindow.Show();
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();
        _activeWindow.Dismiss();
    }

    public void ShowActiveWindow(Window window)
    {
        // The window argument is ignored, and nothing opens while this window itself is being
        // dismissed.
        if (!Dismissing)
        {
            _activeWindow.Show();
        }
    }

    public void SetActiveSelling(string item)
    {
        Init();
        // Enum.Parse is case-sensitive here and throws for any string other than "Decals" or
        // "Patterns".
        var selling = (SellingCustom)Enum.Parse(typeof(SellingCustom), item);
        // Picking the tab that is already active only re-selects its button; no list is dismissed,
        // so no close transition reopens it.
        if (selling != _activeSelling)
        {
            _activeWindow.Dismiss();
            _activeButton.Deselect();
        }

        _activeSelling = selling;
        switch (_activeSelling)
        {
            case SellingCustom.Patterns:
                _activeWindow = _patternsList;
                _activeButton = _patternsButton;
                break;
            case SellingCustom.Decals:
                _activeWindow = _decalsList;
                _activeButton = _decalsButton;
                break;
        }

        _activeButton.Select();
    }


    public void TakeAdvise(object advise)
    {
        // The overloads narrow the advice step by step, from object to UnityEngine.Object to
        // TankCustomsData; anything else is ignored.
        if (advise is UnityEngine.Object)
        {
            TakeAdvise(advise as UnityEngine.Object);
        }
    }

    public void TakeAdvise(UnityEngine.Object advised)
    {
        if (advised is TankCustomsData)
        {
            TakeAdvise(advised as TankCustomsData);
        }
    }

    public void TakeAdvise(TankCustomsData advised)
    {
        _advised = true;
        if (advised is TankPatternData)
        {
            _patternsList.TakeAdvise(advised as TankPatternData);
            SetActiveSelling("Patterns");
        }
        else if (advised is TankDecalData)
        {
            _decalsList.TakeAdvise(advised as TankDecalData);
            SetActiveSelling("Decals");
        }
    }
}
