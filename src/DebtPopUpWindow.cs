using UnityEngine;
using Gpm.WebView;
using GameContainer;
using UnityEngine.UI;
using ClansServer;
using BRIBEVEL.Modules;

/// <summary>
/// Behaviour comes entirely from the base window; this type exists so it can be referenced and
/// appended as a screen.
/// </summary>
public class DebtPopUpWindow : GameScreen.Window
{
}
