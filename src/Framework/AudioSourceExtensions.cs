using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Framework
{
    /// <summary>
    /// Provides helper methods to play and instantiate audio sources with support for more advanced audio functionality.
    /// </summary>
    public static class AudioSourceExtensions
    {
        /// <summary>
        /// Plays a one shot audio clip.
        /// </summary>
        /// <param name="clipInfo">The info of the audio clip to play.</param>
        public static void PlayOneShot(this AudioSource source, AudioClipInfo clipInfo)
        {
            // The implicit bool check also catches an audio source that Unity has already
            // destroyed, not just a null reference.
            if (!source || clipInfo == null)
            {
                return;
            }

            // PlayOneShot always plays through the source's own mixer group, so a different group
            // in the info is reported but never applied.
            if (clipInfo.OutputAudioMixerGroup != null && clipInfo.OutputAudioMixerGroup != source.outputAudioMixerGroup)
            {
                Debug.LogWarning("PlayOneShot: Output mixer differs from AudioClipInfo", source);
            }

            // The info's volume scales the clip relative to the source's own volume rather than
            // replacing it.
            source.PlayOneShot(clipInfo.Clip, clipInfo.Volume);
        }

        /// <summary>
        /// Plays a random sound from a collection.
        /// </summary>
        /// <param name="clipsInfos">The collection to choose a clip from.</param>
        public static void PlayOneShot(this AudioSource source, IList<AudioClipInfo> clipsInfos)
        {
            if (clipsInfos == null || clipsInfos.Count == 0)
            {
                return;
            }

            // The int overload of Random.Range excludes the maximum, so the index is always in
            // range; entries may still be null.
            var clipInfo = clipsInfos[Random.Range(0, clipsInfos.Count)];

            PlayOneShot(source, clipInfo);
        }

        /// <summary>
        /// Plays an audio clip based on an info at a given position.
        /// </summary>
        /// <returns>The audio source of the created object.</returns>
        /// <param name="clip">The clip info to play.</param>
        /// <param name="position">The position to play the clip.</param>
        public static AudioSource PlayClipAtPoint(this AudioClipInfo clip, Vector3 position)
        {
            // The clip info must not be null; it is dereferenced without a check.
            return PlayClipAtPoint(clip.Clip, position, clip.Volume, clip.OutputAudioMixerGroup);
        }

        /// <summary>
        /// Plays an audio clip at a given position.
        /// </summary>
        /// <returns>The audio source of the created object.</returns>
        /// <param name="clip">The clip to play.</param>
        /// <param name="position">The position to play the clip.</param>
        /// <param name="volume">The amount to scale the clip.</param>
        /// <param name="group">The mixer to attach the audio clip to.</param>
        public static AudioSource PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f,
            AudioMixerGroup group = null)
        {
            // Each call creates a new game object that owns the source and is removed by the timed
            // Destroy below.
            var obj = new GameObject("One shot audio");

            obj.transform.position = position;

            var source = obj.AddComponent<AudioSource>();

            source.clip = clip;
            // A blend of 1 makes the sound fully 3D, so it fades with distance from the listener.
            source.spatialBlend = 1f;
            source.volume = volume;
            source.outputAudioMixerGroup = group;

            source.Play();

            // The clip must not be null. The lifetime is the clip length times the time scale,
            // with the scale floored at 0.01 so a paused game still gets a positive delay; for
            // example, a 2 second clip at time scale 0.5 gives 1 second.
            Object.Destroy(obj, clip.length * (Time.timeScale >= 0.01f ? Time.timeScale : 0.01f));

            return source;
        }

        /// <summary>
        /// Creates an audio source on a given object to play a given clip.
        /// </summary>
        /// <returns>The audio source.</returns>
        /// <param name="go">The game object to add the source to.</param>
        /// <param name="clip">Info of the clip to play.</param>
        /// <param name="loop">Whether or not the clip should loop.</param>
        public static AudioSource CreateAudioSource(this GameObject go, AudioClipInfo clip, bool loop = false)
        {
            // The clip info must not be null. The returned source is only configured, not started.
            return CreateAudioSource(go, clip.Clip, clip.Volume, clip.OutputAudioMixerGroup, loop);
        }

        /// <summary>
        /// Creates an audio source on a given object to play a given clip.
        /// </summary>
        /// <returns>The audio source.</returns>
        /// <param name="go">The game object to add the clip to.</param>
        /// <param name="clip">The clip to play.</param>
        /// <param name="volume">The amount to scale the clip.</param>
        /// <param name="group">The mixer to attach the audio clip to.</param>
        /// <param name="loop">Whether or not the clip should loop.</param>
        public static AudioSource CreateAudioSource(this GameObject go, AudioClip clip, float volume = 1f,
            AudioMixerGroup group = null, bool loop = false)
        {
            // Adds a new source on each call, so calling again on the same object leaves several
            // sources there.
            var source = go.AddComponent<AudioSource>();

            source.clip = clip;
            source.spatialBlend = 1.0f;
            source.volume = volume;
            source.outputAudioMixerGroup = group;
            source.loop = loop;

            return source;
        }
    }
}
