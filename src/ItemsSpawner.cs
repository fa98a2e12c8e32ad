/*
 * Places pickup items at random free spawn points, with a timer and a cap for each item type. Each
 * FixedUpdate advances every spawner's timer, and when a timer passes spawnSeconds a percentage
 * roll decides whether SpawnItem runs. SpawnItem prunes destroyed items from the point-to-item map
 * and checks the global, per-type and free-point limits. NextPoint then picks a point, where the
 * item is instantiated and, when online, network-spawned. The map is the shared record of occupied
 * points, and ClearAll empties it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;
using System.Linq;
using Framework;
using System;

public class ItemsSpawner : MonoBehaviour {

    [Serializable]
    public class SpecificSpawner {
        public Item.ItemType    type;
        public GameObject       pack;
        public float            startSpawningDelay;
        public float            spawnSeconds;
        public int              maxActiveSimultaneous;
        public int              spawnPercentage;

        [HideInInspector]
        public float            currentTime;
    }

    [SerializeField]
    private int                       _maxSpawned;
    [SerializeField]
    private List<SpecificSpawner>     _spawners;
    [SerializeField]
    private List<Transform>           _spawnPoints;

    [HideInInspector]
    private int                       _currentPoint = 0;
    [HideInInspector]
    private Dictionary<Transform, GameObject>   _spawned;

    public IEnumerable<Transform> Spawned {
        get { return _spawned?.Where( s => s.Key != null && s.Value != null).Select( s => s.Key ); }
    }

    private void Start() {
        _spawned = new Dictionary<Transform, GameObject>();
        foreach (SpecificSpawner spawner in _spawners) {
            // Starts the timer so the first expiry comes after about startSpawningDelay seconds.
            // Example: spawnSeconds 10 and delay 4 start it at 6, so it passes 10 after 4 s.
            spawner.currentTime = spawner.spawnSeconds - spawner.startSpawningDelay;
        }
    }

    private void FixedUpdate() {
        foreach (SpecificSpawner spawner in _spawners) {
            spawner.currentTime += Time.fixedDeltaTime;
            if (spawner.currentTime > spawner.spawnSeconds) {
                // Integer Random.Range returns 0 to 99, so 30 succeeds on 30 of 100 values, 100
                // always succeeds and 0 never does.
                if (spawner.spawnPercentage > UnityEngine.Random.Range(0, 100)) {
                    SpawnItem(spawner.pack, spawner);
                }
                // The timer resets whether or not the roll succeeded, so a failed roll waits a
                // full period.
                spawner.currentTime = 0;
            }
        }
    }

    /// <summary>
    /// Picks uniformly among existing unoccupied points and stores the chosen index. With no free
    /// point, _currentPoint stays unchanged, and SpawnItem's occupancy check catches that case.
    /// </summary>
    private void NextPoint() {
        List<Transform> avaiableSpawnPoints = new List<Transform>();
        foreach (Transform t in _spawnPoints) {
            if (t == null || _spawned.ContainsKey(t)) {
                continue;
            }

            avaiableSpawnPoints.Add(t);
        }

        if (avaiableSpawnPoints.Count == 0) {
            return;
        }

        int currentAvaiablePoint = UnityEngine.Random.Range(0, avaiableSpawnPoints.Count);
        this._currentPoint = _spawnPoints.FindIndex(x => x == avaiableSpawnPoints[currentAvaiablePoint]);
    }

    private void SpawnItem(GameObject item, SpecificSpawner spawner) {
        List<Transform> dispose = new List<Transform>();
        // Destroyed items compare equal to null, so their points are freed first. Removal waits
        // for a second loop because the dictionary cannot change while it is being enumerated.
        foreach (KeyValuePair<Transform, GameObject> kv in _spawned) {
            if (kv.Value == null) {
                dispose.Add(kv.Key);
            }
        }
        foreach(Transform t in dispose) {
            _spawned.Remove(t);
        }

        int itemCount = _spawned.ToList().FindAll(x => x.Value.GetComponent<Item>().Type == spawner.type).Count();
        // Example: _maxSpawned 6, type cap 2, 8 points and 3 live items, 2 of them this type. The
        // per-type cap blocks the spawn.
        if (_spawned.Count < _maxSpawned && itemCount < spawner.maxActiveSimultaneous && _spawned.Count < _spawnPoints.Count) {
            NextPoint();
            Transform targetPoint = _spawnPoints[_currentPoint];
            if (targetPoint != null && !_spawned.ContainsKey(targetPoint)) {
                Vector3 heightOffset = Vector3.zero;
                Item packItem = item.GetComponent<Item>();
                if (packItem != null) {
                    heightOffset = packItem.Offset;
                    // Set on the prefab before Instantiate, so the copy inherits ParachuteDrop.
                    // The offset lifts the item above the point.
                    packItem.SpawnMethod = Item.SpawnType.ParachuteDrop;
                }
                GameObject newItem = Instantiate(item, targetPoint.position + heightOffset, targetPoint.rotation);
                if (!App.NetworkManager.OfflineMode) {
                    NetworkServer.Spawn(newItem);
                }
                _spawned[targetPoint] = newItem;
            }
        }
    }

    public void ClearAll() {
        if (_spawned != null) {
            // Online, a network destroy makes clients remove their copies too.
            foreach (KeyValuePair<Transform, GameObject> kv in _spawned) {
                if (kv.Value != null) {
                    if (!App.NetworkManager.OfflineMode) {
                        NetworkServer.Destroy(kv.Value);
                    } else {
                        Destroy(kv.Value);
                    }
                }
            }
            _spawned.Clear();
        }
    }

    private void OnDrawGizmos() {
        foreach (Transform spawner in _spawnPoints) {
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(spawner.position, 2.0f);
        }
    }

}
