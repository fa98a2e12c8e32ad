/*
 * Tracks drags from touches on Android and iOS, or from the left mouse button elsewhere, keeping a
 * Finger per tracked pointer with its latest movement scaled by screen density. Presses that begin
 * over UI or an ignore rect are not tracked. A release that barely moved and lasted under 0.2 s
 * raises TapHappened. A touch pressing harder than MinimumPressureToFire raises PressureHappened
 * on each frame it is checked. IsDragging and Fingers expose the state to readers such as
 * InputController.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TouchDrag : MonoBehaviour
{
	
	public class Finger
	{
		public Vector2 LastPosition;

		/// <summary>
		/// Movement since the previous update, in pixels times _dragMod.
		/// </summary>
		public Vector2 InputDelta;

		public int TrackId;

		public float StartTime;

        /// <summary>
        /// Time of the first movement; 0 means the finger has not moved yet.
        /// </summary>
        public float StartedMovingTime;

		public Vector2 StartPosition;

        public float Pressure;

        public TouchPhase Phase;

        public float DeltaTime;
	}

    [SerializeField]
    private float _dragFactor = 0.4f;

    /// <summary>
    /// Largest distance in raw screen pixels between press and release that still counts as a tap.
    /// </summary>
    [SerializeField]
    private float _tapTolerance = 0.1f;

    [SerializeField]
    private float _minimumPressureToFire = 5f;

	private float _dragMod = 1;

	[SerializeField]
	private RectTransform[] _ignoreRects;

	[SerializeField]
	private bool _multiTouch;

	private bool _tracking;

    private bool FirstClick;

    private bool ClickUI;

    public UnityAction<Vector2> TapHappened;

    public UnityAction PressureHappened;

    private List<Finger> _fingers;

    private List<RaycastResult> hits = new List<RaycastResult>();

    public bool IsDragging
    {
        get
        {
            return _tracking;
        }
    }

    public List<Finger> Fingers
    {
        get
        {
            return _fingers;
        }
    }

    public float MinimumPressureToFire
    {
        get
        {
            return _minimumPressureToFire;
        }

        set
        {
            _minimumPressureToFire = value;
        }
    }

    void Awake()
	{
        // An unknown dpi of 0 is taken as 160. At 320 dpi with factor 0.4, a 100 pixel move gives
        // 100 * 0.4 / 320 = 0.125.
        _dragMod = (_dragFactor / (Screen.dpi != 0 ? Screen.dpi : 160f));
         
        _fingers = new List<Finger>();

        FirstClick = true;
    }

    /// <summary>
    /// Raycasts every EventSystem raycaster at the point, reusing the hits list. With checkTag, UI
    /// objects tagged DontIgnoreDrag don't count, so drags may start on them. Without an
    /// EventSystem there is never a UI hit.
    /// </summary>
    private bool UIClick(Vector2 position, bool checkTag = true)
    {
        if (EventSystem.current == null)
        {
            return false;
        }

        PointerEventData pointerData = new PointerEventData(EventSystem.current);
        pointerData.position = position;
        hits.Clear();

        EventSystem.current.RaycastAll(pointerData, hits);

        if (checkTag)
        {
            return hits.FindAll(r => r.gameObject && r.gameObject.layer == LayerMask.NameToLayer("UI") && r.gameObject.tag != "DontIgnoreDrag").Count > 0;
        }
        else
        {
            return hits.FindAll(r => r.gameObject && r.gameObject.layer == LayerMask.NameToLayer("UI")).Count > 0;
        }
    }

    /// <summary>
    /// GetWorldCorners gives bottom-left first and top-right third; these are compared directly
    /// with screen pixels, which matches screen-space overlay canvases. Points on an edge count as
    /// outside.
    /// </summary>
    bool InsideCorners(RectTransform rectTransform, Vector2 position)
    {
        Vector3[] v = new Vector3[4];
        rectTransform.GetWorldCorners(v);
        bool insideX = position.x > v[0].x && position.x < v[2].x;
        bool insideY = position.y > v[0].y && position.y < v[2].y;
        return insideX && insideY;
    }

    bool InsideRects(RectTransform[] rects, Vector2 position)
    {
        foreach (var rt in rects)
        {
            // Inactive rects never block.
            if (rt.gameObject.activeInHierarchy && InsideCorners(rt, position))
            {
                return true;
            }
        }

        return false;
    }

	void Update()
	{
		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IOS)
		{
			ProcessTouch();
		}
		else
		{
			ProcessMouse();
		}
	}

	void ProcessTouch()
	{
		Touch[] touches = Input.touches;

        for (int i = 0; i < touches.Length; i++)
        {
            Touch touch = touches[i];
            switch (touch.phase)
            {
                case TouchPhase.Began:
                    if (!InsideRects(_ignoreRects, touch.position) && !UIClick(touch.position))
                    {
                        // Without multi-touch a second finger is ignored while one is tracked;
                        // this break leaves the switch.
                        if (!_multiTouch && _tracking)
                        {
                            break;
                        }
                        _tracking = true;

                        var finger = new Finger();
                        finger.LastPosition = touch.position;
                        finger.TrackId = touch.fingerId;
                        finger.StartTime = Time.time;
                        finger.StartPosition = touch.position;
                        finger.Pressure = touch.pressure;
                        finger.Phase = touch.phase;
                        finger.DeltaTime = touch.deltaTime;

                        _fingers.Add(finger);

                        CheckPressure(finger);
                    }
                    break;
                case TouchPhase.Moved:
                    Finger movedFinger = _fingers.Find(x => x.TrackId == touch.fingerId);
                    if (_tracking && movedFinger != null)
                    {
                        movedFinger.StartedMovingTime = movedFinger.StartedMovingTime != 0 ? movedFinger.StartedMovingTime : Time.time;

                        var delta = touch.position - movedFinger.LastPosition;

                        movedFinger.InputDelta = (delta * _dragMod);
                        movedFinger.LastPosition = touch.position;
                        movedFinger.Pressure = touch.pressure;
                        movedFinger.Phase = touch.phase;
                        movedFinger.DeltaTime = touch.deltaTime;

                        CheckPressure(movedFinger);
                    }
                    break;
                // A stationary touch still recomputes its delta, which is then zero, so the
                // previous movement does not linger.
                case TouchPhase.Stationary:
                    Finger stationaryFinger = _fingers.Find(x => x.TrackId == touch.fingerId);
                    if (_tracking && stationaryFinger != null)
                    {
                        var delta = touch.position - stationaryFinger.LastPosition;

                        stationaryFinger.InputDelta = (delta * _dragMod);
                        stationaryFinger.LastPosition = touch.position;
                        stationaryFinger.Pressure = touch.pressure;
                        stationaryFinger.Phase = touch.phase;
                        stationaryFinger.DeltaTime = touch.deltaTime;

                        CheckPressure(stationaryFinger);
                    }
                    break;
                case TouchPhase.Ended:
                    Finger endedFinger = _fingers.Find(x => x.TrackId == touch.fingerId);
                    if (endedFinger != null)
                    {
                        // Tracking stops only when the last finger lifts; the tap check runs
                        // before removal, and a cancelled touch is handled the same way.
                        if (_fingers.Count == 1)
                        {
                            _tracking = false;
                        }
                        CheckTap(endedFinger);

                        _fingers.Remove(endedFinger);
                    }
                    break;
                case TouchPhase.Canceled:
                    Finger canceledFinger = _fingers.Find(x => x.TrackId == touch.fingerId);
                    if (canceledFinger != null)
                    {
                        if (_fingers.Count == 1)
                        {
                            _tracking = false;
                        }
                        CheckTap(canceledFinger);

                        _fingers.Remove(canceledFinger);
                    }
                    break;
            }
        }

	}

	void ProcessMouse()
	{
		// The mouse uses a single finger with TrackId 0 and no pressure check, so PressureHappened
		// never fires on desktop.
		if (Input.GetMouseButton(0))
		{
            var position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            var clickUI = UIClick(position);
            // A press over UI leaves FirstClick set, so the check repeats each held frame and
            // tracking starts once the cursor leaves the UI.
            if (FirstClick && !clickUI)
            {
                FirstClick = false;
                _tracking = true;
                Finger finger = new Finger();
                finger.LastPosition = Input.mousePosition;
                finger.StartPosition = Input.mousePosition;
                finger.StartTime = Time.time;
                finger.TrackId = 0;
                _fingers.Add(finger);
            }
            else if (!FirstClick)
            {
                var delta = Input.mousePosition - (Vector3)_fingers[0].LastPosition;
                _fingers[0].InputDelta = delta * _dragMod;
                _fingers[0].LastPosition = Input.mousePosition;
                // Set on the first held frame after creation, whether or not the mouse moved.
                _fingers[0].StartedMovingTime = _fingers[0].StartedMovingTime != 0 ? _fingers[0].StartedMovingTime : Time.time;
            }
		}
		else
		{
            FirstClick = true;
			_tracking = false;

            Finger finger = _fingers.Find(x => x.TrackId == 0);
            if (finger != null)
            {
                CheckTap(finger);
            }
			
            _fingers.Clear();
		}
	}

    /// <summary>
    /// A tap needs start and end within _tapTolerance pixels, less than 0.2 s, and no UI of any tag
    /// under the release point. A 0.15 s press released on the same pixel over open screen
    /// qualifies.
    /// </summary>
    private void CheckTap(Finger finger)
    {
        var tapDistance = Vector2.Distance(finger.LastPosition, finger.StartPosition);

        if (tapDistance < _tapTolerance  &&
            (Time.time - finger.StartTime) < 0.2f &&
            !UIClick(finger.LastPosition, false) &&
            TapHappened != null)
        {
            TapHappened(finger.LastPosition);
        }
    }

    /// <summary>
    /// Runs on every tracked touch frame, so a press held above the threshold fires again each
    /// frame.
    /// </summary>
    void CheckPressure(Finger finger)
    {
        if (finger.Pressure > _minimumPressureToFire &&
            !UIClick(finger.LastPosition, false) &&
            PressureHappened != null)
        {
            PressureHappened();
        }
    }
}
