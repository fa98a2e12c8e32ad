/*
 * Hands out a team's spawn point and marks it taken for 5.1 seconds after each Pick. During that
 * time IsInUse reports true with distance 0; after it, false plus the distance to the point asked
 * about.
 */
using UnityEngine;
using TankNetwork;

public class TankSpawnPoint : MonoBehaviour {
	/// Properties ///

	public GameTeam Team { get { return _team; } }
	
	/// Pick ///
	
	public Transform Pick(){
		_pickTime = Time.time;
		return transform;
	}
	
	/// Used ///
	
	public bool IsInUse(Vector3 point, out float distance){
		distance = 0.0f;
		if(Time.time - _pickTime < 5.1f){ return true; }
		distance = Vector3.Distance(transform.position, point);
		return false;
	}

	/// Members ///

	[SerializeField]
	private GameTeam _team;
	
	/// <summary>
	/// Starts at 0, so every point reports in use during the first 5.1 seconds of play.
	/// </summary>
	private float _pickTime = 0.0f;
}
