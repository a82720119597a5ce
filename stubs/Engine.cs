// Stand-in for the Unity engine's object model (UnityEngine): objects that compare equal to null once
// destroyed, the GameObject hierarchy with its components and copies, the frame loop with its
// messages, and the RectTransform geometry of an overlay canvas. Plain C# written from the calls of
// the plugin, the example and the tests; it renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        // A copy keeps the original's local values; a GameObject is copied whole, with its children.
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
            => (T)original.Copy(parent, worldPositionStays);
        /// <summary>
        /// Unlike Unity, which destroys the object after the current Update loop, this stub
        /// destroys it at once, and it then compares equal to null right away.
        /// </summary>
        public static void Destroy(Object obj) => obj?.Kill();
        public static void DestroyImmediate(Object obj) => obj?.Kill();

        internal virtual Object Copy(Transform parent, bool worldPositionStays) => Clone();
        internal Object Clone() => (Object)MemberwiseClone();
        internal virtual void Kill() => destroyed = true;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, changing active state sends no OnEnable or OnDisable here.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Unlike Unity, Awake is sent even when the object is inactive, and Start and OnEnable
            // are never sent.
            Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        // Self first, then the children depth first in sibling order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal override Object Copy(Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(map);
            foreach (var o in map.Values) Remap(o, map);
            copy.transform.SetParent(parent, false);
            if (worldPositionStays) copy.transform.position = transform.position;
            foreach (var c in copy.Tree(true).SelectMany(g => g.components).ToList()) Engine.Send(c, "Awake");
            return copy;
        }

        private GameObject CopyTree(Dictionary<object, object> map)
        {
            // The copy keeps the original's name, whereas Unity appends (Clone) to the name of an
            // instantiated object.
            var copy = (GameObject)Clone();
            map[this] = copy;
            All.Add(copy);
            foreach (var c in components) map[c] = c.Clone();
            foreach (Transform child in transform) child.gameObject.CopyTree(map);
            return copy;
        }

        // Points every reference into the copied tree at its copy. Events keep their persistent
        // listeners (with their state) and drop the ones added at run time.
        private static void Remap(object o, Dictionary<object, object> map)
        {
            object Map(object v) => v != null && map.TryGetValue(v, out var m) ? m : v;
            for (var t = o.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(o);
                    if (v is Events.UnityEventBase e) f.SetValue(o, e.Copy(map));
                    else if (v is Array a && !a.GetType().GetElementType().IsValueType)
                    {
                        var n = (Array)a.Clone();
                        for (int i = 0; i < n.Length; i++) n.SetValue(Map(n.GetValue(i)), i);
                        f.SetValue(o, n);
                    }
                    else if (v is IList l && v.GetType().IsGenericType)
                    {
                        var n = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in l) n.Add(Map(x));
                        f.SetValue(o, n);
                    }
                    else f.SetValue(o, Map(v));
                }
        }

        internal override void Kill()
        {
            if (this == null) return;
            transform.parent?.children.Remove(transform);
            foreach (Transform child in transform) child.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            All.Remove(this);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T c) return c;
            return default;
        }

        internal override void Kill()
        {
            if (this == null) return;
            Engine.Send(this, "OnDestroy");
            if (!(this is Transform)) gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        private protected Vector3 local;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        // No rotation: the parent's position plus its lossy scale times the local position.
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 d = value - parent.position, s = parent.lossyScale;
                localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        // The rectangle in local space, its pivot at the origin.
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        private Rect ParentRect => parent is RectTransform p ? p.rect : default;
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.xMin + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   p.yMin + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public override Vector3 localPosition
        {
            get { var a = AnchorReference + anchoredPosition; return new Vector3(a.x, a.y, local.z); }
            set { anchoredPosition = (Vector2)value - AnchorReference; local.z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            corners[0] = p + Vector3.Scale(s, new Vector3(r.xMin, r.yMin));
            corners[1] = p + Vector3.Scale(s, new Vector3(r.xMin, r.yMax));
            corners[2] = p + Vector3.Scale(s, new Vector3(r.xMax, r.yMax));
            corners[3] = p + Vector3.Scale(s, new Vector3(r.xMax, r.yMin));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    /// <summary>
    /// The camera argument is ignored here, whereas Unity projects through a camera when one is
    /// given.
    /// </summary>
    public static class RectTransformUtility
    {
        // An overlay canvas maps world x, y to screen pixels one to one.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    // Set by the host.
    public static class Screen
    {
        public static int width, height;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A settable field in this stub; in Unity it is read-only and reports the actual device.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>Stand-in only: the engine's frame loop and the messages it sends.</summary>
    public static class Engine
    {
        // One frame: Update on every active and enabled behaviour, then LateUpdate.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            // Unlike Unity, no Start runs before the first Update, and there is no FixedUpdate and
            // no coroutine step.
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in GameObject.All.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                    if (b != null && b.isActiveAndEnabled) Send(b, message);
        }

        // Found by name on the runtime type or its bases, private ones too. An exception is
        // reported and the frame goes on, as in the engine.
        internal static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
    }
}
