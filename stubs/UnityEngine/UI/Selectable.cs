// Stand-in for Unity's UnityEngine.UI controls: Selectable, Button, Toggle, ToggleGroup, Slider and InputField
// keep their values and raise real UnityEvents (a click through ExecuteEvents or Press() invokes onClick).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
  public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
  {
    public enum Transition
    {
      None,
      ColorTint,
      SpriteSwap,
      Animation
    }

    [SerializeField] private bool m_Interactable = true;
    [SerializeField] private Graphic m_TargetGraphic;

    public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
    public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; } }
    public Image image { get { return m_TargetGraphic as Image; } set { m_TargetGraphic = value; } }
    public Transition transition { get; set; } = Transition.ColorTint;
    public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    /// <summary>
    /// Starts with mode None; Unity's Selectable starts with Navigation.defaultNavigation, mode
    /// Automatic.
    /// </summary>
    public Navigation navigation { get; set; }

    public virtual bool IsInteractable()
    {
      for (Transform t = transform; t != null; t = t.parent)
      {
        var group = t.GetComponent<CanvasGroup>();
        if (group != null && group.enabled && !group.interactable) return false;
        if (group != null && group.ignoreParentGroups) break;
      }
      return m_Interactable;
    }

    public virtual void Select()
    {
      if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
    }

    /// <summary>
    /// Empty here: no color tint or sprite swap runs and pressing does not select the object, as
    /// Unity's OnPointerDown does.
    /// </summary>
    public virtual void OnPointerDown(PointerEventData eventData) { }
    public virtual void OnPointerUp(PointerEventData eventData) { }
  }

  public struct ColorBlock
  {
    public Color normalColor;
    public Color highlightedColor;
    public Color pressedColor;
    public Color disabledColor;
    public float colorMultiplier;
    public float fadeDuration;

    public static ColorBlock defaultColorBlock
    {
      get
      {
        return new ColorBlock
        {
          normalColor = Color.white,
          highlightedColor = new Color(0.96f, 0.96f, 0.96f),
          pressedColor = new Color(0.78f, 0.78f, 0.78f),
          disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
          colorMultiplier = 1f,
          fadeDuration = 0.1f
        };
      }
    }
  }

  public struct Navigation
  {
    [Flags]
    public enum Mode
    {
      None = 0,
      Horizontal = 1,
      Vertical = 2,
      Automatic = 3,
      Explicit = 4
    }

    public Mode mode { get; set; }
    public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
  }

  public class Button : Selectable, IPointerClickHandler, ISubmitHandler
  {
    [Serializable]
    public class ButtonClickedEvent : UnityEvent { }

    [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

    protected Button() { }

    public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

    private void Press()
    {
      if (!IsActive() || !IsInteractable()) return;
      m_OnClick.Invoke();
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
      if (eventData.button != PointerEventData.InputButton.Left) return;
      Press();
    }

    public virtual void OnSubmit(BaseEventData eventData) { Press(); }
  }

  public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
  {
    public enum ToggleTransition
    {
      None,
      Fade
    }

    [Serializable]
    public class ToggleEvent : UnityEvent<bool> { }

    [SerializeField] private bool m_IsOn;
    [SerializeField] private ToggleGroup m_Group;

    public ToggleEvent onValueChanged = new ToggleEvent();
    public Graphic graphic;
    public ToggleTransition toggleTransition = ToggleTransition.Fade;

    protected Toggle() { }

    public ToggleGroup group
    {
      get { return m_Group; }
      set
      {
        if (m_Group != null) m_Group.UnregisterToggle(this);
        m_Group = value;
        if (m_Group != null && IsActive())
        {
          m_Group.RegisterToggle(this);
          if (m_IsOn) m_Group.NotifyToggleOn(this);
        }
      }
    }

    public bool isOn
    {
      get { return m_IsOn; }
      set { Set(value, true); }
    }

    public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

    private void Set(bool value, bool sendCallback)
    {
      if (m_IsOn == value) return;
      m_IsOn = value;
      if (m_Group != null && IsActive())
      {
        if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
        {
          m_IsOn = true;
          m_Group.NotifyToggleOn(this, sendCallback);
        }
      }
      // Enables or disables the check graphic; Unity leaves it enabled and fades its alpha, at
      // once when toggleTransition is None.
      if (graphic != null) graphic.enabled = m_IsOn;
      if (sendCallback) onValueChanged.Invoke(m_IsOn);
    }

    protected override void OnEnable()
    {
      base.OnEnable();
      if (m_Group != null) m_Group.RegisterToggle(this);
    }

    protected override void OnDisable()
    {
      if (m_Group != null) m_Group.UnregisterToggle(this);
      base.OnDisable();
    }

    private void InternalToggle()
    {
      if (!IsActive() || !IsInteractable()) return;
      isOn = !isOn;
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
      if (eventData.button != PointerEventData.InputButton.Left) return;
      InternalToggle();
    }

    public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }
  }

  public class ToggleGroup : UIBehaviour
  {
    private readonly List<Toggle> _toggles = new List<Toggle>();

    [SerializeField] private bool m_AllowSwitchOff;

    public bool allowSwitchOff { get { return m_AllowSwitchOff; } set { m_AllowSwitchOff = value; } }

    internal void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
    internal void UnregisterToggle(Toggle toggle) { _toggles.Remove(toggle); }

    public void NotifyToggleOn(Toggle toggle) { NotifyToggleOn(toggle, true); }

    /// <summary>
    /// No check that toggle is in this group; Unity throws ArgumentException for one that is not.
    /// </summary>
    public void NotifyToggleOn(Toggle toggle, bool sendCallback)
    {
      foreach (Toggle other in _toggles.ToArray())
      {
        if (other == toggle) continue;
        if (sendCallback) other.isOn = false; else other.SetIsOnWithoutNotify(false);
      }
    }

    public bool AnyTogglesOn() { return _toggles.Exists(t => t.isOn); }
    public IEnumerable<Toggle> ActiveToggles() { return _toggles.FindAll(t => t.isOn); }
    public void SetAllTogglesOff() { foreach (Toggle t in _toggles.ToArray()) t.isOn = false; }
  }

  public class Slider : Selectable
  {
    public enum Direction
    {
      LeftToRight,
      RightToLeft,
      BottomToTop,
      TopToBottom
    }

    [Serializable]
    public class SliderEvent : UnityEvent<float> { }

    [SerializeField] private float m_MinValue;
    [SerializeField] private float m_MaxValue = 1f;
    [SerializeField] private bool m_WholeNumbers;
    [SerializeField] protected float m_Value;
    [SerializeField] private RectTransform m_FillRect;
    [SerializeField] private RectTransform m_HandleRect;
    [SerializeField] private Direction m_Direction;
    [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

    protected Slider() { }

    public RectTransform fillRect { get { return m_FillRect; } set { m_FillRect = value; } }
    public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; } }
    public Direction direction { get { return m_Direction; } set { m_Direction = value; } }
    public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
    public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value, false); } }
    public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value, false); } }
    public bool wholeNumbers { get { return m_WholeNumbers; } set { m_WholeNumbers = value; Set(m_Value, false); } }

    public virtual float value
    {
      get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
      set { Set(value, true); }
    }

    public float normalizedValue
    {
      get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value); }
      set { this.value = Mathf.Lerp(minValue, maxValue, value); }
    }

    public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

    protected virtual void Set(float input, bool sendCallback)
    {
      float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
      if (m_WholeNumbers) v = Mathf.Round(v);
      if (m_Value == v) return;
      m_Value = v;
      // fillRect and handleRect are not moved here; Unity updates their anchors on every change.
      if (sendCallback) m_OnValueChanged.Invoke(v);
    }
  }

  public class InputField : Selectable, ISubmitHandler
  {
    public enum ContentType
    {
      Standard,
      Autocorrected,
      IntegerNumber,
      DecimalNumber,
      Alphanumeric,
      Name,
      EmailAddress,
      Password,
      Pin,
      Custom
    }

    public enum LineType
    {
      SingleLine,
      MultiLineSubmit,
      MultiLineNewline
    }

    [Serializable]
    public class SubmitEvent : UnityEvent<string> { }

    [Serializable]
    public class OnChangeEvent : UnityEvent<string> { }

    public delegate char OnValidateInput(string text, int charIndex, char addedChar);

    [SerializeField] private Text m_TextComponent;
    [SerializeField] private Graphic m_Placeholder;
    [SerializeField] private string m_Text = "";
    [SerializeField] private int m_CharacterLimit;
    [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
    [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

    protected InputField() { }

    public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; } }
    public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; } }
    public int characterLimit { get { return m_CharacterLimit; } set { m_CharacterLimit = value; } }
    public ContentType contentType { get; set; }
    public LineType lineType { get; set; }
    public bool readOnly { get; set; }
    public bool isFocused { get; private set; }
    public SubmitEvent onEndEdit { get { return m_OnEndEdit; } set { m_OnEndEdit = value; } }
    public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
    public OnValidateInput onValidateInput { get; set; }

    public string text
    {
      get { return m_Text; }
      set { SetText(value, true); }
    }

    public void SetTextWithoutNotify(string input) { SetText(input, false); }

    /// <summary>
    /// Only null and characterLimit are handled; Unity also strips newlines for single-line fields
    /// and filters each character by contentType or onValidateInput.
    /// </summary>
    private void SetText(string value, bool sendCallback)
    {
      string v = value ?? "";
      if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
      if (m_Text == v) return;
      m_Text = v;
      if (m_TextComponent != null) m_TextComponent.text = v;
      if (m_Placeholder != null) m_Placeholder.enabled = v.Length == 0;
      if (sendCallback) m_OnValueChanged.Invoke(v);
    }

    /// <summary>
    /// Focuses at once; Unity activates the field on its next update.
    /// </summary>
    public void ActivateInputField() { isFocused = true; }

    public void DeactivateInputField()
    {
      if (!isFocused) return;
      isFocused = false;
      m_OnEndEdit.Invoke(m_Text);
    }

    /// <summary>
    /// Ends editing at once, raising onEndEdit with the current text even for an inactive or
    /// non-interactable field; Unity's OnSubmit only schedules the field to gain focus.
    /// </summary>
    public virtual void OnSubmit(BaseEventData eventData)
    {
      isFocused = true;
      DeactivateInputField();
    }
  }
}
