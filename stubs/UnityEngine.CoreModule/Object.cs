// Stands in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject, Resources.
// Objects live in memory; destroyed ones compare equal to null, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int s_NextId;
        static readonly List<WeakReference<Object>> s_All = new List<WeakReference<Object>>();
        internal bool m_Destroyed;
        readonly int m_Id;
        internal string m_Name = "";

        public Object()
        {
            m_Id = ++s_NextId;
            lock (s_All)
            {
                if (s_All.Count % 1024 == 1023) s_All.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                s_All.Add(new WeakReference<Object>(this));
            }
        }

        public string name
        {
            get => this is Component c ? c.gameObject.m_Name : m_Name;
            set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => m_Id;

        internal static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) { bool xn = IsNull(x), yn = IsNull(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Live objects of any kind (scene objects and assets such as textures and materials).
        internal static List<Object> AllLive()
        {
            var r = new List<Object>();
            lock (s_All) foreach (var w in s_All) if (w.TryGetTarget(out var o) && !o.m_Destroyed) r.Add(o);
            return r;
        }

        public static void Destroy(Object obj) { if (!IsNull(obj)) PlayerLoop.QueueDestroy(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            // Unity keeps only root GameObjects, or components on root GameObjects, and warns for
            // any other; this stub instead moves the whole hierarchy under the object's root into
            // the don't-destroy scene.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root;
            root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadHandle);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can clone any Object, such as a ScriptableObject or a material, while here
            // anything that is not a GameObject or a component throws.
            if (src == null) throw new ArgumentException("Instantiate: only GameObjects and components can be cloned here");
            var copy = src.Clone(parent);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        // Live scene objects (components of active GameObjects, active GameObjects); other objects by kind.
        static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return GameObject.s_Scene.Where(g => !g.m_Destroyed && (includeInactive || g.activeInHierarchy));
            if (typeof(Component).IsAssignableFrom(type))
                return GameObject.s_Scene.Where(g => !g.m_Destroyed && (includeInactive || g.activeInHierarchy))
                    .SelectMany(g => g.m_Components).Where(c => !c.m_Destroyed && type.IsInstanceOfType(c));
            return AllLive().Where(type.IsInstanceOfType);
        }

        public static Object FindObjectOfType(Type type) => Live(type, false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Live(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// The sort argument is ignored, so InstanceID order is never applied as Unity applies it;
        /// results come in the order of the scene list.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sort) => Live(type, inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Live(typeof(T), inactive == FindObjectsInactive.Include).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive().Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_Scene = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal int m_SceneHandle;
        Transform m_Transform;
        bool m_ActiveSelf = true;

        public GameObject(string name) : this(name, true) { }
        public GameObject() : this("New Game Object", true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }

        GameObject(string name, bool withTransform)
        {
            m_Name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            s_Scene.Add(this);
            if (withTransform) AddComponent(typeof(Transform));
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(m_SceneHandle);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf) return;
            var before = Hierarchy().Select(g => g.activeInHierarchy).ToList();
            m_ActiveSelf = value;
            var all = Hierarchy();
            for (int i = 0; i < all.Count; i++)
                if (before[i] != all[i].activeInHierarchy) PlayerLoop.ActiveChanged(all[i], !before[i]);
        }

        // This object and every descendant, parents first.
        internal List<GameObject> Hierarchy()
        {
            var r = new List<GameObject> { this };
            for (int i = 0; i < r.Count; i++) foreach (var c in r[i].transform.m_Children) r.Add(c.gameObject);
            return r;
        }

        internal void MoveToScene(int handle) { foreach (var g in Hierarchy()) g.m_SceneHandle = handle; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && m_Transform != null && type != typeof(Transform))
            {
                // A RectTransform replaces the plain Transform and keeps its place in the hierarchy.
                var old = m_Transform;
                var rt = (Transform)PlayerLoop.Construct(type, this);
                rt.CopyFrom(old);
                m_Components[m_Components.IndexOf(old)] = rt;
                m_Transform = rt;
                old.m_Destroyed = true;
                return rt;
            }
            var c = (Component)PlayerLoop.Construct(type, this);
            m_Components.Add(c);
            if (c is Transform t) m_Transform = t;
            if (c is MonoBehaviour mb) PlayerLoop.Added(mb);
            return c;
        }

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && c.GetType().Name == type);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        /// <summary>
        /// Unlike Unity, a name containing '/' is not read as a hierarchy path; it only matches an
        /// object whose name is exactly that string.
        /// </summary>
        public static GameObject Find(string name) => s_Scene.FirstOrDefault(g => !g.m_Destroyed && g.activeInHierarchy && g.m_Name == name);

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the source name, whereas Unity appends "(Clone)"; fields, private and
            // non-serialized ones included, are then copied by reflection as plain values, so a
            // field holding a reference into the source hierarchy still points at the source,
            // while Unity copies serialized fields only and remaps such references to the clone.
            var copy = new GameObject(m_Name, false) { layer = layer, tag = tag, m_ActiveSelf = m_ActiveSelf };
            foreach (var c in m_Components)
            {
                if (c.m_Destroyed) continue;
                var n = (Component)PlayerLoop.Construct(c.GetType(), copy);
                foreach (var f in AllFields(c.GetType()))
                    if (f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Transform) && f.DeclaringType != typeof(MonoBehaviour)) f.SetValue(n, f.GetValue(c));
                copy.m_Components.Add(n);
                if (n is Transform t) { var s = (Transform)c; copy.m_Transform = t; t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale; }
            }
            foreach (var ch in transform.m_Children) ch.gameObject.Clone(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var mb in copy.m_Components.OfType<MonoBehaviour>()) PlayerLoop.Added(mb);
            return copy;
        }

        static IEnumerable<System.Reflection.FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject = PlayerLoop.s_Constructing;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.tag == t;
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) PlayerLoop.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnabled;
        internal int m_Seq;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step(false);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal virtual void CopyFrom(Transform o)
        {
            m_Parent = o.m_Parent; m_Children.Clear(); m_Children.AddRange(o.m_Children);
            foreach (var c in m_Children) c.m_Parent = this;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(o)] = this;
            m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale;
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public int GetSiblingIndex() => m_Parent == null ? gameObject.scene.RootIndex(gameObject) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is, while Unity reorders it among the scene's root
            // objects.
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(Math.Max(0, Math.Min(index, m_Parent.m_Children.Count)), this);
        }
        public IEnumerator GetEnumerator() => m_Children.ToList().GetEnumerator();

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_Children.FirstOrDefault(c => c.gameObject.m_Name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            var before = gameObject.Hierarchy().Select(g => g.activeInHierarchy).ToList();
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) { p.m_Children.Add(this); gameObject.MoveToScene(p.gameObject.m_SceneHandle); }
            if (worldPositionStays) { position = wp; rotation = wr; }
            var all = gameObject.Hierarchy();
            for (int i = 0; i < all.Count; i++)
                if (before[i] != all[i].activeInHierarchy) PlayerLoop.ActiveChanged(all[i], !before[i]);
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.position + m_Parent.rotation * Mul(m_Parent.lossyScale, m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : Div(m_Parent.rotation.Inverse() * (value - m_Parent.position), m_Parent.lossyScale);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : m_Parent.rotation.Inverse() * value;
        }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Mul(m_Parent.lossyScale, m_LocalScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The setter keeps the midpoint of the offsets fixed, whereas Unity keeps the pivot
        /// position fixed, so results differ whenever pivot is not (0.5, 0.5).
        /// </summary>
        public Vector2 sizeDelta { get => offsetMax - offsetMin; set { var c = (offsetMin + offsetMax) * 0.5f; offsetMin = c - value * 0.5f; offsetMax = c + value * 0.5f; } }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }
}
