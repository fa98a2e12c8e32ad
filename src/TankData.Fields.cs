/*
 * Adds serialized fields to TankData: a Vector3 _shieldOffset and two CamDistance sets of camera
 * limits, one for the garage and one for in-game.
 */
using UnityEngine;

public partial class TankData
{
    [SerializeField]
    private Vector3 _shieldOffset;

    [SerializeField]
    private TankData.CamDistance _garageCamera;

    [SerializeField]
    private TankData.CamDistance _inGameCamera;
}
