/*
 * Adds the private Vector3 field _lastPosition to TankVisualTrack.
 */
using UnityEngine;

public partial class TankVisualTrack
{
    private Vector3 _lastPosition;
}
