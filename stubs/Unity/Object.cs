// Stand-in for UnityEngine's object model: objects that read as null once destroyed, the
// GameObject/Component/Transform hierarchy, Instantiate, Destroy and the scene queries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Alive = new();
        private static readonly List<Object> _pendingDestroy = new();

        [NonSerialized] internal bool Destroyed;
        private string _name = "";

        public Object() => Alive.Add(this);

        public virtual string name { get => _name; set => _name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        // Queued until the end of the frame, as Unity does.
        public static void Destroy(Object obj)
        {
            if (obj != null && !_pendingDestroy.Contains(obj)) _pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            // No OnDestroy message reaches behaviours in this stub, unlike Unity, which calls
            // OnDestroy on destroyed behaviours that had been active.
            obj.OnDestroyed();
        }

        // Kept when the host loads another world, as Unity keeps it across scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
            // A Component passed here is ignored, unlike Unity, which keeps the component's
            // GameObject; for a child GameObject the stub marks its root, where Unity warns that
            // only root GameObjects (or components on them) are kept and keeps nothing.
            if (target is GameObject go) go.transform.Root.gameObject.KeptAcrossLoads = true;
        }

        internal bool IsKeptAcrossLoads()
            => this is GameObject go ? go.transform.Root.gameObject.KeptAcrossLoads
                : this is Component c && c.gameObject != null && c.gameObject.IsKeptAcrossLoads();

        internal static void FlushDestroyed()
        {
            var pending = _pendingDestroy.ToArray();
            _pendingDestroy.Clear();
            foreach (var obj in pending) DestroyImmediate(obj);
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Alive.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone.Copy(original, null);

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copy = (GameObject)Clone.Copy(original, null);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Only objects of the loaded scene whose GameObject is active.
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => new Il2CppReferenceArray<T>(Alive.OfType<T>().Where(o => o is Component c
                ? c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()
                : o is GameObject g ? g.activeInHierarchy && g.scene.IsValid() : true).ToArray());
    }

    public class ScriptableObject : Object { }

    public class Sprite : Object { }

    public static class Resources
    {
        // Also inactive objects and prefabs.
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object
            => new Il2CppReferenceArray<T>(Object.Alive.OfType<T>().ToArray());
    }

    public struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) => _valid = valid;
        public bool IsValid() => _valid;
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> Components = new();
        // Set by the host on prefab assets, which lie outside the scene.
        [NonSerialized] public bool IsPrefab;
        [NonSerialized] internal bool KeptAcrossLoads;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        // A RectTransform among the types replaces the plain Transform, as in Unity.
        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // A prefab and everything under it lies outside the scene.
        public Scene scene => new Scene(!transform.Root.gameObject.IsPrefab);

        public void SetActive(bool value) => _activeSelf = value;

        internal void Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
        }

        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(System.Type type)
        {
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.IsKnown(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in IL2CPP");
            var component = (Component)Activator.CreateInstance(type, true)!;
            Attach(component);
            // Awake runs here even when the GameObject is inactive, unlike Unity, which holds
            // Awake until the object first becomes active; OnEnable and OnDisable are never called
            // in this stub, and SetActive only flips the flag.
            Lifecycle.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => c != null);

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
            => new Il2CppReferenceArray<T>(Components.OfType<T>().Where(c => c != null).ToArray());

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
            => transform.CollectInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
            => transform.CollectInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : Component => transform.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            base.OnDestroyed();
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
            transform.SetParent(null, false);
            foreach (var component in Components.ToArray()) component.OnDestroyed();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject Owner;

        public GameObject gameObject => Owner;

        public Transform transform => Owner?.transform;

        public override string name { get => Owner?.name; set { if (Owner != null) Owner.name = value; } }

        public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => Owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
            => Owner.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
            => transform.CollectInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal override void OnDestroyed()
        {
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component, logs an error and leaves the object in
            // place.
            if (Destroyed) return;
            // Removing a whole GameObject's Transform goes with the GameObject itself.
            if (this is Transform && Owner != null && !Owner.Destroyed) { Owner.OnDestroyed(); return; }
            Owner?.Components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool Started;
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform Parent;
        [NonSerialized] internal readonly List<Transform> Children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => Parent;

        internal Transform Root => Parent == null ? this : Parent.Root;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            Parent?.Children.Remove(this);
            Parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        // A slash-separated path of child names below this transform.
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c != null && c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        internal Il2CppArrayBase<T> CollectInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(Transform t, List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.Children.ToArray()) Collect(child, found, includeInactive);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // Calls a MonoBehaviour's own message methods (Awake, Start, Update), private ones included.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(System.Type, string), MethodInfo> _methods = new();

        internal static void Call(Component component, string message)
        {
            var type = component.GetType();
            if (!_methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                _methods[(type, message)] = method;
            }
            method?.Invoke(component, null);
        }

        // One frame: the clock moves, each active scene behaviour gets Start once and then Update,
        // and what was destroyed during the frame goes at its end.
        internal static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            foreach (var behaviour in Object.Alive.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy || !behaviour.gameObject.scene.IsValid()) continue;
                try
                {
                    if (!behaviour.Started) { behaviour.Started = true; Call(behaviour, "Start"); }
                    if (behaviour != null) Call(behaviour, "Update");
                }
                catch (TargetInvocationException e)
                {
                    // Unity logs a behaviour's exception and goes on with the frame.
                    Console.WriteLine($"[Error:Unity] {behaviour.GetType().Name}: {e.InnerException}");
                }
            }
            Object.FlushDestroyed();
        }
    }

    // Instantiate: a deep copy of a GameObject hierarchy with its components, or of a
    // ScriptableObject. Serialized data is copied, not shared; references to objects inside the
    // copied hierarchy point at the copies; [NonSerialized] fields keep a fresh object's values.
    internal static class Clone
    {
        internal static Object Copy(Object original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is Component component)
            {
                var root = CopyTree(component.gameObject, map);
                root.name = component.gameObject.name + "(Clone)";
                Fill(map);
                return (Object)map[component];
            }
            if (original is GameObject go)
            {
                var root = CopyTree(go, map);
                root.name = go.name + "(Clone)";
                Fill(map);
                return root;
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true)!;
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : System.Type.EmptyTypes);
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.Components.Skip(1))
            {
                // Cloned components get no Awake call in this stub, unlike Unity, which calls
                // Awake on the behaviours of an active cloned hierarchy.
                var created = (Component)Activator.CreateInstance(c.GetType(), true)!;
                copy.Attach(created);
                map[c] = created;
            }
            foreach (var child in source.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Copies the fields of every component once the whole tree exists, so references resolve.
        private static void Fill(Dictionary<object, object> map)
        {
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (var t = source.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked [NonSerialized] is copied, private ones included,
                    // while Unity's Instantiate copies only the fields it serializes (public or
                    // [SerializeField], of serializable types) and leaves the rest at a fresh
                    // object's values.
                    if (!f.IsNotSerialized) f.SetValue(target, CopyValue(f.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value is MemberInfo || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            // An object outside the copied hierarchy is referenced, not copied.
            if (value is Object) return value;
            // Runtime singletons such as comparers are shared; collections and plain data are copied.
            if (value.GetType().Assembly == typeof(object).Assembly && !(value is System.Collections.ICollection)) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            var fresh = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            map[value] = fresh;
            CopyPlain(value, fresh, map);
            return fresh;
        }

        private static void CopyPlain(object source, object target, Dictionary<object, object> map)
        {
            for (var t = source.GetType(); t != null && t != typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(target, CopyValue(f.GetValue(source), map));
        }
    }
}
