// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms, Instantiate, Resources, and the frame loop that calls a behaviour's Awake, Start,
// updates and OnDestroy by name, as Unity does. Not Unity's code; written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Unity's Equals also treats a destroyed object as equal to null, as its == does. Here
        /// Equals compares references only, so a destroyed object never equals null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Unity writes the type's full name here, giving "Cube (UnityEngine.GameObject)". This
        /// stub writes only the short type name.
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        // Without a parent, or with worldPositionStays, the copy keeps the original's world pose.
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Copy(original, parent, worldPositionStays);

        // Destroy waits for the end of the frame; DestroyImmediate acts now.
        public static void Destroy(Object o)
        {
            if (o is not null) PlayerLoop.pendingDestroy.Add(o);
        }
        public static void DestroyImmediate(Object o) => o?.DestroyNow();
        /// <summary>
        /// This does nothing here. In Unity it keeps the object alive when a new scene loads, and
        /// this stub has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() => destroyed = true;

        // Assets (ScriptableObjects, meshes, materials, textures) are copied field by field.
        internal virtual Object CopyAsset() => (Object)MemberwiseClone();

        private static Object Copy(Object original, Transform parent, bool worldPositionStays)
        {
            switch (original)
            {
                case GameObject go:
                    return Copier.Copy(go, parent, worldPositionStays, out _);
                case Component c:
                    Copier.Copy(c.gameObject, parent, worldPositionStays, out var map);
                    return map[c];
                default:
                    var copy = original.CopyAsset();
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        // A RectTransform among the types becomes the object's transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            PlayerLoop.objects.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            PlayerLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            PlayerLoop.Wake(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children)
                Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Unity's version skips components on inactive objects. This one walks up through every
        /// parent, whether it is active or not.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c)
                    return c;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (var c in components.ToArray())
                c.DestroyNow();
            transform.Link(null);
            PlayerLoop.objects.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        // Calls the method of that name on every behaviour of this object.
        public void SendMessage(string methodName)
        {
            // If no behaviour declares the method, nothing happens and no error is reported.
            // Unity's default logs an error for a message with no receiver.
            foreach (var b in gameObject.GetComponents<MonoBehaviour>())
                PlayerLoop.Call(b, methodName);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour { awoken: true } b)
                PlayerLoop.Call(b, "OnDestroy");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool behaviourEnabled = true;
        /// <summary>
        /// Setting this never calls OnEnable or OnDisable, which Unity does. This stub's frame loop
        /// never calls either message.
        /// </summary>
        public bool enabled { get => behaviourEnabled; set => behaviourEnabled = value; }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Link(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p is null ? scale : Divide(scale, p.lossyScale);
            }
            PlayerLoop.Wake(gameObject);
        }

        internal void Link(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        // The world scale along the object's own axes.
        public Vector3 lossyScale
        {
            get
            {
                var back = Quaternion.Inverse(rotation);
                return new Vector3((back * TransformVector(Vector3.right)).x, (back * TransformVector(Vector3.up)).y,
                    (back * TransformVector(Vector3.forward)).z);
            }
        }

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent is null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        // "a/b": the first child named a, then its first child named b.
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.children.FirstOrDefault(c => c.name == part);
                if (node is null) return null;
            }
            return node;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root object always gives 0 here. Unity gives its position among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parent is null ? 0 : parent.children.IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t is not null; t = t.parent)
                if (t == p) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    // Instantiate's copy of a tree: references inside the tree are pointed at the copies.
    internal static class Copier
    {
        internal static GameObject Copy(GameObject original, Transform parent, bool worldPositionStays,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            root.transform.Link(parent);
            if (worldPositionStays)
                root.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            foreach (var pair in map)
                if (pair.Key is Component from)
                    CopyFields(from, (Component)pair.Value, map);
            PlayerLoop.Wake(root);
            return root;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = source.transform is RectTransform
                ? new GameObject(source.name, typeof(RectTransform))
                : new GameObject(source.name);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.active = source.active;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(added);
                map[c] = added;
            }
            foreach (var child in source.transform.children)
                CopyTree(child.gameObject, map).transform.Link(copy.transform);
            return copy;
        }

        // Built-in components copy their whole state; a script only its public fields and enabled.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour;
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || script && !f.IsPublic && type != typeof(Behaviour)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++)
                        arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                        listCopy.Add(Remap(item, map));
                    return listCopy;
                default:
                    return value;
            }
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registry = new();
        /// <summary>
        /// Only paths put into registry are found. Unity loads from the project's Resources
        /// folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => registry.TryGetValue(path, out var o) ? o as T : null;
    }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = "";
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// This class has no members here, unlike Unity's Random, which has Range, value and more.
    /// </summary>
    public static class Random { }

    // The engine's frame loop. The host runs frames through it, and tests clear the scene with it.
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> pendingDestroy = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        // One frame: Start for behaviours not started yet, then FixedUpdate, Update and LateUpdate,
        // then the objects destroyed during the frame go.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var live = objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live)
            {
                if (!b.awoken || b.started || !Running(b)) continue;
                b.started = true;
                Call(b, "Start");
            }
            // Unity runs FixedUpdate on its own fixed timestep, zero or more times per frame, and
            // Time.deltaTime gives the fixed step inside it. Here it runs exactly once per frame
            // with the frame's deltaTime.
            foreach (var step in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in live)
                    if (b.started && Running(b))
                        Call(b, step);
            foreach (var o in pendingDestroy.ToArray())
                o.DestroyNow();
            pendingDestroy.Clear();
        }

        // Drops every object of the scene and every registered resource.
        public static void Clear()
        {
            foreach (var o in objects)
            {
                o.destroyed = true;
                foreach (var c in o.components) c.destroyed = true;
            }
            objects.Clear();
            pendingDestroy.Clear();
            Resources.registry.Clear();
        }

        private static bool Running(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled;

        // Awake, once, for the behaviours of the active objects in this tree.
        internal static void Wake(GameObject go)
        {
            if (go.activeInHierarchy) WakeTree(go);
        }

        private static void WakeTree(GameObject go)
        {
            if (!go.active) return;
            foreach (var b in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (b.awoken || b.destroyed) continue;
                b.awoken = true;
                Call(b, "Awake");
            }
            foreach (var child in go.transform.children.ToList())
                WakeTree(child.gameObject);
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var type = b.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; method is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        Type.EmptyTypes);
                methods[(type, name)] = method;
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                // The behaviour's exception leaves RunFrame at once with its own stack trace, so
                // the remaining behaviours miss this step. Unity logs the exception and goes on
                // with the other behaviours.
                ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
            }
        }
    }
}
