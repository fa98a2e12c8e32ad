using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Controller for spawning loot
/// </summary>
public class LootSpawner : MonoBehaviour {
	/// <summary>
	/// Collider mask for spawning
	/// </summary>
	public static readonly LayerMask CollidingMask = 1572865;

	/// <summary>
	/// Loot data container
	/// </summary>
	[Serializable]
	public class Loot {
		/// <summary>
		/// Loot type
		/// </summary>
		public Item.ItemType type;

		/// <summary>
		/// Loot prefab
		/// </summary>
		public GameObject item;

		/// <summary>
		/// Drop chance
		/// </summary>
		public float chance;
	}

	/// <summary>
	/// Avaliable loot list
	/// </summary>
	[SerializeField]
	private List<Loot> _loots;

	/// <summary>
	/// Current drop chance sum value
	/// </summary>
	private float _maxChance;

	/// <summary>
	/// List of spawned loot
	/// </summary>
	private List<GameObject> _spawned;

	/// <summary>
	/// Enumeration of spawned loot transforms
	/// </summary>
	public IEnumerable<Transform> Spawned {
		get {
			return _spawned?.Where(s => s != null).Select(s => s.transform);
		}
	}

	/// <summary>
	/// Initialize loot spawner
	/// </summary>
	private void Start() {
		// Turns each chance into a running total, so with chances 1, 2 and 3 the list holds 1, 3
		// and 6 and _maxChance ends at 6. Start must run only once, or the totals would stack
		// again.
		for (int i = 0; i < _loots.Count; i++) {
			_loots[i].chance += _maxChance;
			_maxChance = _loots[i].chance;
		}
		_spawned = new List<GameObject>();
    }

	/// <summary>
	/// Spawn loot
	/// </summary>
	/// <param name="spawnPos">Spawn position</param>
	/// <param name="spawnDir">Spawn direction</param>
	public void SpawnLoot(Vector3 spawnPos, Vector3 spawnDir) {
		var loot = ChooseLoot();
		// An entry of type None means "drop nothing" and still takes its share of the rolls.
		if (loot.type == Item.ItemType.None) return;
		Vector3 dir;
		if(!FindSafeDirection(spawnPos, spawnDir, out dir)) {
			return;
		}
		// Loot is placed 7 units out, inside the 10-unit ray that was found clear of the mask.
		GameObject lootObj = Instantiate(loot.item, spawnPos + dir * 7, Quaternion.identity);
		if (!App.NetworkManager.OfflineMode) {
			NetworkServer.Spawn(lootObj);
		}
		_spawned.Add(lootObj);
	}

	/// <summary>
	/// Choose one loot from list depends on it chance
	/// </summary>
	/// <returns>Chosen loot data</returns>
	private Loot ChooseLoot() {
		// A roll in 0 to 6 with totals 1, 3 and 6 picks the first entry whose total is at least
		// the roll, so each entry wins in proportion to its own chance.
		var chance = UnityEngine.Random.Range(0.0f, _maxChance);
		for (int i = 0; i < _loots.Count; i++) {
			if (chance - _loots[i].chance <= 0.0f) {
				return _loots[i];
			}
		}
		// Reached only if the roll lands above the last total; an empty _loots list throws here.
		return _loots[0];
	}

	/// <summary>
	/// Find direction for use on while spawning
	/// </summary>
	/// <param name="spawnPos">Spawn position</param>
	/// <param name="spawnDir">Spawn direction</param>
	/// <param name="safeDirection">Finded direction</param>
	/// <returns>True if finded</returns>
	private bool FindSafeDirection(Vector3 spawnPos, Vector3 spawnDir, out Vector3 safeDirection) {
		// Tries the given direction and then three quarter turns about the vertical axis, so all
		// four sides are checked before giving up.
		for (int i = 0; i < 4; i++) {
			// Cast from one unit up so that ground at the spawn height is not hit.
			if(!Physics.Raycast(spawnPos + Vector3.up, spawnDir, 10, CollidingMask)) {
				safeDirection = spawnDir;
				return true;
			}
			spawnDir = Quaternion.AngleAxis(90, Vector3.up) * spawnDir;
		}
		safeDirection = Vector3.right;
		return false;
	}

	/// <summary>
	/// Destroy all spawned loot
	/// </summary>
	public void ClearAll() {
		if (_spawned != null) {
			foreach (var spawned in _spawned) {
				if (spawned != null) {
					if (!App.NetworkManager.OfflineMode) {
						NetworkServer.Destroy(spawned);
					} else {
						Destroy(spawned);
					}
				}
			}
			// The list is emptied even when entries were already destroyed, since those come back
			// as null.
			_spawned.Clear();
        }
    }
}
