using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Base of the modules' settings assets. Each is filled from the data file
    /// Resources/Modules/&lt;type name&gt; shipped with the game.
    /// </summary>
    public class ModuleData : ScriptableObject
    {
        protected static T Load<T>() where T : ModuleData
        {
            string path = "Modules/" + typeof(T).Name;
            var data = CreateInstance<T>();
            data.name = typeof(T).Name;
            var asset = Resources.Load<TextAsset>(path);
            if (asset == null)
            {
                Debug.LogError("Module data not found: " + path);
                return data;
            }
            JsonUtility.FromJsonOverwrite(asset.text, data);
            return data;
        }
    }
}
