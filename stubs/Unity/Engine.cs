// Stand-in for Unity's engine services (Debug, Time, PlayerPrefs, Input, Application, Resources)
// and plain asset types. Not Unity: written from how the project calls it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Writes to standard output, where Unity sends the message to its console and log file.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds * timeScale;
            time += deltaTime;
            unscaledTime += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = time = unscaledTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    /// <summary>Kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) { return values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static string GetString(string key, string defaultValue = "") { return values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static void SetString(string key, string value) { values[key] = value; }
        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static void DeleteKey(string key) { values.Remove(key); }
        public static void DeleteAll() { values.Clear(); }
    }

    /// <summary>The device's readings, set by the host.</summary>
    public static class Input
    {
        public static Vector3 acceleration { get; set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable here, English by default; Unity's is read-only and reports the device's
        /// language.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    /// <summary>
    /// Only some of Unity's languages, in another order, so their numeric values differ from
    /// Unity's.
    /// </summary>
    public enum SystemLanguage
    {
        English, Russian, German, French, Spanish, Italian, Portuguese, Chinese, Japanese, Korean, Turkish, Unknown
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public class Collider : Component
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable to the new object, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Cloner.InitSerialized(o);
            return o;
        }
    }

    /// <summary>Serves what the host registers, as the editor's asset database would.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>A registered GameObject becomes an asset: out of the scene, never woken.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) MakeAsset(go);
            assets[path] = asset;
        }

        static void MakeAsset(GameObject go)
        {
            go.isAsset = true;
            go.SetActiveSilently(true);
            FrameLoop.objects.Remove(go);
            foreach (Transform child in go.transform) MakeAsset(child.gameObject);
        }

        public static T Load<T>(string path) where T : Object
        {
            return assets.TryGetValue(path, out Object o) ? o as T : null;
        }

        public static T[] LoadAll<T>(string folder) where T : Object
        {
            return assets.Where(p => p.Key.StartsWith(folder + "/")).Select(p => p.Value).OfType<T>().ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height = 8f) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// The limits are dropped; Unity's attribute keeps them in its min and max fields.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type requiredType;

        public RequireComponent(Type requiredType) { this.requiredType = requiredType; }
    }
}
