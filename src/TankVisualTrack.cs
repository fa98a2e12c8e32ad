/*
 * Scrolls the track texture's vertical offset by how far the track moved along its forward axis
 * each frame, ignoring height, scaled by _trackUVRatio and wrapped into 0..1.
 */
using UnityEngine;

public partial class TankVisualTrack : MonoBehaviour {
    private Material _material;

    [SerializeField]
    private float _trackUVRatio = 1;

    [SerializeField]
    private string _mainTexPropertyName = "_MainMap";

	void Awake()
    {
        // Renderer.material gives this renderer its own material instance, so the scrolling
        // affects only this track.
        _material = GetComponent<Renderer>().material;
        _lastPosition = transform.position;
    }

    void Update()
    {
        Vector3 diff = transform.position-_lastPosition;
        diff.y = 0;
        float dot = Vector3.Dot(diff,transform.forward);
        Vector2 offset = _material.GetTextureOffset(_mainTexPropertyName);
        // For example, offset 0.2, forward travel 0.5 and ratio 1 give Repeat(-0.3, 1) = 0.7.
        offset.y = Mathf.Repeat(offset.y-dot*_trackUVRatio,1);
        _material.SetTextureOffset(_mainTexPropertyName,offset);
        _lastPosition = transform.position;
    }
}
