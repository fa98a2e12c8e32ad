/*
 * Scales a shield object up and down along an animation curve. Open plays the curve forward from
 * zero to its last key and then holds the final size. Close plays the curve backward from the end
 * to zero and then destroys the object.
 */
using UnityEngine;

public class ShieldAnimatorController : MonoBehaviour 
{
    #region VARIABLES

    [SerializeField]
    private AnimationCurve _stateChangeCurve;

    [SerializeField]
    private AudioSource _audioSource;

    private float _finalSize;

    private bool _open;

    private bool _close;

    private float _timer;

    private float _totalTime;

    #endregion

    #region METHODS

    public void Open(float finalSize)
    {
        _finalSize = finalSize;
        _open = true;
        _timer = 0f;
        // The duration is the time of the last curve key. Close reuses this value, so if Open has
        // not run, closing starts at zero and destroys the object on the next frame.
        _totalTime = _stateChangeCurve.keys[_stateChangeCurve.length - 1].time;
        _audioSource.Play();
    }

    public void Close()
    {
        _close = true;
        _timer = _totalTime;
        _audioSource.Play();
    }

    #endregion

    #region UNITY METHODS

    private void Update()
    {
        if (_open)
        {
            _timer += Time.deltaTime;
            transform.localScale = Vector3.one * _stateChangeCurve.Evaluate(_timer) * _finalSize;

            if (_timer >= _totalTime)
            {
                _open = false;
                transform.localScale = Vector3.one * _finalSize;
            }
        }

        if (_close)
        {
            _timer -= Time.deltaTime;
            transform.localScale = Vector3.one * _stateChangeCurve.Evaluate(_timer) * _finalSize;
            
            if (_timer <= 0f)
            {
                _close = false;
                transform.localScale *= 0f;
                Destroy(gameObject);
            }
        }
    }

    #endregion
}
