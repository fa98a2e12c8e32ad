/*
 * Plays a turret's shutdown. Deactivate shows smoke and plays a sound, then Update rolls the
 * rotator around its local z axis by the curve value for four seconds and destroys the object.
 */
using UnityEngine;

public class TurretAnimationController : MonoBehaviour 
{
    #region VARIABLES

    [SerializeField]
    private GameObject _smoke;

    [SerializeField]
    private Transform _rotator;

    [SerializeField]
    private AnimationCurve _curve;

    [SerializeField]
    private AudioSource _audioSource;

    private float _timer;

    private bool _deactivate;

    #endregion

    #region PROPERTIES

    /// <summary>
    /// True from the first Deactivate call onward.
    /// </summary>
    public bool Started
    {
        get
        {
            return _deactivate;
        }
    }

    #endregion

    #region METHODS

    public void Deactivate()
    {
        if (_smoke != null)
        {
            _smoke.gameObject.SetActive(true);
        }
        
        _deactivate = true;
        _audioSource.Play();
    }

    #endregion

    #region UNITY METHODS

    private void Update()
    {
        if (_deactivate)
        {
            _timer += Time.deltaTime;
            // The curve output is used as the z angle in degrees for the elapsed time, while x and
            // y are kept unchanged.
            _rotator.localEulerAngles = new Vector3(_rotator.localEulerAngles.x, _rotator.localEulerAngles.y, _curve.Evaluate(_timer));

            if (_timer >= 4f)
            {
                Destroy(gameObject);
            }
        }
    }

    #endregion
}
