/*
 * Adds public startPosition and targetPosition vectors to the nested Missile class.
 */
using UnityEngine;

public partial class ExterminationPowerUpController
{
    protected partial class Missile
    {
        public Vector3 startPosition;
        public Vector3 targetPosition;
    }
}
