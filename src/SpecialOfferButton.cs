using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Represents a button of special offer in one button.
/// </summary>
public class SpecialOfferButton : MonoBehaviour
{
    [SerializeField]
    private Text _remainingTimeText;

    [SerializeField]
    private Text _titleText;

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

    private Button _button;

    /// <summary>
    /// Gets or sets the expiration date.
    /// </summary>
    /// <value>The expiration date.</value>
    public System.DateTime ExpirationDate { get; set; }

    /// <summary>
    /// Gets the on accepted.
    /// </summary>
    /// <value>The on accepted.</value>
    public UnityEvent OnClick
    {
        get
        {
            // _button is only set in Awake, so this needs a Button on the same object and fails
            // before Awake.
            return _button.onClick;
        }
    }

    #region Text

    /// <summary>
    /// Sets the title.
    /// </summary>
    /// <value>The title.</value>
    public string Title { set { if (_titleText) { _titleText.text = value; } } }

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

            // With a key, its localized text is the format with the count at {0}; without one the
            // bare number is shown.
            _remainingUsesText.text = _remainingUsesKey
                ? string.Format(_remainingUsesKey.GetLocalized(), value)
                : value.ToString();
        }
    }

    #endregion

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

    /// <summary>
    /// Awake this instance.
    /// </summary>
    private void Awake()
    {
        _button = GetComponent<Button>();
    }

    /// <summary>
    /// Update this instance.
    /// </summary>
    private void Update()
    {
        var time = ExpirationDate - App.UserProfileData.UtcNow;
        // Past the expiration the countdown holds at zero.
        time = time < System.TimeSpan.Zero ? System.TimeSpan.Zero : time;

        // Redraw only when the whole-second count changes; the stored value starts at zero, so
        // under one second left at the first update leaves the text unset.
        if ((int)time.TotalSeconds == (int)_displayedRemainingTime.TotalSeconds)
            return;

        _displayedRemainingTime = time;

        // Update text.
        if (_remainingTimeText)
        {
            _remainingTimeText.text = Utils.FormatTimeSpanShorter(time);
        }

        if (_quantityText && _quantity && TotalQuantity > 0 && TotalTime > System.TimeSpan.Zero)
        {
            var quantity = 0;
            // An expired offer shows 0.
            if (time.TotalSeconds > 0.0)
            {
                quantity = _quantity.GetAvailable(TotalQuantity, (float)(time.TotalSeconds / TotalTime.TotalSeconds));
            }

            _quantityText.text = _quantityKey
                ? string.Format(_quantityKey.GetLocalized(), quantity)
                : quantity.ToString();
        }
    }
}
