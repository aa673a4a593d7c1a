// Stand-in for the Unity engine (UnityEngine, UnityEngine.Localization): only the members the save
// module and its host call. Assets are read from one JSON data file instead of Unity's asset files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Destroying a GameObject ends its components, as Unity does.</summary>
        public static void Destroy(Object p_object)
        {
            // Only a GameObject is handled, and it is ended at once, calling OnDestroy right away.
            // Unity defers destruction to the end of the frame, and it also destroys a component
            // passed directly, which this stub ignores.
            if (p_object is GameObject gameObject && GameObject.Live.Remove(gameObject))
            {
                foreach (var component in gameObject.Components.ToList())
                {
                    component.OnDestroy();
                }
            }
        }

        /// <summary>Sees only live GameObjects' components.</summary>
        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.Live.SelectMany(x => x.Components).OfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T p_original) where T : Object
        {
            if (p_original is not GameObject original)
            {
                return (T)p_original.MemberwiseClone();
            }

            var clone = new GameObject(original.name + "(Clone)");
            foreach (var component in original.Components)
            {
                // MemberwiseClone is a shallow copy, so reference fields such as lists stay shared
                // with the original. Unity's Instantiate copies the serialized fields instead.
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                clone.Components.Add(copy);
            }

            return (T)(Object)clone;
        }
    }

    public struct Scene
    {
        public string path;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public Scene scene;

        public GameObject(string p_name)
        {
            name = p_name;
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T p_component)
        {
            p_component = GetComponent<T>();
            return p_component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        protected internal virtual void OnDestroy()
        {
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static class Debug
    {
        public static void Log(object p_message) => Console.Error.WriteLine("[log] " + p_message);
        public static void LogError(object p_message) => Console.Error.WriteLine("[error] " + p_message);
    }

    public static class Application
    {
        public static string version { get; set; } = "1.0.0";
        /// <summary>A setting of the host, so a run never touches the user's real saves.</summary>
        public static string persistentDataPath { get; set; } = "saves";

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        /// <summary>Asks every wantsToQuit handler; quits only when none says no.</summary>
        public static void Quit()
        {
            var handlers = wantsToQuit?.GetInvocationList().Cast<Func<bool>>() ?? Enumerable.Empty<Func<bool>>();
            if (handlers.Select(x => x()).ToList().All(x => x))
            {
                // Only the quitting event is raised and the process keeps running, whereas Unity
                // then closes the player.
                quitting?.Invoke();
            }
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Time
    {
        /// <summary>Set by the host for every frame it ticks.</summary>
        public static float deltaTime { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteAlways : Attribute
    {
    }

    /// <summary>
    /// Stands in for Unity's asset files and its serializer: fills the fields Unity serializes
    /// (public ones and [SerializeField] ones) from JSON, naming other assets by their name.
    /// </summary>
    public static class AssetFile
    {
        /// <summary>
        /// Reads a JSON array of assets, each with its "name", its "type" (assembly-qualified) and
        /// its serialized fields, and returns them by name.
        /// </summary>
        public static Dictionary<string, Object> Load(string p_path)
        {
            var entries = JArray.Parse(File.ReadAllText(p_path)).Cast<JObject>().ToList();
            var assets = new Dictionary<string, Object>();
            foreach (var entry in entries)
            {
                var asset = (Object)Activator.CreateInstance(Type.GetType((string)entry["type"], true), true);
                asset.name = (string)entry["name"];
                assets.Add(asset.name, asset);
            }

            foreach (var entry in entries)
            {
                Fill(assets[(string)entry["name"]], entry.ToString(), assets);
            }

            return assets;
        }

        /// <summary>Fills the serialized fields of an asset or a component, as Unity does.</summary>
        public static void Fill(object p_target, string p_json, IDictionary<string, Object> p_named)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ContractResolver = new SerializedFieldsResolver(),
                Converters = { new NamedObjectConverter(p_named) },
                ObjectCreationHandling = ObjectCreationHandling.Replace
            });
            serializer.Populate(new JsonTextReader(new StringReader(p_json)), p_target);
            (p_target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        private class SerializedFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type p_type)
            {
                var members = new List<MemberInfo>();
                for (var type = p_type; type != null && type != typeof(object); type = type.BaseType)
                {
                    members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.IsPublic || x.IsDefined(typeof(SerializeField))));
                }

                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo p_member, MemberSerialization p_serialization)
            {
                var property = base.CreateProperty(p_member, p_serialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }

        private class NamedObjectConverter : JsonConverter
        {
            private readonly IDictionary<string, Object> _named;

            public NamedObjectConverter(IDictionary<string, Object> p_named) => _named = p_named;

            public override bool CanWrite => false;

            public override bool CanConvert(Type p_type) => typeof(Object).IsAssignableFrom(p_type);

            public override object ReadJson(JsonReader p_reader, Type p_type, object p_existing, JsonSerializer p_serializer) =>
                p_reader.Value is string name ? _named[name] : null;

            public override void WriteJson(JsonWriter p_writer, object p_value, JsonSerializer p_serializer) =>
                throw new NotSupportedException();
        }
    }
}

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        [SerializeField] private string _text;

        /// <summary>
        /// Returns the serialized text as it is. Unity looks the entry up in a string table for the
        /// selected locale.
        /// </summary>
        public string GetLocalizedString() => _text;
    }
}
