/*
 * Fades the alpha of each renderer on this object or its children whose material has the named
 * color property. It scales the alpha each renderer had when collected by a factor taken from one
 * of three phases: entering, looping and closing. OnEnable picks the first phase, and Update
 * advances a timer normalized to 0..1, moving to the loop when the enable phase ends. Disable or
 * Destroy start the closing phase, which ends by deactivating or destroying the object.
 */
using System.Collections.Generic;
using UnityEngine;
/* Este script Se encarga de Crear un efecto de transparecia de gradual
 * a un objeto que se le haya asociado. El disparador es cuando el ojbeto
 * esta para ser desactivado!
 */
public class AlphaAnimator : MonoBehaviour {
	[System.Serializable]
	public class State{
		public bool enable;
		public AnimationCurve curve;
		public float speed;
		/* Transparencias*/
		[Range(0f, 1f)] public float alpha1;
		[Range(0f, 1f)] public float alpha2;
	}

	[SerializeField] State _onEnable;
	[SerializeField] State _onLoop;
	[SerializeField] State _onDisable;

	[SerializeField] string shaderColorParamName;

	/// <summary>
	/// 0 is the enable phase, 1 the loop and 2 the closing phase; -1 falls to the default case,
	/// which keeps the factor at 1.
	/// </summary>
	int _currentState;
	float _time;

	List<Renderer> renderers = new List<Renderer>();
	/// <summary>
	/// Holds each renderer's alpha at collection time, matched by index to renderers; it stays null
	/// until Start runs.
	/// </summary>
	float[] alphaBkps;

	bool toDestroy;


	// Use this for initialization
	void Start () {
		GetRenderers();
		if(!_onEnable.enable && _onLoop.enable)
			_currentState = 1;
	}

	void GetRenderers(){
		renderers.Clear();
		Renderer thisRenderer = GetComponent<Renderer>();
		if(thisRenderer && thisRenderer.material.HasProperty(shaderColorParamName))
		   renderers.Add(thisRenderer);
		
		Renderer[] childRenderers = GetComponentsInChildren<Renderer>();
		foreach(Renderer r in childRenderers){
			if(r && r.material.HasProperty(shaderColorParamName))
		   	renderers.Add(r);
		}
		alphaBkps = new float[renderers.Count];
		for(int i = 0; i < renderers.Count; i++)
			alphaBkps[i] = renderers[i].material.GetColor(shaderColorParamName).a;
	}

	void OnEnable(){
		if(_onEnable.enable)
			_currentState = 0;
		else if(_onLoop.enable)
			_currentState = 1;
		else
			_currentState = -1;

		_time = 0;
		Update();

		return;
	}

	void OnDisable(){
		_time = 0;
		_currentState = 0;
		SetAlpha(1);
	}

	/// <summary>
	/// Scales the stored alpha rather than the current one, so factors don't compound: a stored 0.8
	/// with factor 0.5 gives 0.4 every frame.
	/// </summary>
	void SetAlpha(float alpha){
		for(int i = 0; i < renderers.Count; i++){
			if(!renderers[i])
				continue;
			Color newColor = renderers[i].material.GetColor(shaderColorParamName);
			renderers[i].material.SetColor(shaderColorParamName, new Color(newColor.r, newColor.g, newColor.b, alphaBkps[i] * alpha));
		}
	}

	// Update is called once per frame
	void Update () {
		// OnEnable runs before Start on first activation, so this skips that call until the
		// renderers and their alphas are gathered.
		if(alphaBkps == null)
			return;

		float alpha = 1;
		switch(_currentState){
		default:
			break;
		case 0:
			float curveVal = _onEnable.curve.Evaluate(Mathf.Clamp01(_time));
			alpha = Mathf.Lerp(_onEnable.alpha1, _onEnable.alpha2, curveVal);
			// Without an enabled loop, the timer keeps growing and the clamp holds the curve at
			// its final value.
			if(_time > 1 && _onLoop.enable){
				_currentState = 1;
				_time = 0;
			}
			else
				_time += _onEnable.speed * Time.deltaTime;
			break;
		case 1:
			curveVal = _onLoop.curve.Evaluate(Mathf.Clamp01(_time));
			alpha = Mathf.Lerp(_onLoop.alpha1, _onLoop.alpha2, curveVal);
			_time += _onLoop.speed * Time.deltaTime;
			if(_time > 1)
				_time = 0;
			if(_time < 0)
				_time = 1;
			break;
		case 2:
			curveVal = _onDisable.curve.Evaluate(Mathf.Clamp01(_time));
			alpha = Mathf.Lerp(_onDisable.alpha1, _onDisable.alpha2, curveVal);
			_time += _onDisable.speed * Time.deltaTime;
			// Deactivating runs OnDisable, which restores the full stored alpha.
			if(_time > 1){
				if(toDestroy)
					Destroy(gameObject);
				else
					gameObject.SetActive(false);
			}
			break;
		}

		SetAlpha(alpha);
	}

	public void Disable(){
		if(_onDisable.enable){
			_currentState = 2;
			_time = 0;
			toDestroy = false;
		}
		else
			gameObject.SetActive(false);
	}

	public void Destroy(){
		if(_onDisable.enable){
			_currentState = 2;
			_time = 0;
			toDestroy = true;
		}
		else
			Destroy(gameObject);
	}
}
