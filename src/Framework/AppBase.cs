using System;
using System.Collections;
using AssetSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    /// <summary>
    /// The root of the application: one instance that lives across scenes, changes scenes (with a fade to and from
    /// black and a minimum time on screen) through the asset manager, shows the loading indicator and quits.
    /// </summary>
    public abstract class AppBase<T> : Manager<T> where T : AppBase<T>
    {
        /// <summary>
        /// Mutes all of the game's audio, whatever the player's setting.
        /// </summary>
        [SerializeField]
        private bool _muteAudio;

        /// <summary>
        /// Shown while ShowLoadingIndicator is set.
        /// </summary>
        [SerializeField]
        private GameObject _loadingIndicator;

        [SerializeField]
        private float _fadeDuration = 0.5f;

        private bool _changingScene;
        private bool _quitting;
        private bool _showLoadingIndicator;
        // 1 is a black screen. The app starts black until the first fade from black.
        private float _fadeAlpha = 1f;

        /// <summary>
        /// True while a scene change is in progress (and while quitting); scene requests made then are ignored.
        /// </summary>
        public bool ChangingScene
        {
            get { return _changingScene || _quitting; }
        }

        public bool IsAudioMuted
        {
            get { return _muteAudio; }
        }

        public bool ShowLoadingIndicator
        {
            get { return _showLoadingIndicator; }
            set
            {
                _showLoadingIndicator = value;
                if (_loadingIndicator)
                {
                    _loadingIndicator.SetActive(value);
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            DontDestroyOnLoad(gameObject);
            ShowLoadingIndicator = false;
        }

        protected virtual void OnApplicationQuit()
        {
            _quitting = true;
        }

        /// <summary>
        /// Fades the screen in from the black it starts with.
        /// </summary>
        public void InitialFadeFromBlack()
        {
            StartCoroutine(Fade(0f));
        }

        /// <summary>
        /// Loads a scene: fades out if asked, calls beforeLoad, loads the scene's bundles and the scene, calls loaded,
        /// stays at least minimumDuration seconds (from the start) and then fades in if asked.
        /// </summary>
        public Coroutine LoadSceneAsync(SceneAssetId sceneId, Action loaded, Action beforeLoad, bool additive, bool fadeOut,
            float minimumDuration, bool fadeIn)
        {
            return StartCoroutine(LoadScene(sceneId, loaded, beforeLoad, additive, fadeOut, minimumDuration, fadeIn));
        }

        /// <summary>
        /// Adds a scene to the loaded ones, without a fade; yield the result to wait for it.
        /// </summary>
        public static Coroutine LoadSceneAdditiveAsync(SceneAssetId sceneId)
        {
            return Instance.LoadSceneAsync(sceneId, null, null, true, false, 0f, false);
        }

        /// <summary>
        /// Quits the application, after a fade to black if asked and possible.
        /// </summary>
        public static void Quit(bool fadeOut)
        {
            T instance = Instance;
            if (fadeOut && instance && instance.isActiveAndEnabled)
            {
                instance.StartCoroutine(instance.FadeOutAndQuit());
            }
            else
            {
                Application.Quit();
            }
        }

        private IEnumerator FadeOutAndQuit()
        {
            yield return StartCoroutine(Fade(1f));
            Application.Quit();
        }

        private IEnumerator LoadScene(SceneAssetId sceneId, Action loaded, Action beforeLoad, bool additive, bool fadeOut,
            float minimumDuration, bool fadeIn)
        {
            // Only a scene change, not an added scene, holds back other scene requests.
            if (!additive)
            {
                _changingScene = true;
            }
            try
            {
                float start = Time.realtimeSinceStartup;
                if (fadeOut)
                {
                    yield return StartCoroutine(Fade(1f));
                }
                if (beforeLoad != null)
                {
                    beforeLoad();
                }

                using (AssetManager.BundlesLoadTask bundles = AssetManager.LoadBundlesTask(sceneId))
                {
                    yield return bundles;
                    if (bundles.IsFaulted)
                    {
                        Debug.LogError("Couldn't load the bundles of scene " + sceneId + ": " + bundles.Exception);
                        yield break;
                    }
                    using (SceneLoadTask sceneLoad = bundles.LoadSceneTask(sceneId, additive ? LoadSceneMode.Additive : LoadSceneMode.Single))
                    {
                        yield return sceneLoad;
                        if (sceneLoad == null || sceneLoad.IsFaulted)
                        {
                            Debug.LogError("Couldn't load scene " + sceneId + ": " + (sceneLoad != null ? sceneLoad.Exception : null));
                            yield break;
                        }
                    }
                }

                if (loaded != null)
                {
                    loaded();
                }
                while (Time.realtimeSinceStartup - start < minimumDuration)
                {
                    yield return null;
                }
                if (fadeIn)
                {
                    yield return StartCoroutine(Fade(0f));
                }
            }
            finally
            {
                if (!additive)
                {
                    _changingScene = false;
                }
            }
        }

        private IEnumerator Fade(float targetAlpha)
        {
            float from = _fadeAlpha;
            float time = 0f;
            while (time < _fadeDuration)
            {
                time += Time.unscaledDeltaTime;
                _fadeAlpha = Mathf.Lerp(from, targetAlpha, time / _fadeDuration);
                yield return null;
            }
            _fadeAlpha = targetAlpha;
        }
    }
}
