// Stand-in for the Unity engine's core (UnityEngine): objects and components, the frame loop with the
// engine's messages, transforms, maths, time, cursor, clipboard, JsonUtility and the capsule check.
// It is not the engine: nothing is drawn, and only what WaveLab and the game stand-ins call is here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        /// <summary>
        /// Equality is not overloaded here, so a destroyed object still compares unequal to null;
        /// in Unity a destroyed object compares equal to null.
        /// </summary>
        internal bool destroyed;
        /// <summary>
        /// Only the name is returned; Unity's Object.ToString adds the type in brackets after the
        /// name.
        /// </summary>
        public override string ToString() => name;
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, t => { t.position = position; t.rotation = rotation; });
        /// <summary>Clones the object, or the component with its whole object and children, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);
        /// <summary>The clone is placed, then made active, and so wakes.</summary>
        private static T Clone<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = Copy(source, parent, map); clone.name = source.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().Where(c => !(c is Transform)))
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
            // The clone is activated even when the original was inactive; Unity's clone keeps the
            // original's active state.
            place?.Invoke(clone.transform); clone.SetActive(true);
            return (T)map[original];
        }
        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = source.layer };
            clone.activeSelf = false; map[source] = clone; map[source.transform] = clone.transform;
            source.transform.CopyTo(clone.transform); clone.transform.SetParent(parent, false);
            // Every field, private and unserialized ones included, is copied shallowly, so lists
            // and arrays are shared with the original. Unity copies only serialized fields and
            // gives the clone its own collections.
            foreach (Component c in source.components) { Component copy = (Component)c.MemberwiseClone(); copy.gameObject = clone; copy.Reset(); clone.components.Add(copy); map[c] = copy; }
            foreach (Transform child in source.transform.children.ToArray()) Copy(child.gameObject, clone.transform, map).activeSelf = child.gameObject.activeSelf;
            return clone;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj != null && !obj.destroyed && !Engine.doomed.Contains(obj)) Engine.doomed.Add(obj); }
    }

    /// <summary>The frame loop: the host calls Step with the frame's length.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType) m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); } catch (TargetInvocationException e) { Console.WriteLine("[engine] " + message + " of " + b.GetType().Name + ": " + e.InnerException); }
        }
        /// <summary>Advances time by dt; sends Start, Update and LateUpdate; then destroys what was marked.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt; Time.realtimeSinceStartupAsDouble += dt;
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour b in live) if (b.Running) { if (!b.started) { b.started = true; Send(b, "Start"); } if (b.Running) Send(b, "Update"); }
            foreach (MonoBehaviour b in live) if (b.Running && b.started) Send(b, "LateUpdate");
            while (doomed.Count > 0) { Object o = doomed[0]; doomed.RemoveAt(0); if (o is GameObject go) Remove(go); else if (o is Component c && !c.destroyed) { c.gameObject.components.Remove(c); Finish(c); } }
        }
        /// <summary>Unloads the scene: every object is destroyed at once.</summary>
        public static void Clear() { foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) Remove(go); doomed.Clear(); }
        private static void Remove(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Transform child in go.transform.children.ToArray()) Remove(child.gameObject);
            go.destroyed = true; foreach (Component c in go.components.ToArray()) Finish(c);
            go.transform.SetParent(null); objects.Remove(go);
        }
        private static void Finish(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour b && b.awake) { behaviours.Remove(b); Send(b, "OnDestroy"); }
        }
        internal static void Wake(GameObject go)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray()) Wake(b);
            foreach (Transform child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) Wake(child.gameObject);
        }
        internal static void Wake(MonoBehaviour b)
        {
            if (b.awake || b.destroyed || !b.gameObject.activeInHierarchy) return;
            b.awake = true; behaviours.Add(b); Send(b, "Awake");
        }
    }

    public sealed class GameObject : Object
    {
        public int layer;
        internal bool activeSelf = true;
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public GameObject(string name, params Type[] types)
        {
            this.name = name; transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; components.Add(transform); Engine.objects.Add(this);
            foreach (Type t in types.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value; if (activeInHierarchy) Engine.Wake(this);
        }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; components.Add(c);
            if (c is MonoBehaviour b) Engine.Wake(b); return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>(); Collect(this, result, includeInactive); return result.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> result, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) return;
            result.AddRange(go.components.OfType<T>()); foreach (Transform child in go.transform.children) Collect(child.gameObject, result, inactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal new object MemberwiseClone() => base.MemberwiseClone();
        internal virtual void Reset() { }
    }

    public class Behaviour : Component { public bool enabled = true; }

    /// <summary>Messages (Awake, Start, Update, LateUpdate, OnDestroy) are found by reflection, private ones too.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal bool Running => !destroyed && enabled && gameObject.activeInHierarchy;
        internal override void Reset() { awake = started = false; }
    }

    public class Transform : Component
    {
        /// <summary>
        /// Position and rotation are kept per object and are not derived from the parent. Moving a
        /// parent here leaves its children where they are, and SetParent ignores
        /// worldPositionStays. In Unity a child's world position follows its parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        private Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent => m_parent;
        public int childCount => children.Count;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.children.Remove(this); m_parent = parent; parent?.children.Add(this);
        }
        public void SetAsLastSibling() { if (m_parent == null) return; m_parent.children.Remove(this); m_parent.children.Add(this); }
        internal virtual void CopyTo(Transform to) { to.position = position; to.rotation = rotation; to.localScale = localScale; }
    }

    /// <summary>Layout values are only stored.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
        internal override void CopyTo(Transform to)
        {
            base.CopyTo(to); RectTransform r = (RectTransform)to;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta; r.offsetMin = offsetMin; r.offsetMax = offsetMax;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => new Vector4();
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360; Vector3 n = axis * (1 / axis.magnitude); float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }
        /// <summary>Rotates v: v + 2w(q×v) + 2q×(q×v).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z), t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }
        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Round(float value) => (float)Math.Round(value, MidpointRounding.ToEven);
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so 1 is left out; Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)random.NextDouble();
        /// <summary>Whole numbers from min up to max, max left out.</summary>
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public static class Time
    {
        /// <summary>
        /// This clock moves only by the dt passed to Engine.Step; Unity's real time follows the
        /// wall clock, whatever the frames do.
        /// </summary>
        public static double realtimeSinceStartupAsDouble;
        public static float deltaTime;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// Both values start the other way round from Unity, where the cursor starts unlocked and
        /// visible.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Input
    {
        /// <summary>The stand-in keeps no input axes, so there is nothing to zero.</summary>
        public static void ResetInputAxes() { }
    }

    /// <summary>The system clipboard, kept in memory.</summary>
    public static class GUIUtility { public static string systemCopyBuffer = ""; }

    /// <summary>Public fields, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields adds public fields to public properties, so properties are written and
        /// read as well, and private fields are not. Unity's JsonUtility takes serializable fields
        /// only, including private ones marked SerializeField, and no properties.
        /// </summary>
        private static JsonSerializerOptions Options(bool pretty) => new JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options(false));
        public static string ToJson(object obj, bool prettyPrint = false) => JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
    }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "", "", "", "static_solid" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    /// <summary>A solid ball placed in the world: what the capsule check tests against.</summary>
    public sealed class SphereCollider : Component { public float radius = 1; }

    public static class Physics
    {
        /// <summary>True when a capsule from start to end with this radius touches a solid on a layer in the mask.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) =>
            Engine.objects.Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0).SelectMany(o => o.components.OfType<SphereCollider>()).Any(s =>
            {
                // The sphere sits at the object's position, and its radius is used as given.
                // Unity's collider also applies its center offset and the transform's scale. In
                // Unity, any collider type on the mask counts, not only spheres.
                Vector3 axis = end - start, p = s.transform.position; float t = Mathf.Clamp(Vector3.Dot(p - start, axis) / axis.sqrMagnitude, 0, 1);
                return (start + axis * t - p).magnitude <= radius + s.radius;
            });
    }

    public sealed class Font : Object { }
    public sealed class Material : Object { }

    public static class Resources
    {
        /// <summary>
        /// Each call makes a new, otherwise empty object for any path. Unity returns its one
        /// built-in asset, and logs an error and gives null for an unknown path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}
