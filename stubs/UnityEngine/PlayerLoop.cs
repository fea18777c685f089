// Plain stand-in for the Unity engine's player loop, written from the plug-in's callers; not part of the engine's API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;
using Message = UnityEngine.MonoBehaviour.Message;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's only entry for a host: it advances engine time and sends the Unity messages
    /// (see /work/notes/standin-api.md), feeds input, clicks IMGUI controls, loads scenes and reports contacts.
    /// </summary>
    public static class StandInPlayerLoop
    {
        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();
        internal static readonly List<Camera> s_Cameras = new List<Camera>();
        static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();
        static readonly List<string> s_Presses = new List<string>();
        static int s_NextSceneHandle = 2;

        /// <summary>One engine frame: fixed steps, Start, Update, coroutines, LateUpdate, OnRenderObject, OnGUI, then due destroys.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            RunStarts();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-5f && Time.fixedDeltaTime > 0f)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try { SendAll(Message.FixedUpdate); }
                finally { Time.s_InFixedStep = false; }
            }
            RunStarts();
            SendAll(Message.Update);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Coroutines.Count == 0) continue;
                if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) foreach (Coroutine co in mb.m_Coroutines.ToArray()) co.Step();
                mb.m_Coroutines.RemoveAll(co => co.m_Done);
            }
            SendAll(Message.LateUpdate);
            SendAll(Message.OnRenderObject);
            foreach (Event e in Input.s_Events)
            {
                GuiPass(new Event { type = EventType.Layout }, e);
                GuiPass(e, e);
            }
            var repaint = new Event { type = EventType.Repaint };
            GuiPass(new Event { type = EventType.Layout }, repaint);
            GuiPass(repaint, repaint);
            Event.current = null;
            s_Presses.Clear();
            for (int guard = 0; guard < 100 && s_PendingDestroy.Exists(p => p.due <= Time.s_Time); guard++)
            {
                var due = s_PendingDestroy.FindAll(p => p.due <= Time.s_Time);
                s_PendingDestroy.RemoveAll(p => p.due <= Time.s_Time);
                foreach (var (obj, _) in due) if (obj) DestroyNow(obj);
            }
        }

        /// <summary>Steps frames until <paramref name="seconds"/> of unscaled time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += deltaTime) Step(deltaTime);
        }

        public static void SetKey(KeyCode key, bool held) { if (held) Input.s_Held.Add(key); else Input.s_Held.Remove(key); }
        public static void SetMouseButton(int button, bool held) => SetKey(KeyCode.Mouse0 + button, held);
        /// <summary>Screen pixels, origin bottom-left, as Input.mousePosition reports them.</summary>
        public static void SetMousePosition(Vector3 position) => Input.s_NextMousePosition = position;

        /// <summary>In the next Step's OnGUI, the first GUI/GUILayout Button with this text reports a click once.</summary>
        public static void PressControl(string text) => s_Presses.Add(text);
        internal static bool TakePress(string text)
        {
            if (s_Presses.Count == 0 || text is null || Event.current is null || Event.current.type == EventType.Layout) return false;
            return s_Presses.Remove(text);
        }

        /// <summary>Sets Application.isFocused and sends OnApplicationFocus(focused) to every live enabled script.</summary>
        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray()) if (mb.isActiveAndEnabled) mb.Send(Message.OnApplicationFocus, focused);
        }

        /// <summary>Destroys every object not marked DontDestroyOnLoad and makes a new active scene with that name.</summary>
        public static void LoadScene(string name)
        {
            // The old scene's objects are destroyed and the new scene is made active within this
            // call, whereas Unity's SceneManager.LoadScene finishes a load only in the next frame.
            Scene previous = SceneManager.s_Active;
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null && go.m_Scene.IsValid() && go.m_Scene != SceneManager.s_DontDestroyOnLoad) DestroyNow(go);
            SceneManager.SetActive(new Scene(s_NextSceneHandle++, name), previous);
        }

        /// <summary>
        /// Stands in for the physics engine reporting a contact: OnCollisionEnter on a's GameObject (and its
        /// attached rigidbody's) with a Collision describing b, and the mirrored one on b's side.
        /// </summary>
        public static void Collide(Collider a, Collider b, Vector3 relativeVelocity, Vector3 point, Vector3 normal)
        {
            float ma = a.attachedRigidbody ? a.attachedRigidbody.mass : 0f, mb = b.attachedRigidbody ? b.attachedRigidbody.mass : 0f;
            float mass = ma > 0f && mb > 0f ? ma * mb / (ma + mb) : Math.Max(ma, mb);
            Vector3 impulse = normal * (Math.Abs(Vector3.Dot(relativeVelocity, normal)) * mass);
            // Only OnCollisionEnter is sent, even when a or b is a trigger, whereas Unity's
            // physics sends OnTriggerEnter for triggers and follows contacts with OnCollisionStay
            // and OnCollisionExit.
            SendCollision(a, new Collision(b, a, relativeVelocity, impulse, point, normal));
            SendCollision(b, new Collision(a, b, -relativeVelocity, -impulse, point, -normal));
        }
        static void SendCollision(Collider self, Collision collision)
        {
            var targets = new List<GameObject> { self.gameObject };
            Rigidbody body = self.attachedRigidbody;
            if (body && body.gameObject != self.gameObject) targets.Add(body.gameObject);
            foreach (GameObject go in targets)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour script && !script.m_Destroyed && go.activeInHierarchy) script.Send(Message.OnCollisionEnter, collision);
        }

        /// <summary>
        /// Takes a root GameObject out of every scene, as a prefab asset: its scene is invalid and it is not active in
        /// the hierarchy (no messages, no physics, not found by FindObjectsOfType), while Resources.FindObjectsOfTypeAll,
        /// GetComponent* and Instantiate (whose clone lands in the active scene) still see it. Scene loads keep it.
        /// </summary>
        public static void MakePrefab(GameObject root)
        {
            bool was = root.activeInHierarchy;
            root.m_Scene = default;
            if (was) ActiveChanged(root, false);
        }

        /// <summary>For tests: destroys every object now (persistent ones and assets too if asked), clears input, focus and presses; time runs on.</summary>
        public static void Reset(bool includePersistent = false)
        {
            s_PendingDestroy.Clear();
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null && (includePersistent || (go.m_Scene.IsValid() && go.m_Scene != SceneManager.s_DontDestroyOnLoad))) DestroyNow(go);
            if (includePersistent) foreach (ScriptableObject asset in s_Assets.ToArray()) DestroyNow(asset);
            Physics.Forget();
            Input.Clear();
            Application.isFocused = true;
            s_Presses.Clear();
        }

        // ---- engine internals used by the object model ----

        static void SendAll(Message m)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (mb.m_Started && mb.isActiveAndEnabled) mb.Send(m);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled) { mb.m_Started = true; if (mb.Send(Message.Start) is IEnumerator routine) mb.StartCoroutine(routine); }
        }

        static void GuiPass(Event pass, Event input)
        {
            pass.CopyInput(input);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Started || !mb.isActiveAndEnabled || !mb.Has(Message.OnGUI)) continue;
                Event.current = pass;
                mb.Send(Message.OnGUI);
            }
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            else if (c is Collider col) Physics.s_Colliders.Add(col);
            else if (c is Camera cam) s_Cameras.Add(cam);
        }
        static void Unregister(Component c)
        {
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb) { s_Behaviours.Remove(mb); mb.m_Coroutines.Clear(); }
            else if (c is Collider col) Physics.s_Colliders.Remove(col);
            else if (c is Camera cam) s_Cameras.Remove(cam);
        }

        /// <summary>Awake the first time, then OnEnable if enabled.</summary>
        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_Awoken) { mb.m_Awoken = true; mb.Send(Message.Awake); }
            if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) mb.Send(Message.OnEnable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            mb.Send(mb.m_Enabled ? Message.OnEnable : Message.OnDisable);
        }

        /// <summary>The hierarchy under <paramref name="go"/> became active (Awake/OnEnable) or inactive (OnDisable, coroutines stop).</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_Destroyed) continue;
                if (active) Wake(mb);
                else
                {
                    if (mb.m_Awoken && mb.m_Enabled) mb.Send(Message.OnDisable);
                    mb.m_Coroutines.Clear();
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActiveChanged(child.m_GameObject, active);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => s_PendingDestroy.Add((obj, Time.s_Time + delay));

        /// <summary>OnDisable then OnDestroy down the hierarchy, then the objects compare equal to null.</summary>
        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) ActiveChanged(go, false);
                    SendDestroy(go);
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    MarkDestroyed(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject instead: " + t.name);
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.m_Awoken && mb.m_Enabled && mb.m_GameObject.activeInHierarchy) mb.Send(Message.OnDisable);
                        if (mb.m_Awoken) mb.Send(Message.OnDestroy);
                    }
                    c.m_GameObject.m_Components.Remove(c);
                    Unregister(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    if (obj is ScriptableObject asset) s_Assets.Remove(asset);
                    break;
            }
        }
        static void SendDestroy(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray()) if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) mb.Send(Message.OnDestroy);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) SendDestroy(child.m_GameObject);
        }
        static void MarkDestroyed(GameObject go)
        {
            go.m_Destroyed = true;
            s_GameObjects.Remove(go);
            foreach (Component c in go.m_Components) Unregister(c);
            foreach (Transform child in go.m_Transform.m_Children) MarkDestroyed(child.m_GameObject);
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in s_GameObjects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.m_Components) if (type.IsInstanceOfType(c)) found.Add(c);
            }
            foreach (ScriptableObject asset in s_Assets) if (type.IsInstanceOfType(asset)) found.Add(asset);
            return found;
        }

        /// <summary>
        /// Instantiate: a GameObject (or a component's GameObject) is cloned with its hierarchy, each component
        /// copied field by field with references into the hierarchy pointed at the clones; then Awake/OnEnable
        /// if the clone is active. Other objects are copied alone.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source is null)
            {
                Object copy = original.CloneObject();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copies = new List<Component>();
            GameObject root = CopyGameObject(source, map, copies);
            root.m_Name = source.m_Name + "(Clone)";
            Transform dst = root.m_Transform;
            if (parent is not null)
            {
                dst.m_Parent = parent;
                parent.m_Children.Add(dst);
            }
            if (setPose) dst.SetPositionAndRotation(position, rotation);
            else dst.SetPositionAndRotation(source.m_Transform.position, source.m_Transform.rotation);
            foreach (Component c in copies) Remap(c, map);
            foreach (Component c in copies) Register(c);
            if (root.activeInHierarchy) ActiveChanged(root, true);
            return map[original];
        }

        static GameObject CopyGameObject(GameObject source, Dictionary<Object, Object> map, List<Component> copies)
        {
            var go = new GameObject(source.m_Name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, m_ActiveSelf = source.m_ActiveSelf };
            map[source] = go;
            map[source.m_Transform] = go.m_Transform;
            go.m_Transform.localPosition = source.m_Transform.localPosition;
            go.m_Transform.localRotation = source.m_Transform.localRotation;
            go.m_Transform.localScale = source.m_Transform.localScale;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneObject();
                copy.m_GameObject = go;
                copy.OnCloned();
                go.m_Components.Add(copy);
                map[c] = copy;
                copies.Add(copy);
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                Transform copy = CopyGameObject(child.m_GameObject, map, copies).m_Transform;
                copy.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(copy);
            }
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_ReferenceFields = new Dictionary<Type, List<FieldInfo>>();
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only fields that hold an Object, an Object array or a List of Objects get their
            // references pointed at the clones, whereas Unity also remaps references inside nested
            // serializable classes and structs.
            if (!s_ReferenceFields.TryGetValue(c.GetType(), out List<FieldInfo> fields))
            {
                fields = new List<FieldInfo>();
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (ObjectElement(f.FieldType) is not null) fields.Add(f);
                s_ReferenceFields[c.GetType()] = fields;
            }
            foreach (FieldInfo f in fields)
            {
                object value = f.GetValue(c);
                if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped); }
                else if (value is Array array)
                {
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                    f.SetValue(c, copy);
                }
                else if (value is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                    f.SetValue(c, copy);
                }
            }
        }
        /// <summary>The Object type a field holds directly, or as the element of an array or List.</summary>
        static Type ObjectElement(Type t)
        {
            if (t.IsArray) t = t.GetElementType();
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) t = t.GetGenericArguments()[0];
            return typeof(Object).IsAssignableFrom(t) ? t : null;
        }
    }
}
