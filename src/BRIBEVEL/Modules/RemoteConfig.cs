using System;
using SimpleJson;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Settings read by key from the RemoteConfig data file shipped with the game. Each key holds
    /// a JSON value that Get turns into the caller's type; a missing key or an unreadable value
    /// gives the caller's default.
    /// </summary>
    public static class RemoteConfig
    {
        private const string _resourcePath = "RemoteConfig";

        private static JsonObject _values;

        public static event Action Changed;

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
        /// Loads the values once the first scene is up, then tells the listeners.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Initialize()
        {
            _values = Load();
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
