/*
 * Places a UI element on its canvas over a world Transform in every LateUpdate. It projects the
 * target position plus an offset through the main camera and shrinks the element with camera
 * depth, optionally smoothing both position and scale. SetTarget starts tracking, either showing
 * at once or after a two-second coroutine that Hide cancels. With an observer set, a target
 * farther than _showDistance is hidden, unless _ignoreDistanceFor is still counting down. When
 * VisibleThroughWalls is false, a raycast from the observer hides the element if anything lies in
 * between.
 */
using UnityEngine;

/// <summary>
/// Shows a floating indicator on the game screen, above a world object.
/// </summary>
public partial class WorldToScreenHudItem : MonoBehaviour
{
    [SerializeField]
    private float _minScale = 0.1f;

    [SerializeField]
    private float _maxScale = 1;

    [SerializeField]
    private float _maxDistance = 1000;

    [SerializeField]
    private float _minDistance = 10;

    [SerializeField]
    private GameObject _visual;

    [SerializeField]
    protected bool _interpolate;

    protected float _showDistance = 1000;

    private Transform _target;
    private Transform _observer;

    protected bool _visible;	

    private Camera _camera;
    private RectTransform _canvasRect;
    private RectTransform _myRect;
    private Vector2 _prevPos;

    public bool VisibleThroughWalls { get; set; }
    /// <summary>
    /// Layer mask for the line-of-sight raycast in LateUpdate.
    /// </summary>
    public static readonly int IconIgnoreMask = -527653;
    /// <summary>
    /// Updated only while an observer is set; otherwise it keeps its last value (0 at first), which
    /// the distance cut-off still reads.
    /// </summary>
    private float _distance;
    private bool _cancelShowDelay;
    /// <summary>
    /// Seconds during which the distance cut-off is skipped, counted down in LateUpdate.
    /// </summary>
    protected float _ignoreDistanceFor;

    public bool InView { get { return _visual.activeInHierarchy; } }
    public float Distance { get { return _distance; } }

    protected virtual void Awake()
    {
        VisibleThroughWalls = true;
        _camera = Camera.main;
    }

    protected virtual void Start()
    {
        // Requires a Canvas among the parents and a RectTransform on this object.
        _canvasRect = base.GetComponentInParent<Canvas>().GetComponent<RectTransform>();
        _myRect = base.GetComponent<RectTransform>();
        _scaleMin = new Vector3( _minScale, _minScale, _minScale );
        _scaleMax = new Vector3( _maxScale, _maxScale, _maxScale );
    }

	public GameObject Visual
    {
        get { return _visual; }
	}

    public void SetOffset(Vector3 offset)
    {
        _offset = offset;
    }

	public void SetTarget(Transform target, bool delay = false)
	{
		_target = target;
        _prevPos = _target.position;

        // With delay, showing waits two seconds. Clearing the flag first re-arms a delay that an
        // earlier Hide cancelled.
        if(delay)
        {
            _cancelShowDelay = false;
            StartCoroutine(ShowDelay());
        }
        else
        {
            Show();
        }
	}
    
    public void SetObserver(Transform observer)
    {
        _observer = observer;
    }

    public void Hide()
    {
        _visible = false;
        // Cancels any pending delayed show; a later SetTarget with delay resets the flag.
        _cancelShowDelay = true;
        _visual.SetActive(false);
    }

    public void Show()
    {
        _visible = true;
    }
    
    System.Collections.IEnumerator ShowDelay()
    {
        yield return new WaitForSeconds(2);
        if(_cancelShowDelay == false)
        {
            Show();
        }
    }

    void LateUpdate()
	{
        // Show only sets _visible; the visual itself is activated further down in this method.
        if (_target == null || !_visible)
        {
            return;
        }

        if (_observer != null)
        {
            _distance = (_target.position - _observer.position).magnitude;
        }
        if (_ignoreDistanceFor > 0)
        {
            _ignoreDistanceFor -= Time.deltaTime;
        }
        // Beyond the show distance, the visual is hidden for this frame only, and checked again
        // next frame.
        if (_ignoreDistanceFor <= 0f && _distance > _showDistance)
        {
            _ignoreDistanceFor = 0f;
            _visual.SetActive(false);
            return;
        }Vector3 screenPos = _camera.WorldToScreenPoint(_target.position + _offset);
        Vector2 toPos = new Vector2(screenPos.x, screenPos.y);
        if (_interpolate)
        {
            toPos = Vector2.Lerp(_prevPos, toPos, 0.2f);
        }
        _prevPos = toPos;
        Vector2 anchoredPos = Vector2.zero;

        bool enabledIcon = false;
        bool hidePermanent = false;

        // A z of 0 or less means the point is behind the camera. Passing a null camera to the
        // conversion suits a screen-space overlay canvas.
        if (screenPos.z > 0 && RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, toPos, null, out anchoredPos))
        {
            if (!VisibleThroughWalls && _observer != null)
            {
                var dir = _target.position - _observer.position;
                RaycastHit hit;
                // The ray starts one unit above the observer. Any hit shorter than the
                // observer–target distance hides the icon this frame.
                hidePermanent = Physics.Raycast(_observer.position + Vector3.up, dir.normalized, out hit, dir.magnitude, IconIgnoreMask);
            }

            enabledIcon = !hidePermanent;
        }
        _visual.SetActive(enabledIcon);

        if (enabledIcon)
        {
            _myRect.anchoredPosition = anchoredPos;
            // Maps depth to a 0–1 blend, with nearer depths giving larger scale. Example: min 10,
            // max 1000, depth 505 gives t = 0.495, so the blend is 0.505 toward _maxScale. Because
            // it divides by _maxDistance, t reaches only 0.99 at full distance.
            float t = (Mathf.Clamp( screenPos.z, _minDistance , _maxDistance ) - _minDistance) / _maxDistance;
            Vector3 scaleTo = Vector3.Lerp(_scaleMin, _scaleMax, 1 - t);
            if (_interpolate)
            {
                // With interpolation, the scale moves 5% of the way toward its target each frame.
                scaleTo = Vector3.Lerp(transform.localScale, scaleTo, 0.05f);
            }
            transform.localScale = scaleTo;
        }
	}
}
