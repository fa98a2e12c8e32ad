/*
 * Keeps one pooled plane per prefab. At random intervals between _timeRange.x and _timeRange.y
 * seconds, it activates a random idle plane. Each plane's EventFinished hides its parent again and
 * frees the slot, and the live count stops spawning once every plane is out.
 */
using UnityEngine;

public class ScenarioPlanes : MonoBehaviour {
	[SerializeField] GameObject[] _prefabs;
	[SerializeField] Vector2 _timeRange;

	Plane[] _instatiatedPrefabs;

	float _timer;
	float _spawnTime;

	int _livePlanes;

	void Start() {
		_timer = 0f;
		_spawnTime = Random.Range(_timeRange.x, _timeRange.y);

		_instatiatedPrefabs = new Plane[_prefabs.Length];

		for(int i = 0; i < _prefabs.Length; i++) {
			_instatiatedPrefabs[i] = Instantiate(_prefabs[i]).GetComponentInChildren<Plane>();
			_instatiatedPrefabs[i].EventFinished += ReturnedPlane;
			// Each Plane sits on a child object, so the parent is what gets shown and hidden.
			_instatiatedPrefabs[i].transform.parent.gameObject.SetActive(false);
		}
	}

	void Update() {
		if(_timer >= _spawnTime) {
			SpawnPlane();
			_timer = 0f;
			_spawnTime = Random.Range(_timeRange.x, _timeRange.y);
		}

		_timer += Time.deltaTime;
	}

	void SpawnPlane() {
		if(_livePlanes >= _instatiatedPrefabs.Length) {
			return;
		}

		// Example: 3 planes with 1 live gives 2 idle indices to pick from.
		int[] available = new int[_instatiatedPrefabs.Length - _livePlanes];
		int j = 0;
		for(int i = 0; i < _instatiatedPrefabs.Length; i++) {
			if(!_instatiatedPrefabs[i].Alive) {
				available[j] = i;
				j++;
			}
		}

		int randId = Random.Range(0, available.Length);
		var plane = _instatiatedPrefabs[available[randId]];
		plane.transform.parent.gameObject.SetActive(true);

		plane.Spawn();
		_livePlanes++;
	}

	void ReturnedPlane(Plane plane) {
		plane.transform.parent.gameObject.SetActive(false);
		_livePlanes--;
	}
}
