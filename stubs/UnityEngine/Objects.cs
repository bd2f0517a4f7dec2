// Stand-in for the Unity engine (UnityEngine.dll): scene objects, components and the transform
// hierarchy, kept in memory. There is no frame loop; the host program calls what the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps scene objects in memory: each GameObject joins a live list, owns its components and
    /// links to others through Transform parent and child lists, while Instantiate copies a tree
    /// and remaps its references, Destroy unlinks it, and Wake runs each component's Awake once,
    /// when its object first becomes active in the scene.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private int id = ++s_nextId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() { return id; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }

        internal Object Copy()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included,
            // whereas Unity's Instantiate copies only serialized fields and leaves the rest at
            // their defaults.
            Object copy = (Object)MemberwiseClone();
            copy.id = ++s_nextId;
            return copy;
        }

        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, null, map);
            // References between the copied parts are pointed at their copies.
            foreach (Object copy in map.Values)
            {
                Component component = copy as Component;
                if (component != null && !(component is Transform)) component.Remap(map);
            }
            clone.name = original.name + "(Clone)";
            clone.Wake();
            return clone;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Instantiate(original);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            go.activeSelf = source.activeSelf;
            Transform from = source.transform, to = go.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (parent != null) to.SetParent(parent, false);
            map[source] = go;
            map[from] = to;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                Component copy = (Component)component.Copy();
                copy.owner = go;
                copy.awoken = false;
                go.components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in from.children) CloneTree(child.gameObject, to, map);
            return go;
        }

        /// <summary>
        /// Unity destroys at the end of the frame, but this stub destroys at once, so the object
        /// already equals null right after the call.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go == null)
            {
                Component component = (Component)obj;
                component.gameObject.components.Remove(component);
                component.destroyed = true;
                Magic.Call(component, "OnDestroy");
                return;
            }
            go.transform.Detach();
            foreach (Transform part in go.GetComponentsInChildren<Transform>(true))
            {
                GameObject.s_live.Remove(part.gameObject);
                part.gameObject.destroyed = true;
                foreach (Component component in part.gameObject.components.ToArray())
                {
                    component.destroyed = true;
                    if (!(component is Transform)) Magic.Call(component, "OnDestroy");
                }
            }
        }

        // Only objects active in the scene are found.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sortMode argument is ignored and results come in live-list order, even for
            // InstanceID, which in Unity sorts them by instance ID.
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components)
                    if (component is T) found.Add((T)(Object)component);
            }
            return found.ToArray();
        }
    }

    // The engine's calls of a script's own Awake, OnGUI and OnDestroy; an exception is printed, not thrown.
    internal static class Magic
    {
        internal static void Call(Component component, string method)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(component, null); }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = new Transform { owner = this, awoken = true };
            components.Add(transform);
            s_live.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; internal set; }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only Awake is called here; Unity also calls OnEnable and OnDisable, which this stub
            // never calls.
            activeSelf = value;
            Wake();
        }

        // Components wake the first time their object is active in the scene.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray())
            {
                if (component.awoken) continue;
                component.awoken = true;
                Magic.Call(component, "Awake");
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }

        public bool CompareTag(string value) { return tag == value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                component.awoken = true;
                Magic.Call(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
                if (component is T) return component as T;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (Component component in components)
                if (component is T) found.Add(component as T);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length == 0 ? null : all[0];
        }

        // Depth first, the object itself first; inactive objects only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public bool CompareTag(string value) { return owner.CompareTag(value); }
        public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return owner.GetComponentInParent<T>(); }

        // A copied component's fields that name parts of the copied tree are pointed at the copies.
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            // Only fields of type Object or Object[] are remapped; Unity also remaps references
            // held in serialized List fields, which here still point into the original tree, and
            // the list itself is shared with the original.
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Object single = field.GetValue(this) as Object;
                    Object mapped;
                    if (single != null && map.TryGetValue(single, out mapped)) field.SetValue(this, mapped);
                    Object[] many = field.GetValue(this) as Object[];
                    if (many == null) continue;
                    Array copy = Array.CreateInstance(many.GetType().GetElementType(), many.Length);
                    for (int i = 0; i < many.Length; i++)
                        copy.SetValue(many[i] != null && map.TryGetValue(many[i], out mapped) ? mapped : many[i], i);
                    field.SetValue(this, copy);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }
        public Vector3 InverseTransformPoint(Vector3 point) { return worldToLocalMatrix.MultiplyPoint3x4(point); }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion turn = rotation;
            Detach();
            parent = value;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
                rotation = turn;
            }
            gameObject.Wake();
        }

        internal void Detach()
        {
            if (parent != null) parent.children.Remove(this);
            parent = null;
        }

        /// <summary>
        /// Only a direct child with exactly this name is found; Unity also follows paths written
        /// with slashes.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in children)
                if (child.name == childName) return child;
            return null;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }
}
