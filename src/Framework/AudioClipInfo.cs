using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Framework
{
    /// <summary>
    /// Contains serialized fields to specify an audio clip along with some optional processing options.
    /// </summary>
    [Serializable]
    public class AudioClipInfo
    {
        /// <summary>
        /// The raw clip.
        /// </summary>
        [SerializeField]
        private AudioClip _clip;
        /// <summary>
        /// The mixer to attach the audio clip to.
        /// </summary>
        [SerializeField]
        private AudioMixerGroup _outputAudioMixerGroup;
        /// <summary>
        /// The amount to scale the clip when played.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _volume = 1f;

        /// <summary>
        /// Gets the underlying clip.
        /// </summary>
        /// <value>The underlying clip.</value>
        public AudioClip Clip
        {
            // Replaces only the clip; the volume and mixer group kept by this info stay as they
            // are.
            set { _clip = value; }
            get { return _clip; }
        }

        /// <summary>
        /// Gets how much the clip will be scaled when played.
        /// </summary>
        /// <value>The amount to scale the clip.</value>
        public float Volume
        {
            // Kept in the range 0 to 1 by the inspector slider, and used as given by the helpers
            // that play this info.
            get { return _volume; }
        }

        /// <summary>
        /// Gets the mixer to attach the audio clip to.
        /// </summary>
        /// <value>The mixer to attach the audio clip to.</value>
        public AudioMixerGroup OutputAudioMixerGroup
        {
            // May be null, in which case the helpers that take this info leave the audio source
            // without a mixer group.
            get { return _outputAudioMixerGroup; }
        }
    }
}
