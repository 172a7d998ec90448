// Stand-in only: the frame loop that Unity's player runs, with MonoBehaviour's coroutines,
// invokes and messages. The host (tests, the example) calls Step to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class FrameLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary>Raised by Reset, so that the other stand-ins clear their own state.</summary>
        public static event Action onReset;

        /// <summary>
        /// One frame of the given length: time moves, then Start where due, FixedUpdate, Update, due
        /// coroutines and invokes, OnGUI, and the end-of-frame destruction.
        /// </summary>
        public static void Step(float seconds = 0.02f)
        {
            Time.Advance(seconds);
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in behaviours.Where(b => !b.started && b.isActiveAndEnabled))
            {
                b.started = true;
                Messages.Send(b, "Start");
            }
            // FixedUpdate runs exactly once per frame, with the frame's own length in
            // Time.deltaTime, whereas Unity runs it zero or more times per frame on a fixed step
            // and reports Time.fixedDeltaTime there.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (var b in behaviours.Where(b => b.started && b.isActiveAndEnabled))
                    Messages.Send(b, message);
            foreach (var b in behaviours.Where(b => b && b.gameObject.activeInHierarchy))
                b.RunDue();
            // OnGUI is sent once per frame; Unity may send it several times a frame, once for each
            // GUI event such as layout and repaint.
            foreach (var b in behaviours.Where(b => b.started && b.isActiveAndEnabled))
                Messages.Send(b, "OnGUI");
            DestroyPending();
        }

        /// <summary>Runs frames of frameSeconds until seconds of unscaled time have passed.</summary>
        public static void Run(float seconds, float frameSeconds = 0.02f)
        {
            for (float end = Time.unscaledTime + seconds - frameSeconds / 2; Time.unscaledTime < end;) Step(frameSeconds);
        }

        /// <summary>Runs frames until done() holds; false when maxSeconds pass first.</summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds, float frameSeconds = 0.02f)
        {
            for (float end = Time.unscaledTime + maxSeconds; !done(); Step(frameSeconds))
                if (Time.unscaledTime >= end) return false;
            return true;
        }

        /// <summary>A clean world: no objects, time at zero, empty PlayerPrefs and Resources.</summary>
        public static void Reset()
        {
            foreach (var o in objects)
            {
                o.destroyed = true;
                foreach (var c in o.components) c.destroyed = true;
            }
            objects.Clear();
            pendingDestroy.Clear();
            Time.Reset();
            PlayerPrefs.DeleteAll();
            Resources.assets.Clear();
            Random.generator = new System.Random(1);
            Input.acceleration = Vector3.zero;
            Application.systemLanguage = SystemLanguage.English;
            SceneManagement.SceneManager.active = new SceneManagement.Scene();
            onReset?.Invoke();
        }

        static void DestroyPending()
        {
            var pending = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var o in pending.Where(o => o))
            {
                if (o is GameObject go) DestroyObject(go);
                else DestroyComponent((Component)o);
            }
        }

        static void DestroyObject(GameObject go)
        {
            foreach (Transform child in go.transform) DestroyObject(child.gameObject);
            foreach (var c in go.components.ToList()) DestroyComponent(c);
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.gameObject.activeInHierarchy) b.Deactivate();
                Messages.Send(b, "OnDestroy");
            }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        readonly List<Routine> routines = new List<Routine>();
        readonly List<Routine> invokes = new List<Routine>();

        class Routine
        {
            public IEnumerator enumerator;
            public string method;
            public float dueTime;
            public int frame;
        }

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
            }
            if (isActiveAndEnabled) Messages.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (awoken && enabled && !destroyed) Messages.Send(this, "OnDisable");
            routines.Clear();
        }

        /// <summary>Runs the coroutine to its first yield at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Run(routine, null);
        }

        /// <summary>Starts this script's coroutine method of that name.</summary>
        public Coroutine StartCoroutine(string methodName)
        {
            return Run((IEnumerator)Messages.Call(Messages.Find(GetType(), methodName, 0), this, new object[0]), methodName);
        }

        Coroutine Run(IEnumerator routine, string methodName)
        {
            var r = new Routine { enumerator = routine, method = methodName };
            routines.Add(r);
            Advance(r);
            // The returned handle is linked to nothing, unlike Unity's, which StopCoroutine and a
            // yielding coroutine can use to name this coroutine.
            return new Coroutine();
        }

        /// <summary>Stops only the coroutine that was started with this same enumerator.</summary>
        public void StopCoroutine(IEnumerator routine)
        {
            routines.RemoveAll(r => r.enumerator == routine);
        }

        /// <summary>Stops every coroutine that was started by this method name.</summary>
        public void StopCoroutine(string methodName)
        {
            routines.RemoveAll(r => r.method == methodName);
        }

        public void Invoke(string methodName, float time)
        {
            invokes.Add(new Routine { method = methodName, dueTime = Time.time + time, frame = Time.frameCount });
        }

        public void CancelInvoke(string methodName) { invokes.RemoveAll(r => r.method == methodName); }

        void Advance(Routine r)
        {
            if (!r.enumerator.MoveNext())
            {
                routines.Remove(r);
                return;
            }
            r.frame = Time.frameCount;
            // Every yield other than WaitForSeconds, a Coroutine included, resumes on the next
            // frame, where Unity would wait for a yielded coroutine to finish.
            r.dueTime = r.enumerator.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        bool Due(Routine r) { return r.frame < Time.frameCount && r.dueTime <= Time.time; }

        internal void RunDue()
        {
            foreach (var r in routines.Where(Due).ToList())
                if (routines.Contains(r) && gameObject.activeInHierarchy) Advance(r);
            foreach (var r in invokes.Where(Due).ToList())
            {
                invokes.Remove(r);
                if (!destroyed) Messages.Send(this, r.method);
            }
        }
    }

    public sealed class Coroutine
    {
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Finds methods by name, whatever their access, inherited ones included, and calls them.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (!cache.TryGetValue(key, out MethodInfo found))
            {
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethod);
                cache[key] = found;
            }
            return found;
        }

        internal static bool Send(object target, string name, params object[] args)
        {
            args = args.Length == 1 && args[0] == null ? new object[0] : args;
            MethodInfo m = Find(target.GetType(), name, args.Length) ?? (args.Length == 1 ? Find(target.GetType(), name, 0) : null);
            if (m == null) return false;
            Call(m, target, m.GetParameters().Length == 0 ? new object[0] : args);
            return true;
        }

        internal static object Call(MethodInfo m, object target, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // An exception from a script thus rises out of Step and ends the frame, whereas
                // Unity logs it and goes on calling the other scripts.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>What Unity's serializer does for new and copied components.</summary>
    internal static class Cloner
    {
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType))
                        yield return f;
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace != "System" && !(t.Namespace ?? "").StartsWith("System."));
        }

        internal static void InitSerialized(object target)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                Type t = f.FieldType;
                object value = f.GetValue(target);
                if (value == null && t == typeof(string)) f.SetValue(target, "");
                else if (value == null && t.IsArray) f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
                else if (value == null && !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract) f.SetValue(target, value = Activator.CreateInstance(t, true));
                if (value != null && t.IsClass && !t.IsArray && !typeof(Object).IsAssignableFrom(t) && t != typeof(string) && !(value is IList)) InitSerialized(value);
            }
        }

        internal static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            copy.transform.localScale = source.transform.localScale;
            copy.transform.SetParent(parent);
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)cc).isEnabled = b.isEnabled;
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform) CopyHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Copies the serialized fields; references inside the copied hierarchy point at the copies.</summary>
        internal static void CopyFields(Dictionary<object, object> map)
        {
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)).ToList())
                CopyInto(pair.Key, pair.Value, map);
        }

        static void CopyInto(object source, object target, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object copy) ? copy : o;
                case string _: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            if (value.GetType().IsValueType) return value;
            object result = Activator.CreateInstance(value.GetType(), true);
            if (!(value is Events.UnityEventBase)) CopyInto(value, result, map);
            return result;
        }
    }
}
