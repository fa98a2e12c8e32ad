// Plays the part of Unity's scene files: a scene is a JSON file in Resources/Scenes/<name>.json listing its objects
// in the engine's ObjectDescription format (name, tag, position, children, components by type name with their fields);
// a field given as {"ref": "Path/To/Object"} references that object of the scene (or its component of the field's type).
// "base": another scene whose objects come first (a mode's battle scene is the battle scene plus the mode's objects); an
// object of the same name replaces the base's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class SceneBuilder
    {
        public const string ScenesFolder = "Scenes";

        /// <summary>Builds the objects of the scene's file, if there is one; returns the root objects. Settings (type name
        /// to JSON fields) are laid over the file's fields before the objects wake.</summary>
        public static List<GameObject> BuildScene(string sceneName, Scene scene, Dictionary<string, string> settings)
        {
            var roots = new List<GameObject>();
            string file = Path.Combine(Resources.Root, ScenesFolder, sceneName + ".json");
            if (!File.Exists(file))
            {
                return roots;
            }
            var docs = new List<JsonDocument>();
            try
            {
                // Every object is built inactive and filled before any of them wakes, as a loaded scene is.
                var pending = new List<KeyValuePair<GameObject, bool>>();
                foreach (JsonElement o in Objects(file, docs))
                {
                    GameObject go = ObjectDescription.Build(o, null, pending, settings);
                    if (scene.IsValid() && scene != SceneManager.GetActiveScene())
                    {
                        SceneManager.MoveGameObjectToScene(go, scene);
                    }
                    roots.Add(go);
                }
                ObjectDescription.ResolveReferences(roots);
                foreach (GameObject go in roots)
                {
                    Engine.AssignPlaceholders(go);
                }
                // Children first, while their roots are still inactive; then the roots in the file's order wake
                // their whole hierarchy.
                foreach (var p in pending.Where(p => p.Key.transform.parent != null))
                {
                    p.Key.SetActive(p.Value);
                }
                foreach (var p in pending.Where(p => p.Key.transform.parent == null))
                {
                    p.Key.SetActive(p.Value);
                }
            }
            finally
            {
                docs.ForEach(d => d.Dispose());
            }
            return roots;
        }

        /// <summary>The scene file's objects after its base scene's, those of the same name replacing the base's.</summary>
        private static List<JsonElement> Objects(string file, List<JsonDocument> docs)
        {
            JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), ObjectDescription.Options);
            docs.Add(doc);
            var objects = new List<JsonElement>();
            if (doc.RootElement.TryGetProperty("base", out JsonElement baseScene))
            {
                objects = Objects(Path.Combine(Path.GetDirectoryName(file), baseScene.GetString() + ".json"), docs);
            }
            foreach (JsonElement o in doc.RootElement.GetProperty("objects").EnumerateArray())
            {
                string name = o.GetProperty("name").GetString();
                int index = objects.FindIndex(b => b.GetProperty("name").GetString() == name);
                if (index >= 0)
                {
                    objects[index] = o;
                }
                else
                {
                    objects.Add(o);
                }
            }
            return objects;
        }

        /// <summary>A component type by its name, as a scene file names it (the game's, then the engine's).</summary>
        public static Type FindType(string name)
        {
            return ObjectDescription.FindComponentType(name);
        }
    }
}
