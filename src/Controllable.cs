using UnityEngine;

/// <summary>
/// Input sink of a tank: the player's controls, an AI or a path follower drive it.
/// </summary>
public interface Controllable
{
    void MoveDirection(Vector2 direction);
    void TurretAngle(float angle);
    void TouchedScreen(bool touched);
    void FireButtonState(bool pressed);
    void ScopeButtonState(bool pressed);
    void RegisterNetworkInput(TankNetwork.UserInput input);
}
