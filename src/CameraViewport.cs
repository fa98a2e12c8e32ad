/*
 * Narrows the camera's viewport to the configured width from the left edge, either at the end of
 * the first frame or when LevelEnded is invoked; Reset restores the full screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CameraViewport : MonoBehaviour {
	[SerializeField] float _widthOverride;
	[SerializeField] bool _startOverride;

	[SerializeField]Camera _camera;

	// Use this for initialization
	IEnumerator Start () {
		if(_startOverride){
			yield return new WaitForEndOfFrame();
			SetWidth();
		}
	}

	void OnDestroy () {
	}

	void LevelEnded(){
		SetWidth();
	}

	void SetWidth(){
		_camera.rect = new Rect(0f, 0f, _widthOverride, 1);
	}

	void Reset(){
		 _camera.rect = new Rect(0f, 0f, 1, 1);
	}
}
