/*
 * Tints a minimap sprite in the team or enemy colour and remembers the world object it tracks,
 * exposing that object's current position.
 */
using UnityEngine;
using UnityEngine.UI;

public class PowerUpMinimapIcon : MonoBehaviour
{
    public class PowerUpMinimapIconData
    {
        public Transform target;
        public Sprite sprite;
        public bool team;

        public PowerUpMinimapIconData(Transform target, Sprite sprite, bool team)
        {
            this.target = target;
            this.sprite = sprite;
            this.team = team;
        }
    }

    [SerializeField]
    private Image _image;
    [SerializeField]
    private Color _teamColor;
    [SerializeField]
    private Color _enemyColor;

    private Transform _target;

    public Vector3 TargetPosition
    {
        get
        {
            // A missing or destroyed target reports the world origin instead of throwing.
            return _target != null ? _target.position : Vector3.zero;
        }
    }

    public void SetUp(PowerUpMinimapIconData data)
    {
        _target = data.target;
        _image.sprite = data.sprite;
        _image.color = data.team ? _teamColor : _enemyColor;
    }
}
