/*
 * Plays a chest model's opening animation and sounds, and its drop sound on request.
 */
using System.Collections;
using UnityEngine;

public class ChestOpener : MonoBehaviour
{
	[SerializeField]
	private GameObject _openParticles;
    [SerializeField]
    private AudioSource _openCrateAudio;
    [SerializeField]
    private AudioSource _dropCrateAudio;

    /// <summary>
    /// Returns the coroutine so a caller can yield on it; particles appear 1.44 seconds after the
    /// animation starts.
    /// </summary>
    public Coroutine StartOpening()
	{
		return StartCoroutine(Open());
	}

	private IEnumerator Open()
	{
		Animation anim = GetComponent<Animation>();
		anim.Play();
        PlayOpenCrateAudio();
		yield return new WaitForSeconds(1.44f);
        _openParticles.SetActive(true);
    }

    public void PlayOpenCrateAudio()
    {
        _openCrateAudio.Play();
    }

    public void PlayDropAudio()
    {
        _dropCrateAudio.Play();
    }
}
