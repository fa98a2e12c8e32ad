/*
 * Animates a Text from one integer to another after an optional delay, formatting with group
 * separators and no decimals. FinishCounting stops the animation and shows the final value at
 * once.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;


public class NumberCounter : MonoBehaviour
{
	//Public Accessors
		public Text Text { get { return _text; } }
		
		
	//Serialized Variables	
	
		[SerializeField] private Text _text;
		[SerializeField] private float _time = 0.2f;
		[SerializeField] private float _delay;
	
	// Private Variables	
		
		private string _extra = string.Empty;
		private int _end;
		
	public void StartCounting(int start, int end)
	{
		_text.text = string.Format("{0:N0}", start);
		StartCoroutine(StartCountingCo(start, end));
	}

	public void FinishCounting()
	{
		StopAllCoroutines();
		_text.text = string.Format("{0:N0}", _end) + _extra;
	}
	
	public IEnumerator StartCountingCo(int start, int end)
	{
		float timer = 0;
		// Set before the first yield, so _end is ready as soon as StartCounting returns and
		// FinishCounting can use it.
		_end = end;
		
		while(timer < (_time + _delay))
		{
			timer += Time.deltaTime;

			// Nothing changes during the first _delay seconds. After that, with start 0, end 100
			// and _time 0.2, a timer 0.1 past the delay shows 50.
			if(timer >= _delay)
				_text.text = string.Format("{0:N0}", (int)Mathf.Lerp(start, end, (timer - _delay) / _time));
			
			yield return new WaitForFixedUpdate();
		}		

		_text.text = string.Format("{0:N0}", end);
	}
}
