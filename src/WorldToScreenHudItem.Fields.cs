/*
 * Adds three private Vector3 fields, _offset, _scaleMin and _scaleMax, to WorldToScreenHudItem.
 */
using UnityEngine;

public partial class WorldToScreenHudItem
{
    private Vector3 _offset;
    private Vector3 _scaleMin;
    private Vector3 _scaleMax;
}
