/*
 * Adds three private Vector3 fields, _start, _destination and _shotDir, to TurretPowerUpBullet.
 */
using UnityEngine;

public partial class TurretPowerUpBullet
{
    private Vector3 _start;
    private Vector3 _destination;
    private Vector3 _shotDir;
}
