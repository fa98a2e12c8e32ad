/*
 * Turns off interaction on _buttons when enabled and turns it on for _nextButtons when disabled;
 * neither list is reset by the opposite event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DisableButtons : MonoBehaviour 
{
  [SerializeField]
  private List<Button> _buttons;

  [SerializeField]
  private List<Button> _nextButtons;

  private void OnEnable()
  {
    foreach (var button in _buttons)
    {
      button.interactable = false;
    }
  }

  private void OnDisable()
  {
    foreach(var button in _nextButtons)
    {
      button.interactable = true;
    }
  }
}
