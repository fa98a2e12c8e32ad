/*
 * Spins the object around _axis at a set speed while running, and restores its starting rotation
 * when stopped.
 */
using UnityEngine;

public partial class SimpleRotator : MonoBehaviour
{
    [SerializeField]
    float _rotationSpeed;

    bool _running;

    public float RotationSpeed
    {
        set
        {
            _rotationSpeed = value;
        }
    }

    public void Start()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        // Stop puts this rotation back; the guard above keeps a second Start from overwriting it
        // mid-spin.
        _orignalRotation = transform.localRotation;
    }

    public void Stop()
    {
        if (!_running)
        {
            return;
        }

        _running = false;
        transform.localRotation = _orignalRotation;
    }

    void Update()
    {
        if (!_running)
        {
            return;
        }

        transform.localRotation *= Quaternion.AngleAxis(_rotationSpeed * Time.deltaTime, _axis);
    }
}
