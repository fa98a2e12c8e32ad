/*
 * Drives the supply-box screen's camera. ViewBox and Overview record a focus target and slot, Show
 * moves the supply-box camera there and raises a focus-finished event, and Dismiss cancels the
 * view and hands control back to the garage camera. Slot -1 marks the overview.
 */
using System;
using GameScreen;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A UnityEvent that carries the slot index, so listeners can be wired in the inspector.
/// </summary>
[Serializable]
public class BoxFocusEvent : UnityEvent<int> { }

public class SupplyBoxesScreen : UIScreen
{
    [SerializeField]
    private GarageCamera _garageCamera;
    [SerializeField]
    private SupplyBoxCamera _supplyBoxCamera;
    [SerializeField]
    private Transform _boxesOverview;
    [SerializeField]
    private Transform[] _boxViews;

    [SerializeField]
    private BoxFocusEvent _onFinishCameraFocus;
    [SerializeField]
    private BoxFocusEvent _onFinishOverviewFocus;

    private Transform _focusOn;
    private int _slot;

    private bool _screenActive;

    public override void Show()
    {
        _screenActive = true;

        _garageCamera.enabled = false;

        base.Show();

        // The callback chooses the event from _slot: slot 2 raises _onFinishCameraFocus with 2,
        // while the overview raises _onFinishOverviewFocus with -1.
        _supplyBoxCamera.ViewSupplyBoxes(_focusOn, () =>
        {
            if (_slot > -1)
            {
                _onFinishCameraFocus.Invoke(_slot);
            }
            else
            {
                _onFinishOverviewFocus.Invoke(_slot);
            }
        });
    }

    public override void Dismiss()
    {
        _screenActive = false;

        base.Dismiss();

        _supplyBoxCamera.CancelView();

        _garageCamera.enabled = true;
    }

    public void ViewBox(int box)
    {
        _slot = box;
        // box must be a valid index into _boxViews.
        _focusOn = _boxViews[box];

        // When the screen is already showing, the camera moves straight to the box; otherwise the
        // screen is requested from the ScreenManager, and Show reads the stored _focusOn.
        if (_screenActive)
        {
            _supplyBoxCamera.ViewSupplyBoxes(_boxViews[box], () =>
            {
                _onFinishCameraFocus.Invoke(_slot);
            });
        }
        else
        {
            Utils.FindTypeTag<ScreenManager>().ShowScreen(this);
        }
    }

    public void Overview()
    {
        _slot = -1;
        _focusOn = _boxesOverview;

        Utils.FindTypeTag<ScreenManager>().ShowScreen(this);
    }
}
