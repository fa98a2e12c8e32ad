/*
 * Visual-only bullet. StartBullet flies it in a straight line from start to destination over the
 * given time. It then hides the bullet and shows the impact effect at the destination, facing back
 * along the shot.
 */
using UnityEngine;

public partial class TurretPowerUpBullet : MonoBehaviour 
{
    #region VARIABLES

    [SerializeField]
    private GameObject _bulletEffect;

    private float _totalTime;

    private float _timer;

    private bool _startPlaying;

    #endregion

    #region METHODS

    public void StartBullet(Vector3 start, Vector3 dest, float totalTime)
    {
        _start = start;
        _destination = dest;

        _totalTime = totalTime;
        _startPlaying = true;
        _timer = 0f;
        
        gameObject.SetActive(true);
        // The impact effect stays hidden until the flight ends.
        _bulletEffect.SetActive(false);

        _shotDir = (dest - start).normalized;
    }

    #endregion

    #region UNITY METHODS

    private void Update()
    {
        if (_startPlaying)
        {
            _timer += Time.deltaTime;
            if (_timer < _totalTime)
            {
                var lastPosit = transform.position;

                // Position is a linear interpolation by elapsed fraction; for example, 0.3 s of a
                // 1.2 s flight puts the bullet a quarter of the way. Facing follows the movement
                // since the last frame.
                var currentPosit = Vector3.Lerp(_start, _destination, _timer/_totalTime);
                transform.position = currentPosit;
                transform.forward = (currentPosit - lastPosit).normalized;
            }
            else
            {
                _startPlaying = false;
                gameObject.SetActive(false);

                _bulletEffect.transform.position = _destination;
                _bulletEffect.transform.forward = -_shotDir;

                _bulletEffect.SetActive(true);
            }
        }
    }

    #endregion
}
