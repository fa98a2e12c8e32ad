/*
 * Toggles a deck of power-up card buttons between open and closed. Each press first locks every
 * card. The Animating handler then unlocks each card when its own open or close transition ends,
 * so cards cannot be used mid-animation. Two images show the current state, and the open button is
 * shown or dismissed along with the cards. A one-time sequence at battle start opens the deck and
 * closes it again a few seconds later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using GameScreen;

public class GameplayBattleDeck : MonoBehaviour
{
    [SerializeField]
    private List<PowerUpCardButton>     _powerUpCardButtons;
    [SerializeField]
    private Window                      _openButton;
    [SerializeField]
    private GameObject                  _openedCardsButtonImage;
    [SerializeField]
    private GameObject                  _closedCardsButtonImage;
    
    /// <summary>
    /// Guards CloseDeckAtBattleStart so its timed sequence can only start once per instance.
    /// </summary>
    private bool                        _closedAtStart;
    private bool                        _opened;

    public bool                         Opened              { get { return _opened; } }

    private void Start()
    {
        foreach (PowerUpCardButton item in _powerUpCardButtons)
        {
            item.EventOnCloseTransitionFinished += Animating;
            item.EventOnOpenTransitionFinished  += Animating;
        }
    }

    public void PressedBattleDeckButton()
    {
        foreach (PowerUpCardButton item in _powerUpCardButtons)
        {
            item.Interactable = false;
        }

        if (_opened)
        {
            Close();
        }
        else
        {
            Show();
        }

        // _opened already holds the new state here, so the image matches the deck after the
        // toggle.
        _openedCardsButtonImage.SetActive(_opened);
        _closedCardsButtonImage.SetActive(!_opened);
    }

    private void Show()
    {
        foreach (PowerUpCardButton item in _powerUpCardButtons)
        {
            item.Show();
        }

        _opened = true;

        _openButton.Show();
    }

    private void Close()
    {
        foreach (PowerUpCardButton item in _powerUpCardButtons)
        {
            item.Dismiss();
        }

        _opened = false;

        _openButton.Dismiss();
    }

    public void ActivateButton()
    {
        // Only re-enables the button; it does not open the deck.
        _openButton.GetComponent<Button>().interactable = true;
    }

    public void CloseDeckAndDeactivateButton()
    {
        _openButton.GetComponent<Button>().interactable = false;

        // Closing goes through the press handler so the cards get locked and the images are
        // swapped as on a real press.
        if (Opened)
        {
            PressedBattleDeckButton();
        }
    }

    public void CloseDeckAtBattleStart()
    {
        if (!_closedAtStart)
        {
            _closedAtStart = true;

            StartCoroutine(CloseDeckAtBattleStartInternal());
        }
    }

    /// <summary>
    /// The deck opens half a second after the call and closes three seconds after that. Each step
    /// is skipped if the deck is already in that state.
    /// </summary>
    IEnumerator CloseDeckAtBattleStartInternal()
    {
        yield return new WaitForSeconds(0.5f);

        if (!Opened)
        {
            PressedBattleDeckButton();
        }

        yield return new WaitForSeconds(3f);

        if (Opened)
        {
            PressedBattleDeckButton();
        }
    }

    private void Animating(GameScreen.Window window)
    {
        // Only windows that carry a PowerUpCardButton are unlocked; any other sender is ignored.
        PowerUpCardButton powerUpCardButton = window.GetComponent<PowerUpCardButton>();

        if (powerUpCardButton != null)
        {
            powerUpCardButton.Interactable = true;
        }
    }
}
