// Stand-in for the engine's UnityEngine.dll, for building and running the mod here; not the engine.
// The object model: Object (a destroyed one compares equal to null), GameObject and its
// components, the Transform hierarchy, and the MonoBehaviour messages the host's frame loop
// (EngineLoop) sends by method name, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int m_id;
        internal bool m_destroyed;
        internal bool m_pendingDestroy;
        private string m_name = "";

        public Object()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroyed at the end of the current frame (EngineLoop.Frame).</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.m_pendingDestroy) return;
            obj.m_pendingDestroy = true;
            EngineLoop.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        /// <summary>Ends this object: components and children go with a GameObject.</summary>
        internal virtual void DestroyNow()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A GameObject that is not a root marks its root as kept in this stub; Unity applies
            // DontDestroyOnLoad only to root GameObjects (or components on them) and logs a
            // warning otherwise.
            if (go != null) go.transform.root.gameObject.m_keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.Clone(go, parent, worldPositionStays);
            if (original is Component c) return GameObject.Clone(c.gameObject, parent, worldPositionStays).GetComponent(c.GetType());
            Object copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A copy of a non-scene object (mesh, ...): every field copied.</summary>
        internal virtual Object CloneAsset() => FieldCopy(this);

        /// <summary>
        /// A new object of the source's type with its fields copied: every field of the engine's
        /// own types, and the public ones of the mod's and the game's,
        /// as the engine copies them. Fields of Object, Component, Behaviour and MonoBehaviour stay fresh.
        /// </summary>
        internal static Object FieldCopy(Object src)
        {
            var copy = (Object)Activator.CreateInstance(src.GetType(), true);
            for (Type t = src.GetType(); t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies through serialization, so private fields marked SerializeField
                    // are copied, and public fields marked NonSerialized or of types it cannot
                    // serialize stay fresh. This stub copies every public field of the mod's and
                    // game's types as is, sharing any referenced object and cloning arrays only
                    // one level deep, and copies none of their private fields.
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    if (!engine && !f.IsPublic) continue;
                    object v = f.GetValue(src);
                    if (v is Array a) v = a.Clone();
                    f.SetValue(copy, v);
                }
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in s_live)
            {
                if (!(o is T t)) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_keep;
        private Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) ActivationChanged(now);
        }

        /// <summary>Awake and OnEnable on activation, OnDisable on deactivation, down the hierarchy.</summary>
        internal void ActivationChanged(bool now)
        {
            foreach (Component c in m_components.ToArray())
                if (c is Behaviour b) b.ActiveChanged(now);
            foreach (Transform child in m_transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) child.gameObject.ActivationChanged(now);
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            c.name = name;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Adding a Transform gives null silently in this stub; Unity also returns null but
            // logs an error that the component is already added.
            if (type == typeof(Transform)) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.ActiveChanged(true);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.Count > 0 ? l[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (c is T t) results.Add(t);
            foreach (Transform child in go.m_transform.m_children)
                Collect(child.gameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        internal void Detach(Component c) => m_components.Remove(c);

        private bool m_destroying;

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying) return;
            m_destroying = true;
            if (activeInHierarchy)
                foreach (Component c in m_components.ToArray())
                    if (c is Behaviour b && b.m_enabledCalled) b.ActiveChanged(false);
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            m_transform.Unlink();
            m_transform.DestroyNow();
            base.DestroyNow();
        }

        /// <summary>A copy of a GameObject and its hierarchy, with references inside it remapped.</summary>
        internal static GameObject Clone(GameObject src, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) copy.m_transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy) copy.ActivationChanged(true);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.m_activeSelf = src.m_activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            Transform st = src.m_transform, t = go.m_transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[st] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var cc = (Component)FieldCopy(c);
                go.Attach(cc);
                if (cc is Behaviour b) b.enabled = ((Behaviour)c).enabled;
                map[c] = cc;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cg = CloneTree(child.gameObject, map);
                cg.m_transform.SetParent(t, false);
            }
            return go;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type ty = c.GetType(); ty != typeof(Component) && ty != null; ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object to))
                        f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            m_gameObject?.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken, m_started, m_enabledCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy) ActiveChanged(value);
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        /// <summary>The GameObject became active (Awake once, then OnEnable) or inactive (OnDisable).</summary>
        internal void ActiveChanged(bool active)
        {
            if (active)
            {
                if (!m_awoken)
                {
                    m_awoken = true;
                    if (this is MonoBehaviour) EngineLoop.Send(this, "Awake");
                    if (m_destroyed || !isActiveAndEnabled) return;
                }
                if (m_enabled && !m_enabledCalled)
                {
                    m_enabledCalled = true;
                    if (this is MonoBehaviour) EngineLoop.Send(this, "OnEnable");
                }
            }
            else if (m_enabledCalled)
            {
                m_enabledCalled = false;
                if (this is MonoBehaviour) EngineLoop.Send(this, "OnDisable");
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (m_enabledCalled) ActiveChanged(false);
            if (m_awoken && this is MonoBehaviour) EngineLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = m_gameObject == null || m_gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (m_gameObject != null && m_gameObject.activeSelf && wasActive != m_gameObject.activeInHierarchy)
                m_gameObject.ActivationChanged(!wasActive);
        }

        internal void Unlink()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
            set => m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = m_localRotation * Vector3.Scale(m_localScale, v);
            return m_parent != null ? m_parent.TransformVector(local) : local;
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_localRotation * Vector3.Scale(m_localScale, p) + m_localPosition;
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(m_localRotation) * ((m_parent != null ? m_parent.InverseTransformPoint(p) : p) - m_localPosition);
            return new Vector3(Div(q.x, m_localScale.x), Div(q.y, m_localScale.y), Div(q.z, m_localScale.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>Turns by Euler angles about the object's own axes.</summary>
        public void Rotate(Vector3 eulers) => localRotation = m_localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);

        /// <summary>The descendant at a path of child names ("a/b"), or null.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children)
                    if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == p) return true;
            return false;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        /// <summary>
        /// The menu name is dropped in this stub; Unity keeps it for the editor's Add Component
        /// menu.
        /// </summary>
        public AddComponentMenu(string menuName) { }
    }

    public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1 }

    /// <summary>Marks a static method the host runs when the assembly is loaded (EngineLoop.RunInitializers).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is not stored in this stub, so nothing here can tell BeforeSceneLoad from
        /// other timings as Unity does.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}
