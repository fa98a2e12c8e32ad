/*
 * Plays a detach sound and destroys its own object once the sound has finished; without an audio
 * source nothing happens and the object stays.
 */
using UnityEngine;


public class NitroAudio : MonoBehaviour
{
    [SerializeField]
    private AudioSource _detachSource;
    private bool _detaching;

    public void DetachNitro()
    {
        if (_detachSource)
        {
            _detachSource.Play();
            _detaching = true;
        }
    }

    private void Update()
    {
        if (_detaching && _detachSource && !_detachSource.isPlaying)
        {
            Destroy(this.gameObject);
        }
    }
}
