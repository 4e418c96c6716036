// Stand-in for the Unity engine's scene objects: GameObject, Component, Transform (+RectTransform), Behaviour,
// MonoBehaviour (lifecycle messages, coroutines, Invoke) and Canvas. Plain data-keeping code, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        private Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored here. Unity only accepts layers 0 to 31 and reports an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored and compared here. In Unity, setting a tag that is not defined in
        /// the tag list throws.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool CompareTag(string t) { return tag == t; }
        /// <summary>
        /// This always gives the active scene, whatever scene the object belongs to. Unity gives
        /// the scene that holds the object.
        /// </summary>
        public Scene scene { get { return SceneManager.GetActiveScene(); } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshTree();
        }

        // Re-evaluates Awake/OnEnable/OnDisable for every behaviour in this subtree.
        internal void RefreshTree()
        {
            List<Behaviour> bs = new List<Behaviour>();
            CollectBehaviours(bs);
            foreach (Behaviour b in bs) if (!b.m_Destroyed) b.RefreshActive();
        }
        private void CollectBehaviours(List<Behaviour> bs)
        {
            foreach (Component c in m_Components) if (c is Behaviour b) bs.Add(b);
            foreach (Transform ch in m_Transform.m_Children) ch.m_GameObject.CollectBehaviours(bs);
        }

        internal void DestroyTree()
        {
            List<GameObject> all = new List<GameObject>();
            Collect(all);
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Live) { b.m_Live = false; b.Send(Behaviour.Msg.OnDisable); }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken) mb.Send(Behaviour.Msg.OnDestroy);
                    c.OnDetached();
                    c.MarkDestroyed();
                }
            }
            m_Transform.SetParentRaw(null);
            foreach (GameObject g in all) g.MarkDestroyed();
        }
        private void Collect(List<GameObject> all)
        {
            all.Add(this);
            foreach (Transform ch in m_Transform.m_Children) ch.m_GameObject.Collect(all);
        }

        // ----- components -----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_Transform;
            if (type == typeof(RectTransform))
            {
                if (m_Transform is RectTransform) return m_Transform;
                RectTransform rt = new RectTransform();
                rt.m_GameObject = this;
                m_Transform.MoveTo(rt);
                m_Components[m_Components.IndexOf(m_Transform)] = rt;
                m_Transform.MarkDestroyed();
                m_Transform = rt;
                return rt;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAttached();
            if (c is Behaviour b) b.RefreshActive();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { List<T> l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type) { List<Component> l = new List<Component>(); GetComponents(type, l); return l.ToArray(); }
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) results.Add(c);
        }

        // Children searches skip objects switched off (activeSelf) below and at the searched object, unless includeInactive.
        internal void Down(Type type, bool includeInactive, IList results, bool first)
        {
            if (!includeInactive && !m_ActiveSelf) return;
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) { results.Add(c); if (first) return; }
            foreach (Transform ch in m_Transform.m_Children)
            {
                ch.m_GameObject.Down(type, includeInactive, results, first);
                if (first && results.Count > 0) return;
            }
        }
        internal void Up(Type type, bool includeInactive, IList results, bool first)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                foreach (Component c in g.m_Components)
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) { results.Add(c); if (first) return; }
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { List<object> l = new List<object>(1); Down(typeof(T), includeInactive, l, true); return l.Count > 0 ? (T)l[0] : default(T); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { List<object> l = new List<object>(1); Down(type, includeInactive, l, true); return l.Count > 0 ? (Component)l[0] : null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> l = new List<T>(); Down(typeof(T), includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Down(typeof(T), includeInactive, results, false); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { List<Component> l = new List<Component>(); Down(type, includeInactive, l, false); return l.ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { List<object> l = new List<object>(1); Up(typeof(T), includeInactive, l, true); return l.Count > 0 ? (T)l[0] : default(T); }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive) { List<object> l = new List<object>(1); Up(type, includeInactive, l, true); return l.Count > 0 ? (Component)l[0] : null; }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { List<T> l = new List<T>(); Up(typeof(T), includeInactive, l, false); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); Up(typeof(T), includeInactive, results, false); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) { List<Component> l = new List<Component>(); Up(type, includeInactive, l, false); return l.ToArray(); }

        public void SendMessage(string methodName) { SendMessage(methodName, null); }
        /// <summary>
        /// A MonoBehaviour without the named method is skipped silently here. Unity's default
        /// SendMessage logs an error when no component receives the message.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.m_Destroyed) continue;
                MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // ----- find -----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] parts = name.TrimStart('/').Split('/');
            foreach (Object o in Object.s_live.Values)
            {
                if (!(o is GameObject g) || g.name != parts[0] || !g.activeInHierarchy) continue;
                if (name.StartsWith("/") && (object)g.m_Transform.m_Parent != null) continue;
                if (parts.Length == 1) return g;
                Transform t = g.m_Transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if ((object)t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject?.transform; } }
        public override string name { get { return m_GameObject != null ? m_GameObject.name : base.name; } set { if (m_GameObject != null) m_GameObject.name = value; } }
        public string tag { get { return m_GameObject.tag; } set { m_GameObject.tag = value; } }
        public bool CompareTag(string t) { return m_GameObject.tag == t; }

        // Engine hooks: the component joined / left its GameObject (cameras, lights, colliders keep lists).
        internal virtual void OnAttached() { }
        internal virtual void OnDetached() { }

        internal void DestroyComponent()
        {
            if (this is Behaviour b)
            {
                if (b.m_Live) { b.m_Live = false; b.Send(Behaviour.Msg.OnDisable); }
                if (b is MonoBehaviour mb && mb.m_Awoken) mb.Send(Behaviour.Msg.OnDestroy);
            }
            OnDetached();
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_GameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_GameObject.TryGetComponent(out component); }
        public bool TryGetComponent(Type type, out Component component) { return m_GameObject.TryGetComponent(type, out component); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_GameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_GameObject.GetComponents(type); }
        public void GetComponents(Type type, List<Component> results) { m_GameObject.GetComponents(type, results); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return m_GameObject.GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return m_GameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { m_GameObject.GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_GameObject.GetComponentsInChildren(includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type) { return m_GameObject.GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return m_GameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return m_GameObject.GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive) { return m_GameObject.GetComponentInParent(type, includeInactive); }
        public T[] GetComponentsInParent<T>() { return m_GameObject.GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { m_GameObject.GetComponentsInParent(includeInactive, results); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) { return m_GameObject.GetComponentsInParent(type, includeInactive); }
        public void SendMessage(string methodName) { m_GameObject.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { m_GameObject.SendMessage(methodName, value); }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;
        public bool hasChanged { get; set; }
        // World matrices are cached until any transform anywhere changes (s_version moves on every change).
        internal static int s_version;
        private int m_L2WVersion = -1, m_W2LVersion = -1;
        private Matrix4x4 m_L2W, m_W2L;

        internal Transform() { }
        private void Changed() { hasChanged = true; s_version++; }

        // Hands hierarchy and pose over to a replacement transform (AddComponent<RectTransform>).
        internal void MoveTo(Transform t)
        {
            t.m_LocalPosition = m_LocalPosition; t.m_LocalRotation = m_LocalRotation; t.m_LocalScale = m_LocalScale;
            t.m_Parent = m_Parent;
            if ((object)m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = t;
            foreach (Transform c in m_Children) { c.m_Parent = t; t.m_Children.Add(c); }
            m_Children.Clear(); m_Parent = null;
            Changed();
        }

        internal void SetParentRaw(Transform p)
        {
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if ((object)p != null) p.m_Children.Add(this);
            Changed();
        }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (Object.IsNull(p)) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            if ((object)p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: the new parent is a child of " + name); return; }
            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_LocalScale = (object)p == null ? ws : Div(ws, p.lossyScale);
            }
            if (wasActive != m_GameObject.activeInHierarchy) m_GameObject.RefreshTree();
        }
        internal static Vector3 Div(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; Changed(); } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.normalized; Changed(); } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; Changed(); } }

        public Vector3 position
        {
            get { return (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
            set { localPosition = (object)m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { localRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        // Product of the local scales up the chain (exact without rotated non-uniform parents).
        public Vector3 lossyScale { get { return (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (m_L2WVersion == s_version) return m_L2W;
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                m_L2W = (object)m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
                m_L2WVersion = s_version;
                return m_L2W;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (m_W2LVersion != s_version) { m_W2L = localToWorldMatrix.inverse; m_W2LVersion = s_version; }
                return m_W2L;
            }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public void Translate(Vector3 t) { Translate(t, Space.Self); }
        public void Translate(Vector3 t, Space s) { position += s == Space.World ? t : TransformDirection(t); }
        public void Rotate(Vector3 euler) { Rotate(euler, Space.Self); }
        public void Rotate(Vector3 euler, Space s)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (s == Space.Self) localRotation = m_LocalRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
        public void LookAt(Vector3 target) { LookAt(target, Vector3.up); }
        public void LookAt(Vector3 target, Vector3 worldUp) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        public Transform root { get { Transform t = this; while ((object)t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount { get { return m_Children.Count; } }
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here. Unity throws a
        /// UnityException instead.
        /// </summary>
        public Transform GetChild(int i) { return m_Children[i]; }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; (object)t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { next = c; break; }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// The rect is built from sizeDelta and pivot alone. Unity also uses the anchors and the
        /// parent's rect, so the two agree only when both anchors sit at one point.
        /// </summary>
        public Rect rect { get { return new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y); } }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            // An array with fewer than four elements throws IndexOutOfRangeException here. Unity
            // logs an error and fills nothing.
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public class Behaviour : Component
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, Count }

        private bool m_Enabled = true;
        // Runtime state (not copied by Instantiate).
        internal bool m_Awoken, m_Started, m_Live, m_InLoop;
        internal long m_Seq;
        internal static readonly HashSet<FieldInfo> s_runtimeFields = new HashSet<FieldInfo>();
        static Behaviour()
        {
            foreach (string n in new[] { "m_Awoken", "m_Started", "m_Live", "m_InLoop", "m_Seq" })
                s_runtimeFields.Add(typeof(Behaviour).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic));
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { if (m_Enabled == value) return; m_Enabled = value; if (!m_Destroyed && m_GameObject != null) RefreshActive(); }
        }
        public bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy; } }

        // Awake when first active in the hierarchy, then OnEnable/OnDisable on each switch of enabled-and-active.
        internal void RefreshActive()
        {
            bool active = m_GameObject.activeInHierarchy;
            if (!m_Awoken && active)
            {
                m_Awoken = true;
                OnAwakeInternal();
                Send(Msg.Awake);
                if (m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool want = m_Awoken && m_Enabled && active && !m_Destroyed;
            if (want == m_Live) return;
            m_Live = want;
            Send(want ? Msg.OnEnable : Msg.OnDisable);
        }
        internal virtual void OnAwakeInternal() { }

        internal void Send(Msg m)
        {
            if (!(this is MonoBehaviour)) return;
            MethodInfo mi = EngineLoop.Messages(GetType()).Methods[(int)m];
            if (mi == null) return;
            try { mi.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnAwakeInternal()
        {
            if (EngineLoop.Messages(GetType()).InLoop) EngineLoop.AddToLoop(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return EngineLoop.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            IEnumerator e = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            Coroutine c = StartCoroutine(e);
            c.m_MethodName = methodName;
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && ReferenceEquals(routine.m_Owner, this)) routine.m_Done = true; }
        public void StopCoroutine(IEnumerator routine) { EngineLoop.StopCoroutines(this, c => c.m_Root == routine); }
        public void StopCoroutine(string methodName) { EngineLoop.StopCoroutines(this, c => c.m_MethodName == methodName); }

        public void Invoke(string methodName, float time) { EngineLoop.AddInvoke(this, methodName, time, -1f); }
        public void CancelInvoke() { EngineLoop.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { EngineLoop.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return EngineLoop.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return EngineLoop.IsInvoking(this, methodName); }

        public static void print(object message) { Debug.Log(message); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>
    /// This Canvas only stores renderMode and sortingOrder and draws nothing. Unity's Canvas
    /// renders and sorts the UI beneath it.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}
