/*
 * Turns the required box collider into a trigger on Awake, then raises the inspector-assigned
 * enter and exit events as colliders cross it.
 */
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(BoxCollider))]
public class EnterTriggerEvent : MonoBehaviour {
    [SerializeField]
    private Collider _only;

    [SerializeField]
    private UnityEvent _onTriggerEnter;

    [SerializeField]
    private UnityEvent _onTriggerExit;

    void Awake() {
        GetComponent<BoxCollider>().isTrigger = true;
    }

    void OnTriggerEnter(Collider other) {
        // If _only is unassigned, every collider fires the event; otherwise only that exact
        // collider does.
        if (_only == null || (_only != null && _only == other)) {
            _onTriggerEnter.Invoke();
        }
    }

    void OnTriggerExit(Collider other) {
        if (_only == null || (_only != null && _only == other)) {
            _onTriggerExit.Invoke();
        }
    }
}
