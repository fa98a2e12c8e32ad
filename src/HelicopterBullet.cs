/*
 * Flies a bullet from a start point to a destination transform over a set time, then hides it. A
 * curve-driven sideways offset along the shot direction, kept level, bends the path, and the
 * bullet faces along its travel each frame.
 */
using UnityEngine;

public partial class HelicopterBullet : MonoBehaviour
{
    [SerializeField]
    private AnimationCurve _bulletCurve;

    private Transform _destination;
    private float _totalTime;
    private float _timer;
    private bool _startPlaying;

    /// <summary>
    /// Caches the destination's position, so the flight keeps a target point if the destination is
    /// destroyed mid-flight.
    /// </summary>
    public Vector3 LastPosition
    {
        get
        {
            if(_destination)
            {
                _lastPosition = _destination.position;
            }

            return _lastPosition;
        }
    }

    public void StartBullet(Vector3 start, Transform dest, Vector3 shotDir, float totalTime)
    {
        _start = start;
        _destination = dest;
        _totalTime = totalTime;
        _startPlaying = true;
        _timer = 0;
        _shotDir = shotDir;
        // The object is activated here and deactivated when the flight ends, so it can be reused
        // for later shots.
        gameObject.SetActive(true);
    }

    private void Update()
    {
        if(_startPlaying)
        {
            _timer += Time.deltaTime;
            if(_timer < _totalTime)
            {
                Vector3 lastPos = transform.position;
                Vector3 pos = Vector3.Lerp(_start, LastPosition, _timer / _totalTime);

                // The curve is sampled in seconds, not as a fraction of the flight. Zeroing y
                // keeps the offset horizontal.
                Vector3 camDir = _shotDir * _bulletCurve.Evaluate(_timer);
                camDir.y = 0;
                pos += camDir;
                transform.position = pos;
                transform.forward = (pos - lastPos).normalized;
            }
            else
            {
                _startPlaying = false;
                gameObject.SetActive(false);
            }
        }
    }
}
