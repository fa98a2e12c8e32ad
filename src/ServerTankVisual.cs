/*
 * Fills the ITankVisual contract with no visual behaviour. Every transform getter returns null,
 * the timing values return zero, Shooting returns false, and every method is empty, so calls from
 * Init through ApplyPattern leave no state behind.
 */
using UnityEngine;

public class ServerTankVisual : ITankVisual {

	public ServerTankVisual() { }

	public void Init(ILogicSync sync) { }

	/// <summary>
	/// Code reading Turret, Body or FlagPosition here gets null rather than a Transform.
	/// </summary>
	public Transform Turret { get {
		return null;
	}}

	public Transform Body { get {
		return null;
	}}

	public Transform FlagPosition { get {
		return null;
	}}

	public float ShotTime { get {
		return 0;
	}}

	public bool Shooting { get {
		return false;
	}}

	public float ShootElapsed { get {
		return 0;
	}}

	public void InstantSync() { }

	public void Explode() { }

	public void Respawn() { }

	public void Active(bool active) { }

	public void Destroy() { }

	public void Render(bool active) { }

	public void Shoot(Vector3 dir) { }

	public void Hit(Vector3 pos, Vector3 dir) { }

	public void Pickup(Item.ItemType item) { }

	public void SetEngineState(EngineState state) { }

	public void ApplyDecal(TankDecalData.Item decal) { }

	public void ApplyPattern(TankPatternData.Item pattern) { }
}
