/*
 * Five seconds after Start, calls Show on the assigned KillCam with the _start and _end transforms
 * and a zero vector.
 */
using UnityEngine;

public class StartKillCam : MonoBehaviour {
    [SerializeField]
    private KillCam _killCam;

    [SerializeField]
    private Transform _start;

    [SerializeField]
    private Transform _end;

    void Start() {
        Invoke("StartKillCame", 5.0f);
    }

    void StartKillCame() {
        _killCam.Show(_start, _end, Vector3.zero);
    }
}
