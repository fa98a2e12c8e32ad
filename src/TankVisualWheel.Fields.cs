/*
 * Adds the private Vector3 field _lastPosition to TankVisualWheel.
 */
using UnityEngine;

public partial class TankVisualWheel
{
    private Vector3 _lastPosition;
}
