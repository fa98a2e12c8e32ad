/*
 * Holds per-map data assigned in the Inspector and exposes it read-only: the minimap texture, a
 * blurred sprite, the map size, the skid mark material, and the centre and radius of the conquest
 * area.
 */
using UnityEngine;

public class MapInfo : MonoBehaviour {
	[SerializeField] Texture _minimapImage;
	[SerializeField] Sprite _blurredImage;
	[SerializeField] Vector2 _mapSize;
	[SerializeField] Material _skidMarkMaterial;
	[SerializeField] Vector2 _conquestPosition;
	[SerializeField] float _conquestRadius;

	public Material SkidMaterial {
		get {return _skidMarkMaterial;}
	}

	public Texture MinimapImage {
		get {return _minimapImage;}
	}

	public Vector2 MapSize {
		get {return _mapSize;}
	}

	public Vector2 ConquestPosition {
		get {return _conquestPosition;}
	}

	public float ConquestRadius {
		get {return _conquestRadius;}
	}

	public Sprite BlurredImage {
		get {return _blurredImage;}
	}
}
