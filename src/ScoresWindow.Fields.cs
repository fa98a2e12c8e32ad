/*
 * Adds two private Vector3 fields, _enabledPosition and _disabledPosition, to ScoresWindow.
 */
using UnityEngine;

public partial class ScoresWindow
{
    private Vector3 _enabledPosition;
    private Vector3 _disabledPosition;
}
