/*
 * Swaps the crosshair for a friendly-marker image based on the raycast hit last stored through
 * Hit. Only hits on layer 8 whose object has a TankController on the same team as Team, with Team
 * not None, show the friendly image; every other case shows the normal crosshair. Aiming at a tank
 * that is not friendly fires one haptic selection pulse when it is first acquired. SetAimToTarget
 * turns off the inherited interpolation flag for a single frame.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;

public class SightAim : WorldToScreenHudItem
{

    [SerializeField]
    private Image _friendlyImage = null;
    [SerializeField]
    private Image _crosshairImage = null;
    private RaycastHit _hit;
    /// <summary>
    /// Stays true while the aim remains on a non-friendly tank, so the haptic pulse fires once per
    /// acquisition rather than every frame.
    /// </summary>
    private bool _foundTarget;
    /// <summary>
    /// With None, no tank is treated as friendly.
    /// </summary>
    private TankNetwork.GameTeam _team = TankNetwork.GameTeam.None;

    public TankNetwork.GameTeam Team
    {
        get
        {
            return _team;
        }
        set
        {
            _team = value;
        }
    } 
    protected override void Start()
    {
        base.Start();
    }

    public Color AimColor
    {
        set {
            if (_crosshairImage != null) {
                _crosshairImage.color = value;
            }
        }
    }

    public RaycastHit Hit
    {
        get
        {
            return _hit;
        }
        set
        {
            _hit = value;
        }
    }

    void Update()
    {

        
        // A missing image or an empty hit falls back to the crosshair and clears the acquisition
        // flag.
        if (_hit.transform != null && _crosshairImage != null && _friendlyImage != null)
        {
            // Only objects on layer 8 are checked for a TankController.
            if (_hit.transform.gameObject.layer == 8)
            {
                var tankController = _hit.transform.GetComponent<TankController>();
                if (tankController != null)
                {
                    if (tankController.Team == _team && _team != TankNetwork.GameTeam.None)
                    {
                        this._crosshairImage.gameObject.SetActive(false);
                        this._friendlyImage.gameObject.SetActive(true);
                        _foundTarget = false;
                    }
                    else
                    {
                        this._crosshairImage.gameObject.SetActive(true);
                        this._friendlyImage.gameObject.SetActive(false);
                        if(!_foundTarget){
                            HapticFeedback.GenerateFeedback(HapticFeedback.FeedbackType.SELECTION);
                            _foundTarget = true;
                        }
                    }
                }
                else
                {
                    this._crosshairImage.gameObject.SetActive(true);
                    this._friendlyImage.gameObject.SetActive(false);
                    _foundTarget = false;
                }
            }
            else
            {
                this._crosshairImage.gameObject.SetActive(true);
                this._friendlyImage.gameObject.SetActive(false);
                _foundTarget = false;
            }
        }
        else
        {
            this._crosshairImage.gameObject.SetActive(true);
            this._friendlyImage.gameObject.SetActive(false);
            _foundTarget = false;
        }
    }

    public void SetAimToTarget()
    {
        // Coroutines cannot start on an inactive object, so the call is skipped when this object
        // is inactive.
        if (gameObject.activeSelf)
        {
            StartCoroutine(SetInterpolateOff()); 
        }
    }

    private IEnumerator SetInterpolateOff()
    {
        // Interpolation is off for exactly one frame and then restored.
        this._interpolate = false;
        yield return null;
        this._interpolate = true;
    }
}
