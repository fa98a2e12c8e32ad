/*
 * Adds nothing to its window base; it gives the debt popup its own type.
 */
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL.Modules;

public class DebtPopUpWindow : GameScreen.Window
{
}
