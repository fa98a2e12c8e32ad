using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

public class VirtualJoystick : MonoBehaviour
{
	[SerializeField] private Image _joystickBg;
	[SerializeField] private Image _joystickThumb;
	[SerializeField] private RectTransform _origin;
	private RectTransform _rect;

	// Touch
	private int _trackingFinger;
	private bool _tracking;

	// Data
	private float  _ratio; // Thumb radius / Area radius
	private Vector2 _startPosition; // Center of joystick
	private Vector2 _inputValue;

	private float _screenCmPerPixel;
	private float _inputConversionFactor;
	private float _joystickRadius;
	private float _canvasScaleFactor;
	private float _maxJoystickRadiusCm;

	/// <summary>
	/// The input vector
	/// Each axis is clamped to the range [-1, 1]
	/// If you are using the joystick radius, it is ensured that this property will not exceed the radius even diagonally [(1, 1) would not be the result]
	/// </summary>
	/// <value>The input value.</value>
	public Vector2 InputValue
	{
		get { return _inputValue; }
	}

	/// <summary>
	/// Gets a value indicating whether this instance is dragging.
	/// </summary>
	/// <value><c>true</c> if this instance is dragging; otherwise, <c>false</c>.</value>
	public bool IsDragging
	{
		get { return _tracking; }
	}

	/// <summary>
	/// Gets or sets the radius of the joystick in cm.
	/// </summary>
	/// <value>The radius in cm.</value>
	public float JoystickRadiusCM
	{
		get { return _joystickRadius; }
		set
		{
			// From here on, touch deltas are measured in cm rather than pixels, so the radius and
			// the input clamp share one unit.
			_inputConversionFactor = _screenCmPerPixel;
			_joystickRadius = value;
			// Converts cm to canvas units: 1.15 cm at 160 dpi is 1.15 / 0.015875 ≈ 72.4 px radius,
			// so about 145 px across before dividing by the canvas scale.
			float size = (2 * value) / _inputConversionFactor / _canvasScaleFactor;
			_joystickBg.rectTransform.SetSize(new Vector2(size, size));
			_joystickThumb.rectTransform.SetSize(_joystickBg.rectTransform.GetSize() / 3);
			float area_radius = _joystickBg.rectTransform.rect.width * _canvasScaleFactor;
			_ratio = area_radius / 2;
		}
	}

	private void Awake()
	{
		_maxJoystickRadiusCm = 1.15f;
		// Falls back to 160 dpi when the platform reports zero, which would otherwise divide by
		// zero.
		_screenCmPerPixel = 2.54f / (Screen.dpi != 0 ? Screen.dpi : 160);
		_canvasScaleFactor = FindObjectOfType<Canvas>().scaleFactor;
	}

	private void Start()
	{
		_rect = GetComponent<RectTransform>();
		float area_radius = _joystickBg.rectTransform.rect.width * _canvasScaleFactor;

		_ratio = area_radius / 2;
		// Until a cm radius is set, input is measured in raw screen pixels against the pixel
		// radius.
		_inputConversionFactor = 1;
		_joystickRadius = _ratio;

		// The thumb spans half the area width in screen pixels, so this compares that radius in cm
		// against the 1.15 cm cap; e.g. 200 px wide at 160 dpi gives 100 × 2.54/160 ≈ 1.59 cm,
		// which is shrunk to the cap.
		if(_screenCmPerPixel * area_radius / 2 > _maxJoystickRadiusCm)
		{
			// Set to max joystickRadius by default
			JoystickRadiusCM = _maxJoystickRadiusCm;
		}
		Rest();
	}

	private List<RaycastResult> hits = new List<RaycastResult>();

	/// <summary>
	/// Determins if the user clicked on a UI element at the supplied position
	/// </summary>
	/// <returns><c>true</c>, if UI element was clicked, <c>false</c> otherwise.</returns>
	/// <param name="position">Position.</param>
	private bool UIClick(Vector2 position)
	{
		if(EventSystem.current == null) return false;
		//Set up the new Pointer Event
		PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
		pointerEventData.position = position;
		//Raycast using the Graphics Raycaster and mouse click position

		hits.Clear();
		EventSystem.current.RaycastAll(pointerEventData, hits);
		// Only hits on the "UI" layer count, so touches over other raycast targets still start the
		// joystick.
		return hits.FindAll(r => r.gameObject && r.gameObject.layer == LayerMask.NameToLayer("UI")).Count > 0;
	}

	private bool InsideCorners(RectTransform rectTransform, Vector2 position)
	{
		Vector3[] corners = new Vector3[4];
		rectTransform.GetWorldCorners(corners);

		bool checkWidth = position.x > corners[0].x && position.x < corners[2].x;
		bool checkHeight = position.y > corners[0].y && position.y < corners[2].y;
		return checkWidth && checkHeight;
	}

	private void Update()
	{
		foreach(Touch touch in Input.touches)
		{
			switch(touch.phase)
			{
			case TouchPhase.Began:
				// Only one finger drives the joystick; a new touch is taken only inside this rect
				// and not over another UI element.
				if(_tracking == false
					&& InsideCorners(_rect, touch.position)
					&& !UIClick(touch.position))
				{
					_trackingFinger = touch.fingerId;
					_tracking = true;
					SetStartPos(touch.position);
					Show();
				}
				break;

			case TouchPhase.Moved:
				if(_tracking && touch.fingerId == _trackingFinger)
				{
					UpdateThumbPos(touch.position);
				}
				break;

			case TouchPhase.Stationary:
				// Do nothing
				break;
			case TouchPhase.Canceled:
				if(touch.fingerId == _trackingFinger)
				{
					StopTracking();
				}
				break;
			case TouchPhase.Ended:
				if(touch.fingerId == _trackingFinger)
				{
					StopTracking();
				}
				break;
			}
		}
	}

	/// <summary>
	/// Moves the joystick visual to the correct position
	/// </summary>
	/// <param name="position">Position.</param>
	private void SetStartPos(Vector2 position)
	{
		_startPosition = position;
		_joystickBg.transform.position = position;
		UpdateThumbPos(position);
	}

	private void UpdateThumbPos(Vector2 position)
	{
		// Clamping the vector length rather than each axis keeps diagonals on the circle, e.g. a
		// full diagonal gives about (0.71, 0.71), not (1, 1).
		Vector2 relativePos = Vector2.ClampMagnitude(_inputConversionFactor * (position - _startPosition), _joystickRadius);
		Vector2 inputValue = relativePos / _joystickRadius; //Clamps to [-1, 1]
		// _ratio is in screen pixels, so the thumb moves at most half the background width from
		// the center whatever unit the input uses.
		Vector2 thumbPos = _startPosition + _ratio * inputValue;
		_joystickThumb.transform.position = new Vector3(thumbPos.x, thumbPos.y, 0);
		_inputValue = inputValue;
	}

	private void Show()
	{
		_joystickBg.enabled = true;
		_joystickThumb.enabled = true;
		_inputValue = Vector2.zero;
	}

	/// <summary>
	/// Stop tracking and set a vector representing joystick position to 0
	/// </summary>
	public void StopTracking ()
	{
		_tracking = false;
		Rest ();
	}

	public void Rest()
	{
		// Returns the visuals to the resting origin; the thumb snaps back because the start and
		// touch positions are the same.
		SetStartPos(_origin.transform.position);
		_inputValue = Vector2.zero;
	}

}

public static class RectTransformExtensions
{
	public static Vector2 GetSize(this RectTransform trans)
	{
		return trans.rect.size;
	}

	/// <summary>
	/// Resizes around the pivot by splitting the size change between both offsets, so anchors stay
	/// and the pivot point does not move.
	/// </summary>
	public static void SetSize(this RectTransform trans, Vector2 newSize)
	{
		Vector2 oldSize = trans.rect.size;
		Vector2 deltaSize = newSize - oldSize;
		trans.offsetMin = trans.offsetMin - new Vector2(deltaSize.x * trans.pivot.x, deltaSize.y * trans.pivot.y);
		trans.offsetMax = trans.offsetMax + new Vector2(deltaSize.x * (1f - trans.pivot.x), deltaSize.y * (1f - trans.pivot.y));
	}
}
