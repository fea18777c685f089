// Plain stand-in for the Unity engine's object model, written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = --s_NextId;
        internal string m_Name = "";
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && m_Destroyed);
        public override int GetHashCode() => m_InstanceID;

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>Deferred to the end of the frame (or after <paramref name="t"/> seconds).</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) StandInPlayerLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) StandInPlayerLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null) go.transform.root.gameObject.m_Scene = SceneManager.s_DontDestroyOnLoad;
        }

        /// <summary>Copies the object; a GameObject is cloned with its whole hierarchy.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)StandInPlayerLoop.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => StandInPlayerLoop.Clone(original, null, false, default, default);

        /// <summary>Live objects on active GameObjects (and live assets such as ScriptableObjects).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        public static T FindObjectOfType<T>() where T : Object { var all = FindObjectsOfType(typeof(T)); return all.Length > 0 ? (T)all[0] : null; }
        public static Object[] FindObjectsOfType(Type type) => StandInPlayerLoop.FindAll(type, false).ToArray();

        internal virtual Object CloneObject() { var copy = (Object)MemberwiseClone(); copy.m_InstanceID = --s_NextId; return copy; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, including those on inactive GameObjects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandInPlayerLoop.FindAll(typeof(T), true).ConvertAll(o => (T)o).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity warns when a ScriptableObject is made with new rather than CreateInstance, but
        /// this stub accepts both and lists the instance as an asset either way.
        /// </summary>
        public ScriptableObject() { StandInPlayerLoop.s_Assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also sends Awake and OnEnable to
        /// the new ScriptableObject, which this stub does not do.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
        internal override Object CloneObject() { var copy = base.CloneObject(); StandInPlayerLoop.s_Assets.Add((ScriptableObject)copy); return copy; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name;
            m_Scene = SceneManager.GetActiveScene();
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
            StandInPlayerLoop.s_GameObjects.Add(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, while Unity reports an error for a layer outside 0..31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene { get { Transform root = m_Transform.root; return root.m_GameObject.m_Scene; } }
        public bool activeSelf => m_ActiveSelf;
        /// <summary>False for a prefab asset (see StandInPlayerLoop.MakePrefab); component searches use <see cref="ActiveChain"/>.</summary>
        public bool activeInHierarchy => ActiveChain && !m_Destroyed && m_Transform.root.m_GameObject.m_Scene.IsValid();
        internal bool ActiveChain => m_ActiveSelf && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.ActiveChain);

        /// <summary>Sends OnEnable (with Awake the first time) or OnDisable down the hierarchy when its active state changes.</summary>
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) StandInPlayerLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Adds the component; on an active GameObject a MonoBehaviour gets Awake then OnEnable at once.</summary>
        public Component AddComponent(Type componentType)
        {
            // RequireComponent and DisallowMultipleComponent are not honoured, unlike in Unity, so
            // no required components are added and duplicates are not refused.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            StandInPlayerLoop.Register(c);
            if (c is MonoBehaviour mb && activeInHierarchy) StandInPlayerLoop.Wake(mb);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_Components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (Component c in m_Components) if (c.GetType().Name == type || c.GetType().FullName == type) return c; return null; }
        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (Component c in m_Components) if (c is T t) results.Add(t); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var list = new List<T>(); Collect(this, includeInactive, list, true); return list.Count > 0 ? list[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); Collect(this, includeInactive, list, false); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results, false); }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.ActiveChain) { T found = t.m_GameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_Transform; t is not null; t = t.m_Parent)
                if (t.m_GameObject.ActiveChain) { Component found = t.m_GameObject.GetComponent(type); if (found is not null) return found; }
            return null;
        }

        static bool Collect<T>(GameObject go, bool includeInactive, List<T> list, bool first)
        {
            if (!includeInactive && !go.ActiveChain) return false;
            foreach (Component c in go.m_Components) if (c is T t) { list.Add(t); if (first) return true; }
            foreach (Transform child in go.m_Transform.m_Children) if (Collect(child.m_GameObject, includeInactive, list, first)) return true;
            return false;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false, where Unity
        /// logs an error.
        /// </summary>
        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => m_GameObject.GetComponentInParent(type);

        /// <summary>Resets per-instance engine state on a clone made by Instantiate.</summary>
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) StandInPlayerLoop.EnabledChanged(mb); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject is not null && m_GameObject.activeInHierarchy;
    }

    /// <summary>Scripts: messages are found by name (any access) and sent by the stand-in player loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>
        /// The coroutine starts even when the GameObject is inactive, while Unity refuses in that
        /// case with an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine is not null) routine.m_Done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine co in m_Coroutines) if (co.m_Root == routine) co.m_Done = true; }

        internal override void OnCloned() { m_Awoken = m_Started = false; m_Coroutines = new List<Coroutine>(); }

        /// <summary>
        /// Only these messages are looked up and sent. Others that Unity sends, such as
        /// OnTriggerEnter, OnCollisionExit or OnApplicationPause, are never called in this stub.
        /// </summary>
        internal enum Message { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnRenderObject, OnDisable, OnDestroy, OnApplicationFocus, OnCollisionEnter }
        static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();

        internal static MethodInfo[] MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out MethodInfo[] found)) return found;
            string[] names = Enum.GetNames(typeof(Message));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // OnApplicationFocus is found only with one bool parameter, and OnCollisionEnter
                // only with one Collision parameter. Unity also calls a parameterless
                // OnCollisionEnter, which this lookup misses.
                Type[] args = i == (int)Message.OnApplicationFocus ? new[] { typeof(bool) } : i == (int)Message.OnCollisionEnter ? new[] { typeof(Collision) } : Type.EmptyTypes;
                for (Type t = type; found[i] is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            }
            return s_Messages[type] = found;
        }
        internal bool Has(Message m) => MessagesOf(GetType())[(int)m] is not null;

        /// <summary>Calls the message if the script defines it and returns its result; an exception is logged, as the engine does.</summary>
        internal object Send(Message m, params object[] args)
        {
            MethodInfo method = MessagesOf(GetType())[(int)m];
            if (method is null) return null;
            try { return method.Invoke(this, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>A running IEnumerator: resumed once a frame after Update, later for WaitForSeconds or a nested routine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        float m_ResumeAt;
        Coroutine m_Waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Root = routine; m_Stack.Push(routine); }

        internal void Step()
        {
            if (m_Done || Time.time < m_ResumeAt || (m_Waiting is not null && !m_Waiting.m_Done)) return;
            m_Waiting = null;
            while (m_Stack.Count > 0)
            {
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_Done = true; return; }
                if (!more) { m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    case WaitForSeconds wait: m_ResumeAt = Time.time + wait.m_Seconds; return;
                    case Coroutine other: m_Waiting = other; return;
                    // Any other yielded value, null included, simply waits for the next Step. A
                    // yield instruction that Unity times differently, such as one for the end of
                    // the frame, is therefore treated here as a one-frame wait.
                    default: return;
                }
            }
            m_Done = true;
        }
    }
}
