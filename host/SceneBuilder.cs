// Plays the part of Unity's scene files: a scene is a JSON file in Resources/Scenes/<name>.json listing its objects,
// each with a name, optional tag, position and children, and its components by type name with their serialized fields.
// A field given as {"ref": "Path/To/Object"} references that object of the scene (or its component of the field's type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                // Every object is built inactive and filled before any of them wakes, as a loaded scene is.
                var pending = new List<KeyValuePair<GameObject, bool>>();
                var references = new List<Action<List<GameObject>>>();
                foreach (JsonElement o in doc.RootElement.GetProperty("objects").EnumerateArray())
                {
                    GameObject go = Build(o, null, pending, settings, references);
                    if (scene.IsValid() && scene != SceneManager.GetActiveScene())
                    {
                        SceneManager.MoveGameObjectToScene(go, scene);
                    }
                    roots.Add(go);
                }
                foreach (var resolve in references)
                {
                    resolve(roots);
                }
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
            return roots;
        }

        private static GameObject Build(JsonElement o, Transform parent, List<KeyValuePair<GameObject, bool>> pending, Dictionary<string, string> settings,
            List<Action<List<GameObject>>> references)
        {
            var go = new GameObject(o.GetProperty("name").GetString());
            go.SetActive(false);
            pending.Add(new KeyValuePair<GameObject, bool>(go, !o.TryGetProperty("active", out JsonElement active) || active.GetBoolean()));
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            if (o.TryGetProperty("tag", out JsonElement tag))
            {
                go.tag = tag.GetString();
            }
            if (o.TryGetProperty("position", out JsonElement position))
            {
                go.transform.position = JsonUtility.FromJson<Vector3>(position.GetRawText());
            }
            if (o.TryGetProperty("components", out JsonElement components))
            {
                foreach (JsonElement c in components.EnumerateArray())
                {
                    Type type = FindType(c.GetProperty("type").GetString());
                    Component component = go.GetComponent(type) ?? go.AddComponent(type);
                    if (c.TryGetProperty("fields", out JsonElement fields))
                    {
                        JsonUtility.FromJsonOverwrite(fields.GetRawText(), component);
                        foreach (JsonProperty field in fields.EnumerateObject())
                        {
                            if (field.Value.ValueKind == JsonValueKind.Object && field.Value.TryGetProperty("ref", out JsonElement path))
                            {
                                references.Add(Reference(component, field.Name, path.GetString()));
                            }
                        }
                    }
                    if (settings != null && settings.TryGetValue(type.Name, out string setting))
                    {
                        JsonUtility.FromJsonOverwrite(setting, component);
                    }
                }
            }
            if (o.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement child in children.EnumerateArray())
                {
                    Build(child, go.transform, pending, settings, references);
                }
            }
            return go;
        }

        /// <summary>Sets the component's field to the scene object at the path (root name, then child names) or to its
        /// component of the field's type.</summary>
        private static Action<List<GameObject>> Reference(Component component, string fieldName, string path)
        {
            return roots =>
            {
                var field = component.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                string[] names = path.Split('/');
                GameObject root = roots.FirstOrDefault(r => r.name == names[0]);
                Transform target = root == null ? null : names.Length == 1 ? root.transform : root.transform.Find(string.Join("/", names.Skip(1)));
                if (field == null || target == null)
                {
                    throw new ArgumentException("scene reference " + component.GetType().Name + "." + fieldName + ": no " + (field == null ? "such field" : "object " + path));
                }
                field.SetValue(component, field.FieldType == typeof(GameObject) ? (object)target.gameObject : target.GetComponent(field.FieldType));
            };
        }

        /// <summary>A component type by its name, as a scene file names it (the game's, then the engine's).</summary>
        public static Type FindType(string name)
        {
            foreach (string candidate in new[] { name, "UnityEngine." + name, "UnityEngine.UI." + name })
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(candidate);
                    if (type != null && typeof(Component).IsAssignableFrom(type))
                    {
                        return type;
                    }
                }
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
                if (type != null)
                {
                    return type;
                }
            }
            throw new ArgumentException("no component type " + name + " in the build");
        }
    }
}
