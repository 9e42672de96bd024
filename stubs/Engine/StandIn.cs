// Stand-in for the Unity engine: the engine's loop and the host's side of it (StandIn: frames, devices,
// and the renderer's stand-in, which prints the visible text of the active canvases).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>The engine's side: object registry, messages to scripts, destroy queue.</summary>
    internal static class Engine
    {
        internal static bool InFrame;
        private static readonly HashSet<Object> PendingDestroy = new(ReferenceEqualityComparer.Instance);
        internal static readonly List<MonoBehaviour> Scripts = new();  // scripts with messages, by creation order
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        /// <summary>
        /// Only these messages are ever sent, so FixedUpdate and OnGUI, which Unity calls every
        /// physics step or GUI event, never run here.
        /// </summary>
        private static readonly string[] Messages = { "Awake", "OnEnable", "OnDisable", "Start", "Update", "LateUpdate", "OnDestroy", "OnApplicationQuit" };

        internal static MethodInfo Method(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (var b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                m = b.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        internal static void Message(Behaviour b, string name)
        {
            if (b is not MonoBehaviour mb) return;
            var m = Method(mb.GetType(), name);
            if (m == null) return;
            // A Start that returns IEnumerator is only called, so its body never runs, where Unity
            // runs it as a coroutine.
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static object New(Type t)
        {
            var c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (c != null) return c.Invoke(new object[] { IntPtr.Zero });
            return Activator.CreateInstance(t, true);
        }

        internal static IEnumerable<Object> All(Type t) =>
            Object.Live.Where(kv => t.IsInstanceOfType(kv.Key) && !kv.Key.Destroyed).OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();

        internal static IEnumerable<Object> Find(Type t, bool includeInactive) =>
            All(t).Where(o => includeInactive || o switch { GameObject g => g.activeInHierarchy, Component c => c.gameObject != null && c.gameObject.activeInHierarchy, _ => true }).ToList();

        internal static IEnumerable<GameObject> GameObjects() => All(typeof(GameObject)).Cast<GameObject>();

        internal static IEnumerable<Component> InChildren(Transform root, Type t, bool includeInactive)
        {
            var list = new List<Component>();
            void Walk(Transform tr)
            {
                if (!includeInactive && !tr.gameObject.activeInHierarchy) return;
                list.AddRange(tr.gameObject.Components.Where(c => !c.Destroyed && t.IsInstanceOfType(c)));
                foreach (var ch in tr.Children.ToList()) Walk(ch);
            }
            if (root != null) Walk(root);
            return list;
        }

        internal static Component AddComponent(GameObject go, Type t)
        {
            if (t == typeof(Transform)) return go.transform;
            if (NeedsRect(t)) MakeRect(go);
            if (t == typeof(RectTransform)) return go.transform;
            var c = (Component)New(t);
            c.Owner = go;
            go.Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                if (Messages.Any(n => Method(t, n) != null)) Scripts.Add(mb);
                if (go.activeInHierarchy) Wake(mb);
            }
            return c;
        }

        private static bool NeedsRect(Type t) =>
            t == typeof(RectTransform) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) || t == typeof(Canvas);

        private static void MakeRect(GameObject go)
        {
            if (go.transform is RectTransform) return;
            var old = go.transform;
            var rt = new RectTransform { Owner = go, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.Parent = old.Parent;
            if (old.Parent != null) old.Parent.Children[old.Parent.Children.IndexOf(old)] = rt;
            rt.Children.AddRange(old.Children);
            foreach (var ch in rt.Children) ch.Parent = rt;
            go.Components[0] = rt;
            old.Destroyed = true; Object.Live.Remove(old);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.Awoken) { mb.Awoken = true; Message(mb, "Awake"); }
            if (mb.Enabled && !mb.Destroyed && mb.isActiveAndEnabled) Message(mb, "OnEnable");
        }

        internal static void EnableChanged(Behaviour b, bool nowOn)
        {
            if (b is not MonoBehaviour mb) return;
            if (nowOn) Wake(mb);
            else if (mb.Awoken) Message(mb, "OnDisable");
        }

        internal static List<(GameObject, bool)> ActiveStates(GameObject go)
        {
            var l = new List<(GameObject, bool)>();
            void Walk(Transform t) { l.Add((t.gameObject, t.gameObject.activeInHierarchy)); foreach (var c in t.Children) Walk(c); }
            if (go != null && go.Components.Count > 0) Walk(go.transform);
            return l;
        }

        internal static void ActiveChanged(List<(GameObject, bool)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (now == was || go.Destroyed) continue;
                foreach (var c in go.Components.ToList())
                {
                    if (c is not MonoBehaviour mb || mb.Destroyed) continue;
                    if (now) { if (!mb.Awoken || mb.Enabled) Wake(mb); }
                    else if (mb.Awoken && mb.Enabled) Message(mb, "OnDisable");
                }
            }
        }

        internal static void Destroy(Object o, bool immediate)
        {
            if (!Object.Alive(o)) return;
            if (InFrame && !immediate) { PendingDestroy.Add(o); return; }
            switch (o)
            {
                case GameObject go:
                    foreach (var ch in go.transform.Children.ToList()) Destroy(ch.gameObject, true);
                    go.transform.Parent?.Children.RemoveAll(x => ReferenceEquals(x, go.transform));
                    bool active = go.activeInHierarchy;
                    foreach (var c in go.Components.ToList())
                    {
                        if (c is MonoBehaviour mb && mb.Awoken)
                        {
                            if (active && mb.Enabled) Message(mb, "OnDisable");
                            Message(mb, "OnDestroy");
                        }
                        Gone(c);
                    }
                    Gone(go);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour m && m.Awoken)
                    {
                        if (m.isActiveAndEnabled) Message(m, "OnDisable");
                        Message(m, "OnDestroy");
                    }
                    comp.Owner?.Components.Remove(comp);
                    Gone(comp);
                    break;
                default:
                    Gone(o);
                    break;
            }
        }

        private static void Gone(Object o)
        {
            o.Destroyed = true;
            Object.Live.Remove(o);
            if (o is MonoBehaviour mb) Scripts.RemoveAll(x => ReferenceEquals(x, mb));
            if (o is AudioSource s) AudioSource.Playing.Remove(s);
        }

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            InFrame = true;
            try
            {
                StandIn.BeginInput();
                foreach (var s in Scripts.ToList())
                    if (!s.Destroyed && !s.Started && s.Awoken && s.isActiveAndEnabled) { s.Started = true; Message(s, "Start"); }
                foreach (var s in Scripts.ToList())
                {
                    if (s.Destroyed || !s.isActiveAndEnabled) continue;
                    if (!s.Started) { s.Started = true; Message(s, "Start"); }
                    Message(s, "Update");
                }
                foreach (var s in Scripts.ToList())
                    if (!s.Destroyed && s.isActiveAndEnabled && s.Started) Message(s, "LateUpdate");
                AudioSource.Advance(dt);
            }
            finally
            {
                StandIn.EndInput();
                InFrame = false;
                while (PendingDestroy.Count > 0)
                {
                    var list = PendingDestroy.ToList(); PendingDestroy.Clear();
                    foreach (var o in list) Destroy(o, true);
                }
            }
        }

        internal static void Quit()
        {
            foreach (var s in Scripts.ToList())
                if (!s.Destroyed && s.isActiveAndEnabled) Message(s, "OnApplicationQuit");
        }

        internal static void Reset()
        {
            foreach (var go in GameObjects().Where(g => g.transform.Parent == null).ToList()) Destroy(go, true);
            foreach (var o in Object.Live.Keys.ToList()) o.Destroyed = true;
            Object.Live.Clear();
            Scripts.Clear(); PendingDestroy.Clear();
            InFrame = false;
        }
    }

    /// <summary>The host's side of the engine: frames, devices and the renderer's stand-in.</summary>
    public static class StandIn
    {
        /// <summary>Every clip an AudioSource started (Play or PlayOneShot), oldest first.</summary>
        public static readonly List<AudioClip> Played = new();

        private static readonly List<Key> PressNext = new();
        private static readonly List<string> PadNext = new();
        private static readonly Queue<(Key key, bool shift)> Typed = new();
        private static readonly List<ButtonControl> OneFrame = new();
        private static GameObject _pointTo;
        private static bool _clickNext;
        private static int _pointSeq;
        internal static GameObject Pointed;

        public static void Frame(float dt = 1f / 60f) => Engine.Frame(dt);

        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        public static void Quit() => Engine.Quit();

        public static void Reset()
        {
            Engine.Reset();
            Time.timeScale = 1f;   // the clock runs on, as a process's would: the plug-in keeps static timestamps
            Random.Reset();
            PressNext.Clear(); PadNext.Clear(); Typed.Clear(); OneFrame.Clear();
            _pointTo = null; Pointed = null; _clickNext = false; _pointSeq = 0;
            Played.Clear();
            AudioSource.Playing.Clear();
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Gamepad.current = null;
            RenderTexture.active = null;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            SceneManagement.SceneManager.Reset();
            EventSystems.EventSystem.current = null;
        }

        // ---------------------------------------------------------------- devices

        public static void Press(Key key) => PressNext.Add(key);

        public static void Hold(Key key, bool down)
        {
            var b = Keyboard.current[key];
            if (down) b.Down(); else b.Up();
        }

        public static void PressPad(string button) => PadNext.Add(button);

        public static void HoldPad(string button, bool down)
        {
            var b = PadButton(button);
            if (down) b.Down(); else b.Up();
        }

        private static ButtonControl PadButton(string name)
        {
            Gamepad.current ??= new Gamepad();
            return Gamepad.current.Button(name) ?? throw new ArgumentException("No pad button " + name);
        }

        /// <summary>Types text one character a frame, as key presses (Shift held for capitals and symbols).</summary>
        public static void Type(string text)
        {
            const string shifted = ")!@#$%^&*(";
            foreach (char ch in text)
            {
                char lc = char.ToLowerInvariant(ch);
                if (lc >= 'a' && lc <= 'z') Typed.Enqueue((Key.A + (lc - 'a'), char.IsUpper(ch)));
                else if (ch >= '1' && ch <= '9') Typed.Enqueue((Key.Digit1 + (ch - '1'), false));
                else if (ch == '0') Typed.Enqueue((Key.Digit0, false));
                else if (shifted.IndexOf(ch) >= 0) { int d = shifted.IndexOf(ch); Typed.Enqueue((d == 0 ? Key.Digit0 : Key.Digit1 + (d - 1), true)); }
                else
                {
                    var k = ch switch
                    {
                        ' ' => (Key.Space, false), '\n' => (Key.Enter, false), '\b' => (Key.Backspace, false),
                        '-' => (Key.Minus, false), '_' => (Key.Minus, true), '\'' => (Key.Quote, false), '"' => (Key.Quote, true),
                        '.' => (Key.Period, false), '>' => (Key.Period, true), ',' => (Key.Comma, false), '<' => (Key.Comma, true),
                        '/' => (Key.Slash, false), '?' => (Key.Slash, true), ';' => (Key.Semicolon, false), ':' => (Key.Semicolon, true),
                        '=' => (Key.Equals, false), '+' => (Key.Equals, true),
                        _ => (Key.None, false),
                    };
                    if (k.Item1 != Key.None) Typed.Enqueue(k);
                }
            }
        }

        public static bool Tap(string label)
        {
            var go = FindVisible(label);
            if (go == null) return false;
            _pointTo = ControlOf(go);
            _clickNext = true;
            return true;
        }

        /// <summary>Points the mouse at an object (e.g. an unlabelled control) and clicks, as Tap(label) does.</summary>
        public static bool Tap(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return false;
            _pointTo = target;
            _clickNext = true;
            return true;
        }

        /// <summary>
        /// What a tap on a label lands on: going up from the label, the first group that holds exactly one
        /// raycast-target graphic gives that graphic (the control the label belongs to, or the label's own
        /// button); a group holding several means the label stands alone, and the tap lands on the label.
        /// </summary>
        private static GameObject ControlOf(GameObject label)
        {
            for (var t = label.transform; t != null; t = t.parent)
            {
                var targets = t.GetComponentsInChildren<UI.Graphic>().Where(g => g.raycastTarget && g.enabled).Take(2).ToList();
                if (targets.Count == 1) return targets[0].gameObject;
                if (targets.Count > 1) break;
            }
            return label;
        }

        internal static void BeginInput()
        {
            var kb = Keyboard.current;
            if (kb != null)
            {
                foreach (var k in PressNext) { kb[k].Down(); OneFrame.Add(kb[k]); }
                if (Typed.Count > 0)
                {
                    var (k, shift) = Typed.Dequeue();
                    if (shift && !kb[Key.LeftShift].isPressed) { kb[Key.LeftShift].Down(); OneFrame.Add(kb[Key.LeftShift]); }
                    kb[k].Down(); OneFrame.Add(kb[k]);
                }
            }
            PressNext.Clear();
            foreach (var p in PadNext) { var b = PadButton(p); b.Down(); OneFrame.Add(b); }
            PadNext.Clear();
            var mouse = Mouse.current;
            if (mouse != null && _pointTo != null)
            {
                // Each pointing moves the mouse to a new spot, so the plug-in sees the pointer move.
                _pointSeq++;
                mouse.position.Value = new Vector2(200 + _pointSeq * 97 % 1500, 150 + _pointSeq * 61 % 800);
                Pointed = _pointTo;
                _pointTo = null;
                if (_clickNext) { mouse.leftButton.Down(); OneFrame.Add(mouse.leftButton); _clickNext = false; }
            }
        }

        internal static void EndInput()
        {
            foreach (var b in OneFrame) b.Up();
            OneFrame.Clear();
            if (Mouse.current != null) Mouse.current.scroll.Value = Vector2.zero;
        }

        /// <summary>
        /// True when the mouse sits at <paramref name="point"/> and points at rt or something inside it. With no
        /// layout, the one piece of geometry kept is that a rect stretched over its parent (anchors 0..1, not
        /// placed by a layout group) covers the parent, so it holds every point the parent holds.
        /// </summary>
        internal static bool PointerIn(RectTransform rt, Vector2 point)
        {
            var mouse = Mouse.current;
            if (rt == null || rt.Destroyed || mouse == null || Pointed == null || Pointed.Destroyed) return false;
            if (mouse.position.Value != point) return false;
            if (Pointed.transform.IsChildOf(rt)) return true;
            bool stretched = rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one;
            var p = rt.parent as RectTransform;
            if (!stretched || p == null) return false;
            var le = rt.GetComponent<UI.LayoutElement>();
            if (p.GetComponent<UI.LayoutGroup>() != null && (le == null || !le.ignoreLayout)) return false;
            return PointerIn(p, point);
        }

        // ---------------------------------------------------------------- the renderer's stand-in

        private static readonly Regex Tags = new("<[^<>]*>", RegexOptions.Compiled);
        internal static string Strip(string s) => Tags.Replace(s ?? "", "");

        /// <summary>The drawn objects of the active root canvases, in hierarchy order.</summary>
        private static List<GameObject> Drawn()
        {
            var list = new List<GameObject>();
            var canvases = Object.FindObjectsOfType<Canvas>()
                .Where(c => c.enabled && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null))
                .OrderBy(c => c.sortingOrder).ThenBy(c => c.Id);
            void Walk(Transform t)
            {
                var go = t.gameObject;
                if (!go.activeSelf) return;
                var g = go.GetComponent<CanvasGroup>();
                if (g != null && g.alpha <= 0.01f) return;
                var sub = go.GetComponent<Canvas>();
                if (sub != null && !sub.enabled) return;   // a turned-off canvas draws nothing below it
                list.Add(go);
                foreach (var ch in t.Children.ToList()) Walk(ch);
            }
            foreach (var c in canvases) Walk(c.transform);
            return list;
        }

        /// <summary>Visible texts of the active root canvases, in hierarchy order.</summary>
        private static List<(GameObject go, string text)> Visible() =>
            Drawn().SelectMany(go => go.Components.Select(c => c is TMP_Text tt && tt.enabled && tt.color.a > 0.01f ? Strip(tt.text).Trim() : "")
                .Where(s => s.Length > 0).Select(s => (go, s))).ToList();

        /// <summary>The n-th (from 1) drawn object of that name, in screen order; null when there is none.</summary>
        public static GameObject FindDrawn(string name, int n = 1) => Drawn().Where(g => g.name == name).Skip(n - 1).FirstOrDefault();

        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var (_, text) in Visible()) sb.AppendLine(text);
            return sb.ToString();
        }

        public static GameObject FindVisible(string label)
        {
            label = (label ?? "").Trim();
            var v = Visible();
            var exact = v.LastOrDefault(x => string.Equals(x.text, label, StringComparison.OrdinalIgnoreCase));
            if (exact.go != null) return exact.go;
            return v.LastOrDefault(x => x.text.Contains(label, StringComparison.OrdinalIgnoreCase)).go;
        }
    }
}
