// Stand-in for the Unity engine's object model: Object (instance ids, destruction, lookups), GameObject,
// Component, Behaviour, MonoBehaviour, Transform with parent/child math, and scenes. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int nextId;
        readonly int id = --nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        // Takes effect at once: components, children and the object itself, with OnDisable and OnDestroy sent.
        public static void Destroy(Object target)
        {
            // Unity defers the actual destruction until after the current frame's update loop,
            // whereas here the object is gone for any code that runs after this call. Destroying a
            // Transform throws here, where Unity logs an error instead.
            if (!Alive(target)) return;
            if (target is GameObject go) go.DestroyTree();
            else if (target is Transform t) throw new InvalidOperationException("Destroying the transform component is not permitted: " + t.name);
            else if (target is Component c) c.DestroyComponent();
            else target.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyHandle;
        }

        /// <summary>
        /// The sort mode is ignored, so results come in GameObject creation order and then
        /// component order, unlike Unity, which sorts by instance id for
        /// FindObjectsSortMode.InstanceID. Only components are searched, so
        /// FindObjectsByType&lt;GameObject&gt; returns an empty array here, whereas Unity also
        /// finds GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t && c) found.Add(t);
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            all.Add(this);
            Attach(new Transform());
            foreach (Type type in types) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was && !activeInHierarchy) Broadcast("OnDisable");
            else if (!was && activeInHierarchy) Broadcast("OnEnable");
        }

        void Broadcast(string message)
        {
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
                if (b.enabled) b.Send(message);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(require.type) == null) AddComponent(require.type);
            if (component is Behaviour behaviour)
            {
                // Awake runs at once even when the GameObject is inactive in the hierarchy,
                // whereas Unity waits until the object is first activated.
                Engine.Invoke(behaviour, "Awake");
                if (behaviour.isActiveAndEnabled) Engine.Invoke(behaviour, "OnEnable");
            }
            return component;
        }

        void Attach(Component component)
        {
            component.owner = this;
            component.name = name;
            components.Add(component);
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            // Every primitive type gets the same mesh from Mesh.Sphere and no collider in this
            // stub, unlike Unity, which gives each type its own mesh and a matching collider.
            go.GetComponent<MeshFilter>().sharedMesh = Mesh.Sphere(0.5f, 8, 12);
            return go;
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) Broadcast("OnDisable");
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) b.Send("OnDestroy");
                c.destroyed = true;
            }
            transform.SetParent(null, true);
            destroyed = true;
            all.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { this.type = type; }
        public Type type { get; }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>()
        {
            foreach (Component c in owner.components) if (c is T t && c) return t;
            return default;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T found && c) result.Add(found);
            foreach (Transform child in t.children) Collect(child, includeInactive, result);
        }
        internal virtual void DestroyComponent()
        {
            if (this is Behaviour b)
            {
                if (b.isActiveAndEnabled) b.Send("OnDisable");
                b.Send("OnDestroy");
            }
            owner.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;

        // Calls a message method (public or not) declared on the type or a base type, as the engine does.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(int handle) { this.handle = handle; }
        public int handle { get; }
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        static int active = 1;
        public static Scene GetActiveScene() => new Scene(active);

        // Stand-in API for the host: a new active scene; objects not kept by DontDestroyOnLoad are destroyed.
        public static Scene LoadNewScene()
        {
            int old = active;
            active++;
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && go.transform.parent == null && go.sceneHandle == old) Object.Destroy(go);
            return GetActiveScene();
        }
    }
}
