// Stand-in for UnityEngine (the engine): Object (with Unity's "fake null"), GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject and the HideFlags/FindObjects enums.
//
// Notes for the other stand-ins (same assembly):
// * Every Object registers itself when constructed. Object.AllLive<T>() enumerates the live (not destroyed)
//   objects of type T in creation order, inactive ones included; it is a snapshot, so destroying while
//   enumerating is fine.
// * Destroy is immediate here (Unity defers it to the end of the frame); afterwards the object == null.
// * A Behaviour's isActiveAndEnabled is true once OnEnable has run (enabled and active in hierarchy).
//   Magic methods (Awake, OnEnable, ...) are only called on MonoBehaviours and ScriptableObjects; built-in
//   Behaviours (Camera, Light, ...) just track their state.
// * Awake runs when the GameObject is first active in hierarchy (at AddComponent if it already is),
//   as in Unity: a component added to an inactive GameObject wakes when it is activated.
// * A GameObject with a RectTransform: new GameObject("name", typeof(RectTransform)), or AddComponent<RectTransform>()
//   on an existing one (both as in Unity); the plain Transform is swapped for a RectTransform that keeps its
//   parent, children and local values.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Gives every engine object an id, null checks in Unity's style and a registry that AllLive
    /// and the finders read. GameObject owns its component list, which always holds its Transform,
    /// and passes activation, component adds and destroys to Lifecycle so that Behaviours get their
    /// callbacks.
    /// </summary>
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int lastId;
        static readonly List<Object> live = new List<Object>();
        static int deadCount;
        readonly int id;
        string m_name = "";
        internal bool destroyed;

        public Object() { id = ++lastId; live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// Equals compares references only, so here a destroyed object is not Equals(null). Unity's
        /// Equals, like its ==, treats a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // The live objects of type T (creation order, inactive included). A snapshot.
        internal static IEnumerable<T> AllLive<T>()
        {
            if (deadCount > 0) { live.RemoveAll(o => o.destroyed); deadCount = 0; }
            var result = new List<T>();
            foreach (Object o in live) if (o is T t) result.Add(t);
            return result;
        }
        // Marks this one object dead (no callbacks).
        internal void MarkDestroyed() { if (!destroyed) { destroyed = true; deadCount++; } }
        // Engine.Reset: forget every object without callbacks.
        internal static void ForgetAll() { foreach (Object o in live) o.destroyed = true; live.Clear(); deadCount = 0; }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else if (obj is ScriptableObject) { Lifecycle.Call(obj, Magic.OnDisable); Lifecycle.Call(obj, Magic.OnDestroy); obj.MarkDestroyed(); }
            else obj.MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            SceneManager.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (T o in AllLive<T>())
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (findObjectsInactive == FindObjectsInactive.Exclude && go != null && !go.activeInHierarchy) continue;
                found.Add(o);
            }
            // AllLive is already in creation (instance id) order, which also serves FindObjectsSortMode.InstanceID.
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        Transform m_transform;
        bool m_active = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.HandleForNewObject();
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            this.components.Add(m_transform);
            if (components != null)
                foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public Scene scene => new Scene(sceneHandle);
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !destroyed && m_active && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Here a destroyed GameObject is ignored. Unity throws MissingReferenceException when
            // SetActive is called on one.
            if (destroyed || m_active == value) return;
            m_active = value;
            Lifecycle.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // Here AddComponent on a destroyed GameObject returns null, where Unity throws
            // MissingReferenceException.
            if (destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) SwapToRectTransform();
                return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
            }
            // This stub never reads RequireComponent or DisallowMultipleComponent. Unity adds the
            // required components first and refuses a second component of a disallowed type.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            components.Add(c);
            if (c is Behaviour b) Lifecycle.Added(b);
            return c;
        }

        void SwapToRectTransform()
        {
            Transform old = m_transform;
            var rt = new RectTransform { m_gameObject = this };
            rt.m_parent = old.m_parent;
            rt.LocalPosition = old.LocalPosition; rt.lrot = old.lrot; rt.lscale = old.lscale;
            if (old.m_parent != null) old.m_parent.children[old.m_parent.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (Transform child in rt.children) child.m_parent = rt;
            components[components.IndexOf(old)] = rt;
            m_transform = rt;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectChildren(m_transform, includeInactive, list);
            return list.ToArray();
        }
        static void CollectChildren<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T x && !c.destroyed) list.Add(x);
            foreach (Transform child in t.children.ToArray()) CollectChildren(child, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) Lifecycle.Removing(b);
            components.Remove(c);
            c.MarkDestroyed();
        }

        // OnDisable for the whole tree first, then OnDestroy, then everything is dead and detached.
        internal void DestroyTree()
        {
            if (destroyed) return;
            var gos = new List<GameObject>();
            Collect(m_transform, gos);
            foreach (GameObject go in gos)
                foreach (Component c in go.components.ToArray()) if (c is Behaviour b) Lifecycle.Disable(b);
            foreach (GameObject go in gos)
                foreach (Component c in go.components.ToArray()) if (c is Behaviour b) Lifecycle.Destroying(b);
            m_transform.m_parent?.children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (GameObject go in gos)
            {
                foreach (Component c in go.components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform child in t.children) Collect(child, into);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool enabledState; // OnEnable has run and OnDisable has not
        internal bool awoken;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; Lifecycle.Refresh(this); }
        }
        public bool isActiveAndEnabled => enabledState && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutines.Start(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, Magic.Awake);
            Lifecycle.Call(so, Magic.OnEnable);
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
