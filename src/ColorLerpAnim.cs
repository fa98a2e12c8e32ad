/*
 * Blends an Image's colour between two serialized colours, with the blend factor read from a curve
 * at the seconds counted since updates began.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorLerpAnim : MonoBehaviour {

    [SerializeField]
    Color _from;

    [SerializeField]
    Color _to;

    [SerializeField]
    AnimationCurve _curve;

    Image _image;

    float _time;

    void Awake()
    {
        _image = GetComponent<Image>();
    }

    void Update()
    {
		_image.color = Color.Lerp(_from, _to, _curve.Evaluate(_time += Time.deltaTime));
    }
}
