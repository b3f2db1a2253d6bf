// Stand-in for Unity's object model (UnityEngine: Object, GameObject, Component, MonoBehaviour,
// Transform) and for the engine's frame loop, which the host drives through Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (!(obj is null))
                Engine.DestroyAtEndOfFrame(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.keptOnLoad = true;
        }

        /// <summary>
        /// Unity sends Awake only to components whose object is active in the hierarchy, but here
        /// every cloned component gets Awake, inactive ones too. No OnEnable is sent at all.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>();
            var clone = source.CloneTree(parent, map);
            foreach (var component in map.Values.OfType<Component>())
                component.RemapReferences(map);
            foreach (var component in map.Values.OfType<Component>().ToList())
                Engine.Awake(component);
            return original is GameObject ? clone as T : (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T asObject)
                    found.Add(asObject);
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool activeSelfValue = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Engine.Register(this);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy =>
            activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable is sent. Unity sends these and stops
        /// the object's coroutines when it is deactivated. Here its coroutines only pause, because
        /// Frame steps behaviours on active objects alone.
        /// </summary>
        public void SetActive(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake goes out at once even when the object is inactive. Unity holds it back until the
        /// object first becomes active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Awake(component);
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children)
                CollectInChildren(child.gameObject, includeInactive, found);
        }

        internal bool IsAsset => (transform.root.gameObject.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            var clone = new GameObject(name) { layer = layer, tag = tag, activeSelfValue = activeSelfValue };
            map[this] = clone;
            var transformClone = clone.transform;
            transformClone.CopyFrom(transform);
            map[transform] = transformClone;
            if (!(parent is null))
                transformClone.SetParent(parent, false);
            foreach (var component in components.Skip(1))
            {
                var copy = component.ShallowCopy();
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[component] = copy;
            }
            foreach (var child in transform.children.ToList())
                child.gameObject.CloneTree(transformClone, map);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public string tag => gameObject.tag;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones included, and leaves
        /// lists and other reference fields shared with the original. Unity builds a new instance
        /// and copies only serialized data. It also remaps references held inside serialized lists
        /// and arrays, which RemapReferences here never reaches.
        /// </summary>
        internal Component ShallowCopy() => (Component)MemberwiseClone();

        // Fields that point into the cloned tree are pointed at the clone's copies, as Unity does.
        internal void RemapReferences(Dictionary<object, object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(this);
                    if (value != null && map.TryGetValue(value, out var mapped))
                        field.SetValue(this, mapped);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int startFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // The coroutine runs to its first yield at once, then one step a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { startFrame = Engine.FrameCount };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Engine.Step(this, coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root => parentTransform is null ? this : parentTransform.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (this is RectTransform rect && other is RectTransform source)
                rect.CopyLayout(source);
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale =>
            parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (!(parentTransform is null))
                point = parentTransform.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) =>
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>
    /// The engine's side that the host drives: the live objects, the frame and scene loads.
    /// </summary>
    public static class Engine
    {
        public const int ScreenWidth = 1920;
        public const int ScreenHeight = 1080;

        private static readonly List<GameObject> live = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static int FrameCount { get; private set; }

        internal static void Register(GameObject go) => live.Add(go);

        // Live scene objects: destroyed ones and assets (HideFlags.DontSave) are left out.
        internal static IEnumerable<GameObject> LiveObjects() => live.Where(go => !go.destroyed && !go.IsAsset).ToList();

        internal static void Awake(Component component) => SendMessage(component, "Awake");

        private static void SendMessage(Component component, string message)
        {
            var type = component.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :  Unity] " + ex.InnerException);
            }
        }

        /// <summary>
        /// One frame: the host's input for it, Update on every enabled behaviour of an active
        /// object, one step of each coroutine started before this frame, then deferred destroys.
        /// </summary>
        public static void Frame(IEnumerable<KeyCode> keys, IEnumerable<int> mouseButtons, Vector2 mousePosition)
        {
            FrameCount++;
            // Time moves a fixed sixtieth of a second per frame, whatever real time passes.
            // Unity's unscaledTime follows the real clock.
            Time.unscaledTime += 1f / 60f;
            Input.SetFrame(keys, mouseButtons, mousePosition);

            // Update is the only message sent in the frame loop here. Start, LateUpdate and
            // OnEnable, which Unity sends, never are.
            var behaviours = LiveObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).ToList();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    SendMessage(behaviour, "Update");
            }
            foreach (var behaviour in behaviours)
            {
                foreach (var coroutine in behaviour.coroutines.ToList())
                {
                    if (!behaviour.destroyed && coroutine.startFrame < FrameCount && behaviour.coroutines.Contains(coroutine))
                        Step(behaviour, coroutine);
                }
            }
            RunDeferredDestroys();
        }

        internal static void Step(MonoBehaviour owner, Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0)
            {
                var top = coroutine.stack.Peek();
                if (!top.MoveNext())
                {
                    coroutine.stack.Pop();
                    continue;
                }
                // Only a yielded IEnumerator runs as a nested step. Any other value, including a
                // Coroutine from StartCoroutine, waits just one frame. Unity waits for a yielded
                // Coroutine to finish.
                if (top.Current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                return;
            }
            owner.coroutines.Remove(coroutine);
        }

        internal static void DestroyAtEndOfFrame(Object obj) => pendingDestroy.Add(obj);

        private static void RunDeferredDestroys()
        {
            var batch = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var obj in batch)
                DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
                return;
            // Destroying a Transform here destroys its whole GameObject, where Unity logs an error
            // and destroys nothing. OnDisable, which Unity sends before OnDestroy, is never sent.
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                    DestroyNow(child.gameObject);
                foreach (var component in go.components.ToList())
                    DestroyComponent(component);
                go.transform.SetParent(null, false);
                go.destroyed = true;
                live.Remove(go);
            }
            else if (obj is Transform transform)
                DestroyNow(transform.gameObject);
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
                obj.destroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                SendMessage(behaviour, "OnDestroy");
            }
            component.destroyed = true;
        }

        /// <summary>Loads a scene: every root object not kept by DontDestroyOnLoad goes.</summary>
        internal static void LoadScene(bool keepKept)
        {
            foreach (var go in LiveObjects().Where(go => go.transform.parent is null && !(keepKept && go.keptOnLoad)))
                DestroyNow(go);
        }

        /// <summary>A new process as far as the scene goes: every object but the assets is gone.</summary>
        public static void Reset()
        {
            pendingDestroy.Clear();
            LoadScene(false);
            Input.SetFrame(new KeyCode[0], new int[0], Vector2.zero);
        }
    }
}
