/*
 * Draws one tank attribute as two overlapping sliders for the current and compared values, plus a
 * gain arrow, gain text and an optional marker at the compared item's maxed value. Setup maps each
 * raw value into 0..1 through the min/max range and an animation curve. It then applies the green
 * or red look depending on the sign of the difference. Each look reorders siblings so the right
 * slider draws on top.
 */
using UnityEngine;
using UnityEngine.UI;

public class AttributeStatInfo : MonoBehaviour
{
    [SerializeField]
    private UIAttrType _attrType;

    /// <summary>
    /// Reshapes the normalised 0..1 position before it is given to a slider.
    /// </summary>
    [SerializeField]
    private AnimationCurve _statsCurve;

    /// <summary>
    /// _minAttrValue and _maxAttrValue bound the raw range, and they must differ, because Setup
    /// divides by their difference.
    /// </summary>
    [SerializeField]
    private short _maxAttrValue;

    [SerializeField]
    private short _minAttrValue;

    [SerializeField]
    private Slider _currentSlider;

    [SerializeField]
    private Slider _comparingSlider;

    [SerializeField]
    private Slider _negativeBgSlider;

    [SerializeField]
    private Image _variationFill;

    [SerializeField]
    private RectTransform _backgroundImage;

    [SerializeField]
    private RectTransform _maxAttributeIndicator;

    [SerializeField]
    private Image _gainArrow;

    [SerializeField]
    private Text _attributeGain;

    [SerializeField]
    private Text _currentAttribute;

    [SerializeField]
    private Color _green;

    [SerializeField]
    private Color _red;

    public UIAttrType UIAttributeType
    {
        get { return _attrType; }
    }

    /// <summary>
    /// Returns a composite format per attribute. Armor and Attack print plainly, FireSpeed uses two
    /// decimals and Movement uses one. Any other type gets an empty format, so string.Format
    /// produces an empty string.
    /// </summary>
    public string GetFormattedValue(UIAttrType type)
    {
        var format = string.Empty;

        switch (type)
        {
            case UIAttrType.Armor:
                format = "{0}";
                break;
            case UIAttrType.Attack:
                format = "{0}";
                break;
            case UIAttrType.FireSpeed:
                format = "{0:F2}";
                break;
            case UIAttrType.Movement:
                format = "{0:F1}";
                break;
        }

        return format;
    }

    public void Setup(UIAttributes currentAttributes, UIAttributes comparingAttributes,
        UIAttributes comparingMaxed = null)
    {
        if (currentAttributes == null)
            return;

        var currenViewtAttribute = currentAttributes.GetAttributeValue(_attrType);
        var currentvalue = System.Convert.ToSingle(currenViewtAttribute);
        // Example: with min 0, max 200 and value 50, the curve receives 0.25, and a linear curve
        // leaves the slider at 0.25.
        _currentSlider.value = _statsCurve.Evaluate((currentvalue - _minAttrValue) / (_maxAttrValue - _minAttrValue));

        var comparingViewAttribute = comparingAttributes.GetAttributeValue(_attrType);
        var comparingvalue = System.Convert.ToSingle(comparingViewAttribute);
        _comparingSlider.value = _statsCurve.Evaluate((comparingvalue - _minAttrValue) / (_maxAttrValue - _minAttrValue));

        _maxAttributeIndicator.gameObject.SetActive(comparingMaxed != null);

        if (comparingMaxed != null)
        {
            var maxAttribute = comparingMaxed.GetAttributeValue(_attrType);
            var maxvalue = System.Convert.ToSingle(maxAttribute);

            var maxSliderValue =
                _statsCurve.Evaluate((maxvalue - _minAttrValue) / (_maxAttrValue - _minAttrValue));

            // Places the max marker by interpolating across the background rect in local space and
            // converting that to world space. Only the x is taken, so the marker keeps the
            // background's world y and z.
            var position = _backgroundImage.position;
            position.x =
                _backgroundImage.TransformPoint(Mathf.Lerp(_backgroundImage.rect.xMin, _backgroundImage.rect.xMax,
                    maxSliderValue), 0, 0).x;
            _maxAttributeIndicator.position = position;
        }


        var gainvalue = comparingvalue - currentvalue;
        // With no difference, the arrow and gain text are hidden and both overlay sliders are
        // reset to 0, so only the current bar remains.
        if (Mathf.Approximately(0, gainvalue))
        {
            _gainArrow.gameObject.SetActive(false);
            _attributeGain.gameObject.SetActive(false);
            _comparingSlider.value = 0;
            _negativeBgSlider.value = 0;
        }
        else
        {
            _gainArrow.gameObject.SetActive(true);
            _attributeGain.gameObject.SetActive(true);
            // Only negative gains show a sign. For example, a FireSpeed gain of 0.5 reads 0.50.
            _attributeGain.text = string.Format(GetFormattedValue(_attrType), (gainvalue));

            if (gainvalue < 0)
            {
                NegativeGainLook();
            }
            else
            {
                PositiveGainLook();
            }
        }

        // The displayed value is the compared item's raw attribute, not the gain.
        _currentAttribute.text = string.Format(GetFormattedValue(_attrType), comparingViewAttribute);
    }

    private void PositiveGainLook()
    {
        _comparingSlider.direction = Slider.Direction.LeftToRight;
        _variationFill.color = _green;
        _negativeBgSlider.value = 0;
        _gainArrow.transform.eulerAngles = new Vector3(0f, 0f, 0f);
        _gainArrow.color = _green;
        _attributeGain.color = _green;

        // A gain too small to see (under 0.02 of slider range) is widened by 0.02 when there is
        // room. For example, a compared value of 0.40 against a current value of 0.39 becomes
        // 0.42.
        if (_comparingSlider.value - _currentSlider.value < 0.02f &&
            _comparingSlider.value + 0.02f < _comparingSlider.maxValue)
        {
            _comparingSlider.value += 0.02f;
        }

        // The current slider goes last so it draws over the longer compared bar, leaving only the
        // gain visible.
        _comparingSlider.transform.SetAsLastSibling();
        _currentSlider.transform.SetAsLastSibling();
    }

    private void NegativeGainLook()
    {
        // Flipping both value and direction makes the compared fill run from the right. For
        // example, a compared value of 0.3 becomes 0.7 right to left, so its edge stays at the
        // same 0.3 point.
        _comparingSlider.value = 1 - _comparingSlider.value;
        _comparingSlider.direction = Slider.Direction.RightToLeft;

        _variationFill.color = _red;
        // Sized to the span right of the current value. For example, a current value of 0.6 gives
        // 0.4.
        _negativeBgSlider.value = 1 - _currentSlider.value;
        _gainArrow.transform.eulerAngles = new Vector3(0f, 0f, 180f);
        _gainArrow.color = _red;
        _attributeGain.color = _red;

        // The order matters: the compared slider draws above the current one, and the negative
        // background draws above both.
        _currentSlider.transform.SetAsLastSibling();
        _comparingSlider.transform.SetAsLastSibling();
        _negativeBgSlider.transform.SetAsLastSibling();
    }
}
