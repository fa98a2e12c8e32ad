/*
 * Makes a set of images twinkle. Every startInterval seconds, one randomly chosen idle image is
 * switched on. Its alpha then follows the animation curve over its own timer, and once the timer
 * passes the curve's last key the image is switched off and reset. Each image's timer and on/off
 * state are kept in a WorldMapPoint in a dictionary keyed by the image, built in Start from
 * _images.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WorldMapConection : MonoBehaviour {

    [SerializeField] private List<Image> _images;
    [SerializeField] private float startInterval = 0.2f;
    [SerializeField] private AnimationCurve _animationCurve;

    /// <summary>
    /// Add throws if _images lists the same image twice.
    /// </summary>
    private Dictionary<Image, WorldMapPoint> _points;
    private float _globalTimer = 0;

    public class WorldMapPoint
    {
        // timer of image
        public float timer;

        // state of image (if it is active or not)
        public bool state;

        public WorldMapPoint(float t, bool s)
        {
            timer = t;
            state = s;
        }
    }

	// Use this for initialization
	void Start () {
        // Initialize all images as off
        _points = new Dictionary<Image, WorldMapPoint>();
        foreach (Image image in _images)
        {
            _points.Add(image, new WorldMapPoint(0f, false));
        }
	}
	
	// Update is called once per frame
	void Update () {
        _globalTimer += Time.deltaTime;
        // The timer resets to zero instead of subtracting the interval, so at most one image
        // lights per frame and leftover time is dropped.
        if(_globalTimer > startInterval)
        {
            _globalTimer = 0;
            LightUp();
        }

        foreach(KeyValuePair<Image, WorldMapPoint> point in _points)
        {
            if(point.Value.state)
            {
                // Each lit image advances by deltaTime scaled by a random 0.9–1.1, so images fall
                // out of step with each other.
                point.Value.timer += Time.deltaTime + Time.deltaTime * Random.Range(-0.1f, 0.1f);
                point.Key.color = new Color(1, 1, 1, _animationCurve.Evaluate(point.Value.timer));
                // The curve needs at least one key; its last key's time is the length of one
                // twinkle.
                if(point.Value.timer > _animationCurve.keys[_animationCurve.keys.Length-1].time)
                {
                    // Changing the value objects' fields during enumeration is allowed because the
                    // dictionary itself is not modified.
                    TurnOff(point.Key);
                }
            }
        }
    }

    private void LightUp()
    {
        List<Image> offImages = new List<Image>();
        // count all off images
        foreach (KeyValuePair<Image, WorldMapPoint> point in _points)
        {
            if(point.Value.state == false)
            {
                offImages.Add(point.Key);
            }
        }
        // When every image is already lit, nothing new starts.
        if (offImages.Count == 0)
        {
            return;
        }
        // select one random
        int rnd = Random.Range(0, offImages.Count);
        offImages[rnd].enabled = true;
        // The alpha is applied from the curve, starting at timer 0, in the same Update's loop.
        _points[offImages[rnd]].state = true;
    }

    private void TurnOff(Image img)
    {
        img.enabled = false;
        _points[img].state = false;
        _points[img].timer = 0;
    }
}
