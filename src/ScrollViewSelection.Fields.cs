/*
 * Adds the private Vector3 field _prevDragPos to ScrollViewSelection.
 */
using UnityEngine;

public partial class ScrollViewSelection
{
    private Vector3 _prevDragPos;
}
