/*
 * Declares two private Vector3 positions in the ChatPanelWindow class.
 */
using UnityEngine;

public partial class ChatPanelWindow
{
    private Vector3 _enabledPosition;
    private Vector3 _disabledPosition;
}
