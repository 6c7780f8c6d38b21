// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, time and the player loop, written
// for this project so the mod runs outside the game. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    // One component of the marked class (or any class under it) per GameObject.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string nameValue = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : nameValue;
            set
            {
                if (this is Component c && c.gameObject is not null) c.gameObject.name = value;
                else nameValue = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public override int GetHashCode() => id;

        /// <summary>
        /// Unlike Unity, whose Equals follows the same null rules as ==, this compares references
        /// only, so a destroyed object's Equals(null) gives false here where Unity gives true.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        /// <summary>
        /// Gives the short type name, as in "Ground (GameObject)", where Unity prints the full type
        /// name with its namespace.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Unity's null rules: a destroyed object reads as false and equals null, while the reference stays live.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        protected internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        public static void Destroy(Object obj) => HostLoop.Destroy(obj, 0f);

        public static void Destroy(Object obj, float t) => HostLoop.Destroy(obj, t);

        public static void DestroyImmediate(Object obj) => HostLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)HostLoop.CloneHierarchy(go, go.transform.position, go.transform.rotation);
            if (original is Component component)
            {
                GameObject clone = HostLoop.CloneHierarchy(component.gameObject, component.transform.position, component.transform.rotation);
                return (T)(Object)clone.components[component.gameObject.components.IndexOf(component)];
            }
            // For an Object that is neither a GameObject nor a Component, this makes a shallow
            // copy of every field, private and non-serialized ones included, where Unity's
            // Instantiate copies only serialized fields.
            return (T)original.Clone();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
            => HostLoop.CloneHierarchy(original, position, rotation);

        /// <summary>
        /// Only GameObjects in HostLoop.Live and their components are searched, so a
        /// ScriptableObject never comes back here, though Unity's search also returns loaded ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in HostLoop.Live)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool server = NetworkServer.active;   // the machine it was made on
        internal bool persistent;
        private bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            HostLoop.Live.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy => activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (wasActive != activeInHierarchy) HostLoop.Propagate(this, !wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            for (Type marked = type; marked != null; marked = marked.BaseType)
            {
                if (!marked.IsDefined(typeof(DisallowMultipleComponent), false)) continue;
                if (GetComponent(marked) == null) break;
                Debug.LogError($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) HostLoop.Awaken(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is not null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool enabledValue = true;

        /// <summary>
        /// Read-only in this stub, so a behaviour can't be switched off by itself and only its
        /// GameObject's activity drives OnEnable and OnDisable, while Unity lets enabled be set.
        /// </summary>
        public bool enabled => enabledValue;

        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledNow, started;
        internal Action[] messages;

        public Coroutine StartCoroutine(IEnumerator routine) => HostLoop.StartRoutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Unity sends Awake and OnEnable to a new ScriptableObject; this only constructs it, and
        /// HostLoop never sends a ScriptableObject any message, OnDestroy included.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentValue;

        public Transform root => parentValue is null ? this : parentValue.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);

        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 above = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, above.x), Divide(worldScale.y, above.y), Divide(worldScale.z, above.z));
            }
            if (wasActive != gameObject.activeInHierarchy) HostLoop.Propagate(gameObject, !wasActive);
        }

        private static float Divide(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.Find(child => child.name == part);
                if (at is null) return null;
            }
            return at;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform at = this; at is not null; at = at.parentValue)
                if (ReferenceEquals(at, ancestor)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
    }

    public static class Time
    {
        public static float time { get; internal set; }

        /// <summary>
        /// In Unity deltaTime outside FixedUpdate is the length of the rendered frame; here each
        /// frame is one fixed step, so it always equals fixedDeltaTime.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        // Simulated too, so waits measured in real time follow the simulated clock.
        public static float realtimeSinceStartup => time;

        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// These write to standard output with a prefix instead of Unity's log, and there is no
        /// plain Debug.Log.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);

        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Unity exception] " + exception);
    }

    // Stand-in only: the player loop that the example and the tests drive. One frame is one fixed step.
    public static class HostLoop
    {
        private static readonly string[] MessageNames =
            { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        private const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
        private static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        internal static readonly List<GameObject> Live = new List<GameObject>();

        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            Time.frameCount++;
            RunStarts();
            Each(FixedUpdate);
            DestroyDue();
            RunStarts();
            Each(Update);
            ResumeRoutines();
            Each(LateUpdate);
            DestroyDue();
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            int steps = (int)Math.Round(seconds / Time.fixedDeltaTime);
            for (int i = 0; i < steps; i++) Step();
        }

        // Destroys every scene object (prefabs and DontDestroyOnLoad objects stay); time goes on.
        public static void Reset()
        {
            foreach (GameObject go in Live.ToArray())
                if (!go.destroyed && go.transform.parent is null && !go.persistent) DestroyNow(go);
        }

        internal static void Destroy(Object target, float delay)
        {
            if (!target) return;
            doomed.Add((target, Time.time + delay));
        }

        private static void DestroyDue()
        {
            for (int i = 0; i < doomed.Count; i++)
            {
                if (doomed[i].at > Time.time + 1e-4f) continue;
                Object target = doomed[i].target;
                doomed.RemoveAt(i--);
                DestroyNow(target);
            }
        }

        /// <summary>
        /// Destroying a Transform does nothing here, without the error Unity logs for it.
        /// </summary>
        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) Retire(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                Live.Remove(go);
            }
            else if (target is Component component && !(target is Transform))
            {
                Retire(component);
                component.gameObject.components.Remove(component);
            }
            else if (!(target is Transform))
            {
                target.destroyed = true;
            }
        }

        private static void Retire(Component component)
        {
            if (component is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabledNow) Disable(mb);
                Call(mb, OnDestroy);
                behaviours.Remove(mb);
                StopRoutines(mb);
            }
            component.destroyed = true;
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour mb) || mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            mb.messages = Bind(mb);
            behaviours.Add(mb);
            Call(mb, Awake);
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.enabledNow) return;
            mb.enabledNow = true;
            Call(mb, OnEnable);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.enabledNow) return;
            mb.enabledNow = false;
            Call(mb, OnDisable);
        }

        // An object became active or inactive in the hierarchy: its awake-able parts follow.
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (!active) Disable(mb);
                else if (!mb.awoken) Awaken(mb);
                else if (mb.enabled) Enable(mb);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Propagate(child.gameObject, active);
        }

        private static Action[] Bind(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            if (!messageCache.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[MessageNames.Length];
                for (int i = 0; i < MessageNames.Length; i++)
                {
                    for (Type at = type; at != null && at != typeof(MonoBehaviour) && methods[i] == null; at = at.BaseType)
                        methods[i] = at.GetMethod(MessageNames[i],
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                }
                messageCache[type] = methods;
            }
            var bound = new Action[methods.Length];
            // Only void methods are bound, so an IEnumerator Start, which Unity runs as a
            // coroutine, is never called here.
            for (int i = 0; i < methods.Length; i++)
                if (methods[i] != null && methods[i].ReturnType == typeof(void))
                    bound[i] = (Action)Delegate.CreateDelegate(typeof(Action), mb, methods[i]);
            return bound;
        }

        private static void Call(MonoBehaviour mb, int message)
        {
            Action action = mb.messages?[message];
            if (action != null) AsMachineOf(mb.gameObject, action);
        }

        // With a remote client in the world, each object's code runs as the machine that object lives on.
        private static void AsMachineOf(GameObject go, Action action)
            => AsMachine(NetworkSides.RemoteClient ? go.server : NetworkServer.active, action);

        private static void AsMachine(bool server, Action action)
        {
            bool wasServer = NetworkServer.active, wasClient = NetworkClient.active;
            if (NetworkSides.RemoteClient)
            {
                NetworkServer.active = server;
                NetworkClient.active = true;
            }
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                NetworkServer.active = wasServer;
                NetworkClient.active = wasClient;
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                Call(mb, Start);
            }
        }

        private static void Each(int message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                Call(mb, message);
                // The server's replica of a client-owned object simulates too; presenting it is the owner's.
                if (message == FixedUpdate && Replicas.Tracks(mb) && mb.messages[message] != null)
                    AsMachine(true, mb.messages[message]);
            }
        }

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and logs an error; here the
        /// routine still runs its first step at once and is only dropped at the next resume.
        /// </summary>
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            routines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in routines)
                if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        private static void ResumeRoutines()
        {
            foreach (Coroutine co in routines.ToArray())
            {
                if (co.done || !co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                Advance(co);
            }
            routines.RemoveAll(co => co.done);
        }

        // Whatever a routine yields, it goes on at the next frame (the mod's routines yield null).
        private static void Advance(Coroutine co)
        {
            AsMachineOf(co.owner.gameObject, () =>
            {
                try
                {
                    co.done = !co.routine.MoveNext();
                }
                catch
                {
                    co.done = true;
                    throw;
                }
            });
        }

        internal static GameObject CloneHierarchy(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CopyObjects(original, null, map);
            clone.name = original.name + "(Clone)";
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, (Component)pair.Value, map);
            if (clone.activeInHierarchy) Propagate(clone, true);
            return clone;
        }

        private static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            if (parent is not null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.children) CopyObjects(child.gameObject, copy.transform, map);
            return copy;
        }

        // Public and [SerializeField] fields are copied; references into the copied hierarchy point at the copy.
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type at = source.GetType(); at != null && at != typeof(Component); at = at.BaseType)
            {
                foreach (FieldInfo field in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var made = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) made.Add(Remap(item, map));
                    return made;
            }
            // A plain class instance, or a collection that is neither an array nor a generic list,
            // reaches the clone as the same reference, where Unity's serializer copies a
            // [Serializable] class by value and leaves a field it can't serialize at its initial
            // value.
            Type type = value.GetType();
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum || type.Namespace == "UnityEngine") return value;
            // As Unity's serializer: a struct's fields that are neither public nor [SerializeField] come back empty.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                    field.SetValue(value, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                else if (!field.FieldType.IsPrimitive) field.SetValue(value, Remap(field.GetValue(value), map));
            return value;
        }
    }
}
