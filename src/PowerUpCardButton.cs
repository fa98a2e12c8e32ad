/*
 * Represents one power-up card slot in the battle deck. Init fills it from card data,
 * ActivateButton reports a press through EventActivated, and PowerUpActivated starts the card's
 * run. While the card is active, Update reads the elapsed time from the attached controller and
 * fills the inactive overlay. Update calls Disable, which empties the card, once that time is
 * reached or the controller is destroyed. Damage events from the controller flash the damage image
 * for about half a second.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PowerUpCardButton : GameScreen.Window
{
    //-----------------------------------------------------------
    #region SerializedVariables
    //-----------------------------------------------------------
    [SerializeField] 
    private int _slot;

    [SerializeField] 
    private Button _button;

    [SerializeField] 
    private Image _inativeBg;

    [SerializeField] 
    private Image _thumbnail;

    [SerializeField] 
    private Image _bg;

    [SerializeField]
    private GameplayBattleDeck _deck;

    [SerializeField]
    private Outline _cardOutline;

    [SerializeField]
    private Color _bgSupport;

    [SerializeField]
    private Color _bgAttack;

    [SerializeField]
    private Color _bgDefense;

    [SerializeField]
    private Color _outlineDisabled;

    [SerializeField] 
    private Text _empty;

    [SerializeField]
    private Color _emptyBg;

    [SerializeField]
    private Image _damage;

    [SerializeField]
    private Image _activeBG;
    #endregion
    //-----------------------------------------------------------
    private const string ActivateTransitionName = "Activate";

    /// <summary>
    /// Source of elapsed time and damage events, subscribed in AttachController and unsubscribed in
    /// OnDestroy.
    /// </summary>
    private PowerUpControllerBase _controller;

    private bool _activated;
    private bool _finished;
    private float _totalTime;
    private float _timeElapsed;
    /// <summary>
    /// Stays true after attachment, so a controller destroyed later is told apart from never having
    /// had one.
    /// </summary>
    private bool _controllerAttached;
    private float _damageTimer;

    //-----------------------------------------------------------
    #region Actions
    //-----------------------------------------------------------
    public Action<PowerUpCardButton> EventActivated;
    #endregion
    #region Properties
    //-----------------------------------------------------------
    public int Slot
    {
        get { return _slot; }
    }

    public bool Interactable { get; set; }
    public UniqueId CardId { get; set; } 
    public bool Activated
    {
        get { return _activated; }
    }

    public bool Finished
    {
        get { return _finished; }
    }

    public bool ControllerAttached
    {
        get { return _controllerAttached; }
    }

    #endregion
//-----------------------------------------------------------
#region API
//-----------------------------------------------------------

    void OnDestroy()
    {
        // Unhooks from the controller so it doesn't call back into a destroyed button.
        if (_controller)
            _controller.EventPowerUpDamage -= ActivateDamage;
    }

    public void Init(PowerUpCardData cardData)
    {
        CardId = cardData.UniqueId;
        // Each card type supplies its own duration and background color; any other type keeps the
        // previous values.
        switch (cardData.CardType)
        {
            case PowerUpCardData.Type.Attack:
                _totalTime = ((AttackCardData) cardData).Time;
                _bg.color = _bgAttack;
                break;

            case PowerUpCardData.Type.Defense:
                _totalTime = ((DefenseCardData) cardData).Time;
                _bg.color = _bgDefense;
                break;

            case PowerUpCardData.Type.Support:
                _totalTime = ((SupportCardData) cardData).Time;
                _bg.color = _bgSupport;
                break;
        }

        _thumbnail.enabled = true;
        _thumbnail.sprite = cardData.Thumbnail;
        _empty.enabled = false;
    }
    
    //-----------------------------------------------------------
    public void ActivateButton()
    {
        // Only reports the press; the listener decides whether to call PowerUpActivated.
        if (Interactable)
        {
            if (EventActivated != null)
                EventActivated(this);
        }
    }

    public void PowerUpActivated()
    {
        _activated = true;
        _button.enabled = false;
        _animator.enabled = true;
        _animator.SetBool(ActivateTransitionName, true);
        _activeBG.gameObject.SetActive(true);

        // A card with no duration finishes at once, which also keeps HandleTimer from dividing by
        // zero.
        if (_totalTime <= 0f)
        {
            _finished = true;
            Disable();
        }
    }

    //-----------------------------------------------------------
    public void Disable()
    {
        _inativeBg.fillAmount = 1f;
        // Cleared before the Dismiss call below, since Dismiss ignores activated cards.
        _activated = false;
        _cardOutline.effectColor = _outlineDisabled;
        _button.enabled = false;
        _thumbnail.enabled = false;
        _empty.enabled = true;
        _bg.color = _emptyBg;
        _damage.gameObject.SetActive(false);
        _inativeBg.gameObject.SetActive(false);

        // With the deck open the emptied card stays visible; otherwise it is dismissed.
        if (!_deck.Opened)
            Dismiss();
    }
    //-----------------------------------------------------------

    public override void Show()
    {
        // Interactivity is restored only for cards that have not finished.
        if (!_finished)
            _button.interactable = true;

        base.Show();
    }

    //-----------------------------------------------------------
    public override void Dismiss()
    {
        // Activated cards and inactive objects are not dismissed, so a running card stays on
        // screen.
        if (_activated == false && gameObject.activeInHierarchy)
        {
            _button.interactable = false;
            base.Dismiss();
        }
    }

    //-----------------------------------------------------------
    #endregion
    #region Controller
    //-----------------------------------------------------------
    public void AttachController(PowerUpControllerBase controller)
    {
        _controller = controller;
        _controllerAttached = true;
        _controller.EventPowerUpDamage += ActivateDamage;
    }

    public void SetEffectFalse()
    {
        if (_animator != null)
        {
            _animator.SetBool(ActivateTransitionName, false);
        }

        // Closes the battle deck if it is open.
        if (_deck.Opened)
        {
            _deck.PressedBattleDeckButton();
        }
    }

    private void ActivateDamage()
    {
        _damage.gameObject.SetActive(true);
    }

    private void Update()
    {
        // Both timers advance only while the card is running.
        if (_activated && !_finished)
        {
            HandleTimer();
            HandleDamageTimer();
        }
    }

    private void HandleTimer()
    {
        // Elapsed time comes from the controller and keeps its last value when there is none. The
        // card finishes once that time reaches _totalTime, or once an attached controller has been
        // destroyed and compares equal to null in Unity.
        if (_controller != null)
        {
            _timeElapsed = _controller.Timer;
        }
            
        // some controllers don't have access to the disable callback
        // so we check here as well
        if (_timeElapsed >= _totalTime || _controllerAttached && _controller == null)
        {
            _finished = true;
            Disable();
        }
        else
        {
            // For example, 3 of 10 seconds gives a 0.3 fill.
            _inativeBg.fillAmount = (_timeElapsed/_totalTime);
        }
    }

    private void HandleDamageTimer()
    {
        if (!_damage.gameObject.activeInHierarchy)
            return;

        // Accumulates frame time while the damage image shows, then hides it after just over 0.5
        // seconds and resets the timer.
        _damageTimer += Time.deltaTime;
        if (_damageTimer > .5f)
        {
            _damage.gameObject.SetActive(false);
            _damageTimer = 0;
        }
    }
    #endregion
    //-----------------------------------------------------------
}
