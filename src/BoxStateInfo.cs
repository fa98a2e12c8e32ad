/*
 * Pins a HUD marker 2.5 units above the box transform assigned in the inspector.
 */
using UnityEngine;

public class BoxStateInfo : WorldToScreenHudItem
{
    [SerializeField]
    private Transform _followBox;

    protected override void Start()
    {
        base.Start();
        SetTarget(_followBox, false);
        SetOffset(Vector3.up * 2.5f);
    }
}
