/*
 * Lights check marks one per Complete call, raising _step for each and _completed once the last
 * one is lit.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class ObjectiveCheckBox : MonoBehaviour
{
	// Serialized Variables
		[SerializeField] private Image[] _checkBoxes;
		
		[SerializeField] private UnityEvent _completed;
		[SerializeField] private UnityEvent _step;
		
		private int _index;
		
	//Untiy Methods
		
	public void Start()
	{
		foreach(Image image in _checkBoxes)
		{
			image.enabled = false;
		}
	}
	
	//Public Methods
	
	public void Complete()
	{
		if(_index < _checkBoxes.Length)
		{
			_checkBoxes[_index++].enabled = true;
			_step.Invoke();
		}	
		
		// Checked after the increment, so the call that lights the last box raises both events,
		// and later calls raise only _completed.
		if(_index >= _checkBoxes.Length)
			_completed.Invoke();
	}
}
