/*
 * Shows the reward window by activating its own game object.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;


public class TutorialRewardWindow : MonoBehaviour
{
	public void Show ()
    {
        gameObject.SetActive(true);
    }
}
