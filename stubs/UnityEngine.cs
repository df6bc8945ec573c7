// Plain stand-in for the Unity engine: objects that compare equal to null once destroyed, game objects
// with components and a transform hierarchy, colliders found by Physics, lights, and the few value
// types and statics that the plugin uses. The host runs a frame with SendMessage("Update").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        private bool _destroyed;
        public string name;

        public int GetInstanceID() { return _id; }

        /// <summary>
        /// Destruction takes effect at once in this stub, unlike Unity, which delays it until after
        /// the current frame's Update.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.OnDestroyed(); }

        internal virtual void OnDestroyed() { _destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a._destroyed, bGone = (object)b == null || b._destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            _components.Add(c);
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component { return _components.OfType<T>().FirstOrDefault(); }

        /// <summary>
        /// A component without the method is skipped silently in this stub, unlike Unity, whose
        /// default SendMessage logs an error when no component receives it.
        /// </summary>
        public void SendMessage(string methodName) { foreach (Component c in _components.ToArray()) c.Send(methodName); }

        internal void Remove(Component c) { _components.Remove(c); }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.Cast<Transform>().ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, true);
            foreach (Component c in _components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; (object)t != null; t = t.parent)
                if (t.GetComponent<T>() is T c) return c;
            return null;
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            if (GetComponent<T>() is T c) return c;
            foreach (Transform child in transform)
                if (child.GetComponentInChildren<T>() is T found) return found;
            return null;
        }

        internal void Send(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Remove(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            if ((object)newParent == null) return;
            newParent._children.Add(this);
            if (!worldPositionStays) position = newParent.position + position;
        }

        public IEnumerator GetEnumerator() { return _children.GetEnumerator(); }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        private void Awake() { s_all.Add(this); }

        public Bounds bounds { get { return new Bounds(transform.position); } }
    }

    public record struct Bounds(Vector3 center);

    public enum QueryTriggerInteraction { Ignore }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The layer mask and trigger setting are ignored and only each collider's position is
            // measured in this stub, unlike Unity, which tests collider shapes and filters by
            // layer.
            return Collider.s_all.Where(c => c != null && Vector3.Distance(c.bounds.center, position) <= radius).ToArray();
        }
    }

    public enum LightType { Point }

    public enum LightShadows { None }

    public class Light : Component
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightShadows shadows;
    }

    public record struct Color(float r, float g, float b);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) { return (int)Math.Round(f); }

        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public static class Time
    {
        /// <summary>
        /// A plain settable field in this stub, unlike Unity's read-only Time.time.
        /// </summary>
        public static float time;
    }

    public static class Random
    {
        /// <summary>
        /// Never reaches 1 in this stub, unlike Unity, whose Random.value includes 1.0.
        /// </summary>
        public static float value { get { return System.Random.Shared.NextSingle(); } }

        public static int Range(int minInclusive, int maxExclusive) { return System.Random.Shared.Next(minInclusive, maxExclusive); }
    }
}
