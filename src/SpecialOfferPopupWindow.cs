using GameScreen;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Represents a window of special offer in a popup.
/// </summary>
public class SpecialOfferPopupWindow : Window
{
    [SerializeField]
    private Text _remainingTimeText;
    [SerializeField]
    private LocalizationKey _remainingTimeKey;

    [SerializeField]
    private Text _priceText;

    [SerializeField]
    private Text _titleText;

    [SerializeField]
    private LocalizationKey _getItKey;

    [SerializeField]
    private Text _remainingUsesText;
    [SerializeField]
    private LocalizationKey _remainingUsesKey;

    [SerializeField]
    private SpecialOfferQuantity _quantity;

    [SerializeField]
    private Text _quantityText;

    [SerializeField]
    private LocalizationKey _quantityKey;

    private System.TimeSpan _displayedRemainingTime;

    /// <summary>
    /// Gets or sets the expiration date.
    /// </summary>
    /// <value>The expiration date.</value>
    public System.DateTime ExpirationDate { get; set; }


    /// <summary>
    /// Gets the on accepted.
    /// </summary>
    /// <value>The on accepted.</value>
    public UnityEvent OnAccepted { get; private set; }

    /// <summary>
    /// Gets the on dismissed.
    /// </summary>
    /// <value>The on dismissed.</value>
    public UnityEvent OnDismissed { get; private set; }

    /// <summary>
    /// Gets the on show.
    /// </summary>
    /// <value>The on show.</value>
    public UnityEvent OnShow { get; private set; }


    #region Text

    /// <summary>
    /// Sets the title.
    /// </summary>
    /// <value>The title.</value>
    public string Title { set { if (_titleText) { _titleText.text = value; } } }

    /// <summary>
    /// Sets the price text.
    /// </summary>
    /// <value>The price text.</value>
    public string PriceText
    {
        set
        {
            if (_priceText)
            {
                // A null or empty price falls back to the localized _getItKey text, so that key
                // must be set.
                _priceText.text = string.IsNullOrEmpty(value) ? _getItKey.GetLocalized() : value;
            }
        }
    }

    /// <summary>
    /// Sets the remaining uses.
    /// </summary>
    /// <value>The remaining uses.</value>
    public int RemainingUses
    {
        set
        {
            if (_remainingUsesText == null)
                return;

            _remainingUsesText.text = _remainingUsesKey
                ? string.Format(_remainingUsesKey.GetLocalized(), value)
                : value.ToString();
        }
    }

    /// <summary>
    /// Gets or sets the total quantity.
    /// </summary>
    /// <value>The total quantity.</value>
    public int TotalQuantity { private get; set; }

    /// <summary>
    /// Gets or sets the total time.
    /// </summary>
    /// <value>The total time.</value>
    public System.TimeSpan TotalTime { private get; set; }

    #endregion

    /// <summary>
    /// Awake this instance.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // Events exist only after Awake; listeners must be added after instantiation, as the
        // controller does.
        OnAccepted = new UnityEvent();
        OnDismissed = new UnityEvent();
        OnShow = new UnityEvent();
    }

    /// <summary>
    /// Show this window.
    /// </summary>
    public override void Show()
    {
        base.Show();

        // Listeners run after the base Show.
        OnShow.Invoke();
    }

    /// <summary>
    /// Accept this special offer.
    /// </summary>
    public void Accept()
    {
        // Only raises the event; buying and closing are done by the controller's listener.
        OnAccepted.Invoke();
    }

    /// <summary>
    /// Dismiss this window.
    /// </summary>
    public override void Dismiss()
    {
        base.Dismiss();

        // Fires after the base dismiss; the controller logs a decline here unless Accept ran since
        // opening.
        OnDismissed.Invoke();
    }

    /// <summary>
    /// Back this instance.
    /// </summary>
    public void Back()
    {
        // Pops whatever screen is on top, not necessarily this window.
        Utils.FindTypeTag<ScreenManager>().Back();
    }

    // Update is called once per frame
    private void Update()
    {
        var time = ExpirationDate - App.UserProfileData.UtcNow;
        time = time < System.TimeSpan.Zero ? System.TimeSpan.Zero : time;

        // Redraw only when the whole-second count changes; under one second left at the first
        // update leaves the text unset.
        if ((int)time.TotalSeconds == (int)_displayedRemainingTime.TotalSeconds)
            return;

        _displayedRemainingTime = time;

        // Update text.
        if (_remainingTimeText)
        {
            // Unlike the other keys, _remainingTimeKey is used unchecked, so it must be set with
            // _remainingTimeText.
            _remainingTimeText.text = string.Format(_remainingTimeKey.GetLocalized(), Utils.FormatTimeSpanShorter(time));
        }

        if (_quantityText && _quantity && TotalQuantity > 0 && TotalTime > System.TimeSpan.Zero)
        {
            // Remaining fraction of the span: 900 s left of 3600 s gives 0.25; zero once expired.
            var quantity = _quantity.GetAvailable(TotalQuantity, (float)(time.TotalSeconds / TotalTime.TotalSeconds));
            _quantityText.text = _quantityKey
                ? string.Format(_quantityKey.GetLocalized(), quantity)
                : quantity.ToString();
        }
    }
}
