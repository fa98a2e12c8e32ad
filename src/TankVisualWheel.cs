/*
 * Spins a wheel about its local x axis each frame by the distance it moved along its parent's
 * forward direction, divided by its radius.
 */
using UnityEngine;

public partial class TankVisualWheel : MonoBehaviour {

    [SerializeField]
    private float _wheelRadius = 0.3f;

    void Awake()
    {
        _lastPosition = transform.position;
    }

    void Update()
    {
        if (_wheelRadius > 0)
        {
            Vector3 diff = transform.position-_lastPosition;
            diff.y=0;
            float dot = Vector3.Dot(diff,transform.parent.transform.forward);
            // For example, 0.3 m forward with radius 0.3 gives 1 radian, about 57 degrees; moving
            // backward spins it the other way.
            float radPerMeter = dot / _wheelRadius;
            transform.Rotate(Vector3.right,radPerMeter*Mathf.Rad2Deg,Space.Self);
        }
        _lastPosition = transform.position;
    }
}
