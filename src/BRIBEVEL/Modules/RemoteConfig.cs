using System;
using System.Collections;
using SimpleJson;
using UnityEngine;
using UnityEngine.Networking;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Settings read by key: the RemoteConfig data file shipped with the game gives the defaults,
    /// then the values fetched from the config server replace them key by key. Each key holds a
    /// JSON value that Get turns into the caller's type; a missing key or an unreadable value gives
    /// the caller's default.
    /// </summary>
    public static class RemoteConfig
    {
        private const string _resourcePath = "RemoteConfig";

        private static JsonObject _values;

        public static event Action Changed;

        /// <summary>
        /// Where the live values are fetched from (a JSON object of keys); empty: the shipped ones only.
        /// </summary>
        public static string ServerUrl { get; set; }

        private static JsonObject Values
        {
            get
            {
                if (_values == null)
                {
                    _values = Load();
                }
                return _values;
            }
        }

        public static T Get<T>(string key, T defaultValue)
        {
            object value;
            if (!Values.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }
            try
            {
                return (T)SimpleJson.SimpleJson.CurrentJsonSerializerStrategy.DeserializeObject(value, typeof(T));
            }
            catch (Exception e)
            {
                Debug.LogWarning("RemoteConfig: bad value for " + key + ": " + e.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// Loads the values once the first scene is up, then tells the listeners; the fetch follows.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Initialize()
        {
            _values = Load();
            if (Changed != null)
            {
                Changed();
            }
            ModulesHost.Instance.StartCoroutine(Fetch());
        }

        private static IEnumerator Fetch()
        {
            // The first frame: the app's settings are in place.
            yield return null;
            if (string.IsNullOrEmpty(ServerUrl))
            {
                yield break;
            }
            using (var request = UnityWebRequest.Get(ServerUrl))
            {
                yield return request.SendWebRequest();
                var fetched = request.isNetworkError || request.responseCode != 200L ? null : SimpleJson.SimpleJson.DeserializeObject(request.downloadHandler.text) as JsonObject;
                if (fetched == null)
                {
                    Debug.LogWarning("RemoteConfig: fetch from " + ServerUrl + " failed (" + request.responseCode + " " + request.error + "); shipped values are used");
                    yield break;
                }
                foreach (var pair in fetched)
                {
                    Values[pair.Key] = pair.Value;
                }
                Debug.Log("RemoteConfig: " + fetched.Count + " keys fetched from " + ServerUrl);
            }
            if (Changed != null)
            {
                Changed();
            }
        }

        private static JsonObject Load()
        {
            var asset = Resources.Load<TextAsset>(_resourcePath);
            if (asset == null)
            {
                Debug.LogWarning("RemoteConfig: no " + _resourcePath + " data file; defaults are used");
                return new JsonObject();
            }
            var values = SimpleJson.SimpleJson.DeserializeObject(asset.text) as JsonObject;
            Debug.Log("RemoteConfig: " + (values == null ? 0 : values.Count) + " keys loaded");
            return values ?? new JsonObject();
        }
    }
}
