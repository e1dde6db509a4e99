// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// The object model: objects, game objects, components and their lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; a destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool destroyed;
        private static int nextId = 1;
        private readonly int id = nextId++;

        /// <summary>The object's name.</summary>
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroys the object at the end of the frame (or after the delay, in seconds).</summary>
        public static void Destroy(Object obj, float t = 0)
        {
            if (!obj) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>The first live component of the type on an object of the scene, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in EngineLoop.Objects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (typeof(T) == typeof(GameObject)) return go as T;
                foreach (var c in go.components)
                    if (c is T t && c) return t;
            }
            return null;
        }

        /// <summary>Copies a game object (or a component's game object) with its children and components.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Clone(source, parent);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        private static GameObject Clone(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name, true);
            copy.layer = source.layer;
            copy.selfActive = source.activeSelf;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType());
                for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.Name != "gameObjectField") f.SetValue(cc, f.GetValue(c));
                copy.Attach(cc);
            }
            foreach (Transform child in source.transform)
                Clone(child.gameObject, copy.transform);
            if (!copy.pending) copy.WakeIfActive();
            return copy;
        }
    }

    /// <summary>A thing in the scene: a transform, a layer, an active flag and components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool pending;      // being cloned: components wake when the copy is complete

        /// <summary>Where the object is.</summary>
        public Transform transform { get; }

        /// <summary>The physics and camera layer, 0..31.</summary>
        public int layer { get; set; }

        /// <summary>A plain label.</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>Makes an empty, active object with these components.</summary>
        public GameObject(string name, params Type[] components) : this(name, false, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool pending, bool rect = false)
        {
            this.name = name;
            this.pending = pending;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            EngineLoop.Objects.Add(this);
            this.pending = false;
        }

        /// <summary>Whether the object itself is switched on.</summary>
        public bool activeSelf => selfActive;

        /// <summary>Whether it and all its parents are switched on.</summary>
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Switches the object on or off; children follow.</summary>
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }

        /// <summary>Adds a component of the type, with those its RequireComponent names.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the type, with those its RequireComponent names.</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (!pending) EngineLoop.Added(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObjectField = this;
            components.Add(c);
        }

        internal void WakeIfActive()
        {
            foreach (var c in components.ToArray()) EngineLoop.Added(c);
            foreach (Transform child in transform) child.gameObject.WakeIfActive();
        }

        /// <summary>The first component of the type, or null.</summary>
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        /// <summary>The first component of the type, or null.</summary>
        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        /// <summary>Every component of the type.</summary>
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

        /// <summary>Every component of the type here and below, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, list, includeInactive);
        }

        /// <summary>The first component of the type here or above.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>A unit cube, sphere, plane... with a mesh, renderer and collider (a box for the cube).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else
            {
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            }
            return go;
        }
    }

    /// <summary>The primitive shapes CreatePrimitive makes.</summary>
    public enum PrimitiveType { Cube }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        internal GameObject gameObjectField;

        /// <summary>The object this is part of.</summary>
        public GameObject gameObject => gameObjectField;

        /// <summary>The object's transform.</summary>
        public Transform transform => gameObjectField?.transform;

        /// <summary>The object's name.</summary>
        public override string name { get => gameObjectField?.name ?? ""; set { if (gameObjectField != null) gameObjectField.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool enabledField = true;

        /// <summary>Switched on; a MonoBehaviour gets OnEnable/OnDisable as this changes.</summary>
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.EnabledChanged(this, value);
            }
        }
    }

    /// <summary>A script: the frame loop calls its Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI...</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine each frame from now on, as the frame loop does.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    /// <summary>A running routine.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<System.Collections.IEnumerator> stack = new Stack<System.Collections.IEnumerator>();
        internal double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    /// <summary>A routine's wait: yield it to resume after this many scaled seconds.</summary>
    public class YieldInstruction { }

    /// <summary>Waits the given scaled seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Waits until the next fixed step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Waits until the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Adds the named components whenever this one is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    /// <summary>Orders scripts within a frame: lower runs first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        /// <summary>The order.</summary>
        public int order { get; }
    }

    /// <summary>Runs a static method once before the first scene object is made.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    /// <summary>When a RuntimeInitializeOnLoadMethod runs; the stand-in runs them all before the scene.</summary>
    public enum RuntimeInitializeLoadType { SubsystemRegistration }

    /// <summary>Serializes a private field with JsonUtility.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>An inspector note; no effect.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    /// <summary>An inspector heading; no effect.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}
