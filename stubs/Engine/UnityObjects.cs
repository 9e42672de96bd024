// Stand-in for the Unity engine (UnityEngine): the object model (Object, GameObject, Component, Transform,
// RectTransform, Behaviour, MonoBehaviour, ScriptableObject) and the engine loop's messages to scripts.
// Destroy inside a frame takes effect at the end of that frame (as in the engine); outside a frame at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every engine object gets a rising Id and an entry in Live when it is constructed, and ==
    /// treats a destroyed object as equal to null. A GameObject keeps its Transform as component 0.
    /// SetActive and SetParent take a snapshot of active states from Engine before the change and
    /// pass it back afterwards, and enabled reports any change of isActiveAndEnabled to Engine.
    /// Finding, adding and destroying objects are handed to Engine.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        // Every live engine object, by creation order.
        internal static readonly Dictionary<Object, long> Live = new(ReferenceEqualityComparer.Instance);
        private static long _nextId;
        internal long Id;
        internal bool Destroyed;
        private string _name = "";
        public HideFlags hideFlags;

        public Object() { Id = ++_nextId; Live[this] = Id; }
        public Object(IntPtr pointer) : base(pointer) { Id = ++_nextId; Live[this] = Id; }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public override string ToString() => $"{name} ({GetType().Name})";

        internal static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
        public override int GetHashCode() => Id.GetHashCode();

        public static void Destroy(Object o) => Engine.Destroy(o, false);
        public static void DestroyImmediate(Object o) => Engine.Destroy(o, true);
        /// <summary>
        /// An object anywhere in a hierarchy marks the GameObject at its root, whereas Unity
        /// applies DontDestroyOnLoad only to root GameObjects and components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go != null) go.transform.root.gameObject.KeepOnLoad = true; }

        public static T FindObjectOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
        public static Object FindObjectOfType(Il2CppSystem.Type t) => Engine.Find(t.SystemType, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Il2CppSystem.Type t) => Engine.Find(t.SystemType, false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool ActiveSelf = true;
        internal bool KeepOnLoad;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Components.Add(new Transform { Owner = this }); }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && !Destroyed && (transform.Parent == null || transform.Parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Every object reports the active scene, unlike Unity, where an object reports the scene
        /// it belongs to.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        /// <summary>
        /// A tag that is not defined is simply compared here, while Unity reports an error for it.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (ActiveSelf == value) return;
            var before = Engine.ActiveStates(this);
            ActiveSelf = value;
            Engine.ActiveChanged(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type t) => AddComponent(t.SystemType);
        public Component AddComponent(Type t) => Engine.AddComponent(this, t);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Il2CppSystem.Type t) => GetComponent(t.SystemType);
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c.Destroyed && t.IsInstanceOfType(c));
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var go in Engine.GameObjects())
                    if (go.transform.Parent == null && go.activeInHierarchy && go.name == parts[0])
                    { var t = go.transform.Find(parts[1]); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return Engine.GameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner?.name ?? base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type t) => Owner.GetComponent(t);
        public Component GetComponent(Type t) => Owner.GetComponent(t);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Engine.InChildren(transform, typeof(T), includeInactive).Cast<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.Parent)
                if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(typeof(T)); if (c != null) return (T)(object)c; }
            return default;
        }
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        public Transform parent { get => Parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t.Parent != null) t = t.Parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored: localPosition, localRotation and localScale stay as they
        /// are, so the world pose moves with the new parent. Unity keeps the world pose when it is
        /// true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == Parent) return;
            var before = Engine.ActiveStates(Owner);
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            Engine.ActiveChanged(before);
        }
        public void SetSiblingIndex(int i) { if (Parent == null) return; Parent.Children.Remove(this); Parent.Children.Insert(Math.Clamp(i, 0, Parent.Children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() { if (Parent != null) SetSiblingIndex(Parent.Children.Count); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.Parent) if (t == p) return true; return false; }

        /// <summary>Finds a direct child by name, or a path "a/b/c" of names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.Owner.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get { var p = localPosition; for (var t = Parent; t != null; t = t.Parent) p = t.localRotation * Vector3.Scale(p, t.localScale) + t.localPosition; return p; }
            set
            {
                if (Parent == null) { localPosition = value; return; }
                var pp = Parent.position; var inv = Quaternion.Inverse(Parent.rotation) * (value - pp); var s = Parent.lossyScale;
                localPosition = new Vector3(s.x != 0 ? inv.x / s.x : 0, s.y != 0 ? inv.y / s.y : 0, s.z != 0 ? inv.z / s.z : 0);
            }
        }
        /// <summary>
        /// rotation has no setter here, unlike Unity's Transform.
        /// </summary>
        public Quaternion rotation { get { var r = localRotation; for (var t = Parent; t != null; t = t.Parent) r = t.localRotation * r; return r; } }
        public Vector3 lossyScale { get { var s = localScale; for (var t = Parent; t != null; t = t.Parent) s = Vector3.Scale(s, t.localScale); return s; } }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => rotation * Vector3.Scale(p, lossyScale) + position;
        public Vector3 InverseTransformPoint(Vector3 p) { var v = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale; return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0); }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f);
        public Vector2 anchorMax = new(0.5f, 0.5f);
        public Vector2 pivot = new(0.5f, 0.5f);
        public Vector2 sizeDelta = new(100, 100);
        public Vector2 anchoredPosition;

        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>The rectangle in local space: no layout runs, so its size comes from sizeDelta and the
        /// anchors' share of the parent's size (the screen at the root).</summary>
        public Rect rect
        {
            get
            {
                var ps = Parent is RectTransform pr ? pr.rect.size : new Vector2(Screen.width, Screen.height);
                var size = Vector2.Scale(ps, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class Behaviour : Component
    {
        internal bool Enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => Enabled;
            set
            {
                if (Enabled == value) return;
                bool wasOn = isActiveAndEnabled;
                Enabled = value;
                if (wasOn != isActiveAndEnabled) Engine.EnableChanged(this, !wasOn);
            }
        }
        public bool isActiveAndEnabled => Enabled && Owner != null && Owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Il2CppSystem.Type t) => CreateInstance(t.SystemType);
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Engine.New(t);
    }

    public sealed class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.All(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type t) => Engine.All(t.SystemType).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t) => Engine.All(t).ToArray();
        /// <summary>
        /// This returns the first object of the type from Engine.All whose name equals the path's
        /// last segment, so folders in the path play no part. Unity loads assets by their path
        /// under Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => Engine.All(typeof(T)).Cast<T>().FirstOrDefault(o => o.name == System.IO.Path.GetFileName(path));
        public static Object Load(string path) => Engine.All(typeof(Object)).FirstOrDefault(o => o.name == System.IO.Path.GetFileName(path));
    }

}
