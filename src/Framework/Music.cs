using System.Collections;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Manages the music portion of this game.
    /// </summary>
    [AddComponentMenu("Framework/Music")]
    public class Music : AutoCreateManager<Music>
    {
        /// <summary>
        /// The amount to adjust the volume scale to avoid it from being too loud ordinarily.
        /// </summary>
        const float _volumeAdjust = 0.3f;
        /// <summary>
        /// The number of sources to keep on hand, used for crossfading.
        /// </summary>
        static readonly int NumSources = 2;
        /// <summary>
        /// The minimum delay to prevent underruns.
        /// </summary>
        static readonly double MinDelay = 0.25;
        /// <summary>
        /// Audio sources available for playing songs. Each can be changed at any time.
        /// </summary>
        AudioSource[] _sources;
        /// <summary>
        /// Which source, if any, is current playing a song.
        /// </summary>
        int _currentSource;
        /// <summary>
        /// Whether or not the songs are muted.
        /// </summary>
        bool _mute;
        /// <summary>
        /// Whether or not the songs are paused.
        /// </summary>
        bool _pause;
        /// <summary>
        /// The largest volume any song can be played at. The audio sources playing the songs are tuned in proportion
        /// to the audio source's current volume.
        /// </summary>
        float _volume = 1f;

        /// <summary>
        /// Gets or sets the volume scale for the songs. The largest volume any song can be played at. The audio sources
        /// playing the songs are tuned in proportion to the audio source's current volume.
        /// </summary>
        /// <value>The volume.</value>
        public static float Volume
        {
            // Every static accessor goes through Instance, which may create the manager when it is
            // first used.
            get { return Instance.GetVolume(); }
            set { Instance.SetVolume(value); }
        }

        /// <summary>
        /// Gets or sets whether or not the songs are muted.
        /// </summary>
        /// <value>Whether or not the songs are muted.</value>
        public static bool Mute
        {
            get { return Instance.GetMute(); }
            set { Instance.SetMute(value); }
        }

        /// <summary>
        /// Gets or sets whether or not the songs are paused.
        /// </summary>
        /// <value>Whether or not the songs are paused.</value>
        public static bool Pause
        {
            get { return Instance.GetPause(); }
            set { Instance.SetPause(value); }
        }

        /// <summary>
        /// Play the specified clip at its default volume.
        /// </summary>
        /// <param name="clip">The clip to play.</param>
        public static void Play(AudioClip clip)
        {
            Play(clip, 1f, 1f, 0f);
        }

        /// <summary>
        /// Play the specified clip at the specified volume.
        /// </summary>
        /// <param name="clip">The clip to play.</param>
        /// <param name="volume">The volume to play the clip at.</param>
        public static void Play(AudioClip clip, float volume)
        {
            // The 0.3 adjustment is applied once, by the overload this calls.
            Play(clip, volume, 1f, 0f);
        }

        public static void Play(AudioClip clip, float volume, float fadeDuration)
        {
            Play(clip, volume, fadeDuration, 0f);
        }

        public static void Play(AudioClip clip, float volume, float fadeDuration, float delay)
        {
            Instance.PlayInternal(clip, volume * _volumeAdjust, fadeDuration, delay);
        }

        /// <summary>
        /// Play the clip of the given info.
        /// </summary>
        /// <param name="clipInfo">Clip info.</param>
        public static void Play(AudioClipInfo clipInfo)
        {
            // The info's volume is scaled by 0.3 once, by the overload this calls.
            Play(clipInfo.Clip, clipInfo.Volume);
        }

        public static void Play(AudioClipInfo clipInfo, float fadeDuration)
        {
            Play(clipInfo.Clip, clipInfo.Volume, fadeDuration);
        }

        public static void Play(AudioClipInfo clipInfo, float fadeDuration, float delay)
        {
            Play(clipInfo.Clip, clipInfo.Volume, fadeDuration, delay);
        }

        /// <summary>
        /// Stops the current song.
        /// </summary>
        public static void Stop()
        {
            Stop(1f);
        }

        public static void Stop(float fadeDuration)
        {
            Stop(fadeDuration, 0f);
        }

        public static void Stop(float fadeDuration, float delay)
        {
            Instance.StopInternal(fadeDuration, delay);
        }

        /// <summary>
        /// Gets whether or not the songs are paused.
        /// </summary>
        /// <returns>Whether or not the songs are paused.</returns>
        bool GetPause()
        {
            return _pause;
        }

        /// <summary>
        /// Sets whether or not the songs are paused.
        /// </summary>
        /// <param name="pause">Whether or not to play the song.</param>
        void SetPause(bool pause)
        {
            _pause = pause;
            // Resume or pause the song depending on the value, producing a no-op if no song is playing
            if (_pause)
            {
                // Acts only on the current source, so a source that is still fading out keeps
                // playing.
                _sources[_currentSource].Pause();
            }
            else
            {
                // Play restarts the current source immediately, even when it has no clip or was
                // never scheduled.
                _sources[_currentSource].Play();
            }
        }

        /// <summary>
        /// Gets whether or not songs are muted.
        /// </summary>
        /// <returns>Whether or not songs are muted.</returns>
        bool GetMute()
        {
            return _mute;
        }

        /// <summary>
        /// Sets whether or not songs are muted.
        /// </summary>
        /// <param name="mute">Whether or not to play the song muted.</param>
        void SetMute(bool mute)
        {
            // Quickly and easily change the mute state, producing a no-op if no song is playing
            foreach (var source in _sources)
            {
                // Both sources are updated so that a source used later starts with the same mute
                // state.
                source.mute = mute;
            }
            _mute = mute;
        }

        /// <summary>
        /// Gets the volume scale for the songs.
        /// </summary>
        /// <returns>The volume.</returns>
        float GetVolume()
        {
            return _volume;
        }

        /// <summary>
        /// Sets the volume scale for the songs.
        /// </summary>
        /// <param name="volume">The scale of the song's volume.</param>
        void SetVolume(float volume)
        {
            // Guarantee the value is in range
            volume = Mathf.Clamp01(volume);
            // If the sources exist, rescale their volumes to the new value
            if (_sources != null)
            {
                // Calculate the scale of the volume
                var ratio = Mathf.Approximately(_volume, 0f) ? volume : volume / _volume;
                // Apply the scale to all the sources
                foreach (var source in _sources)
                {
                    // If the old scale was zero, change it to the new value immediately
                    if (Mathf.Approximately(source.volume, 0f) && Mathf.Approximately(_volume, 0f))
                    {
                        // Every source was silenced by the zero scale, so it is set to the ratio itself.
                        source.volume = ratio;
                    }
                    // Otherwise, scale the volume
                    else
                    {
                        source.volume *= ratio;
                    }
                }
            }
            // Remember the new volume
            _volume = volume;
        }

        void PlayInternal(AudioClip clip, float volume, double fadeDuration, double delay)
        {
            // Bound the delay to avoid underruns
            if (delay < MinDelay)
            {
                // Every start is scheduled at least 0.25 seconds ahead on the DSP clock so the
                // clip can be loaded before it is due.
                delay = MinDelay;
            }
            // Choose the next source to be the current one (wrapping if needed) and stop it (which is a no-op with
            // existing sources)
            var nextSource = _currentSource >= NumSources - 1 ? 0 : _currentSource + 1;
            // The incoming source starts silent so a fade-in rises from zero.
            _sources[nextSource].volume = 0f;
            _sources[nextSource].Stop();
            // Stop the current source (which is a no-op if there isn't one playing) with specified delay + fade
            StopInternal(fadeDuration, delay);
            // Set the new song
            _sources[nextSource].clip = clip;
            // Play it once the delay is over
            _sources[nextSource].PlayScheduled(AudioSettings.dspTime + delay);
            // Fade the volume appropriately
            if (fadeDuration > 0d)
            {
                // Fade in after the delay
                StartCoroutine(FadeVolumeTo(_sources[nextSource], volume, fadeDuration, delay));
            }
            else
            {
                // Otherwise set the volume immediately
                _sources[nextSource].volume = volume * _volume;
            }
            // Remember the new source for the future
            _currentSource = nextSource;
        }

        void StopInternal(double fadeDuration, double delay)
        {
            // Stop any volume coroutines since this will affect how fast they finish
            StopAllCoroutines();
            // Iterate all sources checking for playing ones to stop
            foreach (var source in _sources)
            {
                // Check if the source is playing
                if (source.isPlaying)
                {
                    // If there is no fade, stop the audio source, clear out the clip for good measure and move on
                    if (fadeDuration == 0d)
                    {
                        source.Stop();
                        source.clip = null;
                        continue;
                    }
                    // Otherwise, check the fade and delay and schedule the fade if possible, the end of the audio
                    // finishing when the fade and delay are over
                    else
                    {
                        // The scheduled end time stops the source on the audio clock even if the
                        // fade coroutine is later cancelled.
                        StartCoroutine(FadeVolumeTo(source, 0f, fadeDuration, delay));
                        source.SetScheduledEndTime(AudioSettings.dspTime + fadeDuration + delay);
                    }
                }
            }
        }

        /// <summary>
        /// Adjusts the song volume to the target over the given duration.
        /// </summary>
        /// <returns>The coroutine timer.</returns>
        /// <param name="source">The audio source to adjust.</param>
        /// <param name="targetVolume">The target volume.</param>
        /// <param name="duration">Duration in seconds to change the volume.</param>
        /// <param name="delay">Delay in seconds to wait before changing the volume.</param>
        IEnumerator FadeVolumeTo(AudioSource source, float targetVolume, double duration, double delay)
        {
            // Take an initial time from the dsp clock for accuracy
            var time = AudioSettings.dspTime;
            // If there is a delay, iterate until it's over
            if (delay > 0.0)
            {
                while (AudioSettings.dspTime - time < delay)
                {
                    // Come back next frame
                    yield return null;
                }
            }
            // Take another initial time after the delay
            time = AudioSettings.dspTime;
            // Cache the initial volume
            var initialVolume = Mathf.Approximately(_volume, 0f) ? 0f : source.volume / _volume;
            // Adjust the volume
            while (AudioSettings.dspTime - time < duration)
            {
                // Calculate the volume linearly
                source.volume = Mathf.Lerp(initialVolume, targetVolume, (float)((AudioSettings.dspTime - time) / duration)) * _volume;
                // Come back next frame
                yield return null;
            }
            // Give the exact target volume
            source.volume = targetVolume * _volume;
            // Automatically stop playing if zero
            if (targetVolume == 0f)
            {
                source.Stop();
                source.clip = null;
            }
        }

        // Create sources on init
        protected override void Awake()
        {
            // The base Awake runs first so the manager is registered before its sources are set
            // up.
            base.Awake();
            _sources = new AudioSource[NumSources];
            for (var i = 0; i < NumSources; ++i)
            {
                _sources[i] = gameObject.AddComponent<AudioSource>();
                // Music bypasses effects and reverb zones so it is heard the same everywhere;
                // priority 0 is the highest, so Unity does not drop it when voices run short.
                _sources[i].bypassEffects = true;
                _sources[i].bypassListenerEffects = true;
                _sources[i].bypassReverbZones = true;
                _sources[i].priority = 0;
                _sources[i].volume = 1f;
                // Songs loop until they are stopped or replaced.
                _sources[i].loop = true;
            }
            // Be loud by default
            SetMute(false);
        }
    }
}
