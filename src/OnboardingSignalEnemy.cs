/*
 * Shows a left or right arrow when the target is far enough off the player's view direction,
 * choosing the side from the sign of the dot product with the view's right axis. The direction is
 * measured from the turret but compared with the camera's axes when a main camera exists. With
 * _cosineOffsetMagnitude 0.5, arrows appear once the target is more than 60 degrees off the
 * forward axis; if the target is exactly ahead or behind, no arrow shows.
 */
using UnityEngine;

public class OnboardingSignalEnemy : MonoBehaviour
{
    [SerializeField]
    private GameObject _leftArrow;

    [SerializeField]
    private GameObject _rightArrow;

    [SerializeField]
    private Transform _playerTurret;

    [SerializeField]
    private Transform _target;

    [SerializeField]
    private float _cosineOffsetMagnitude;

    private Transform _playerView;

    private void Awake()
    {
        if(Camera.main)
        {
            _playerView = Camera.main.transform;
        } else
        {
            _playerView = _playerTurret;
        }
    }

    private void Update()
    {
        var enemyDirection = (_target.position - _playerTurret.position).normalized;

        var cosineOffset = Vector3.Dot(_playerView.forward, enemyDirection);
        var cross = Vector3.Dot(_playerView.right, enemyDirection);

        _leftArrow.SetActive(cosineOffset < _cosineOffsetMagnitude && cross < 0);
        _rightArrow.SetActive(cosineOffset < _cosineOffsetMagnitude && cross > 0);
    }
}
