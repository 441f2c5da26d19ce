// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject (Unity engine, not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name;

        public virtual string name { get { return _name; } set { _name = value; } }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null || o.destroyed);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        /// <summary>
        /// The rotation is ignored because Transform here has no rotation; Unity applies it to the
        /// copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);

        public static void Destroy(Object obj) => EngineHost.QueueDestroy(obj);
        /// <summary>
        /// Empty here; Unity moves the object's root into a scene that is kept when other scenes
        /// load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object =>
            EngineHost.components.OfType<T>().FirstOrDefault(c => !c.destroyed && (c as Component).go.activeInHierarchy);

        static T Clone<T>(T original, Transform parent, Vector3? position) where T : Object
        {
            Object src = original;
            GameObject root = src as GameObject ?? (src as Component)?.go;
            if (root is null)
            {
                var o = (Object)src.MemberwiseClone();
                o.name = src.name + "(Clone)";
                return (T)o;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(root, map);
            copy.name = root.name + "(Clone)";
            // Every field of each copied component is carried over, private and unserialised ones
            // included, unlike Unity, which copies only serialised fields; reference fields that
            // point into the original tree are redirected to the copies.
            foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType)
                            f.SetValue(c, CopyValue(f.GetValue(c), map));
            if (!(parent is null)) copy.transform.Attach(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            foreach (var g in EngineHost.Tree(copy))
                if (g.activeInHierarchy) EngineHost.Activate(g);
            return src is GameObject ? (T)(object)copy : (T)map[src];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name) { active = src.active };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition;
            foreach (var comp in src.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                var c = (Component)comp.MemberwiseClone();
                c.go = dst;
                c.awoken = false;
                if (c is MonoBehaviour m) m.started = false;
                dst.components.Add(c);
                EngineHost.components.Add(c);
                map[comp] = c;
            }
            foreach (var child in src.transform.children)
                CopyTree(child.go, map).transform.Attach(dst.transform);
            return dst;
        }

        // References into the copied hierarchy point at the copies; lists, arrays, dictionaries and UnityEvents are copied.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v is null || v is string) return v;
            if (map.TryGetValue(v, out var n)) return n;
            if (v is Events.UnityEvent e) return e.Copy();
            Func<object, object> remap = x => x != null && map.TryGetValue(x, out var y) ? y : x;
            if (v is Array a && a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(remap(c.GetValue(i)), i);
                return c;
            }
            var t = v.GetType();
            if (!t.IsGenericType) return v;
            var def = t.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) l.Add(remap(x));
                return l;
            }
            if (def == typeof(Dictionary<,>))
            {
                var d = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry x in (IDictionary)v) d[x.Key] = remap(x.Value);
                return d;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
            EngineHost.components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.go.activeInHierarchy);

        /// <summary>
        /// Matches the whole name only, unlike Unity, which also accepts a hierarchy path such as
        /// "Parent/Child".
        /// </summary>
        public static GameObject Find(string name) => EngineHost.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this;
            components.Add(c);
            EngineHost.components.Add(c);
            if (activeInHierarchy) EngineHost.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (active != value) EngineHost.ChangeHierarchy(this, () => active = value);
        }

        /// <summary>
        /// A message that no component handles is ignored silently, unlike Unity, whose default
        /// RequireReceiver option logs an error.
        /// </summary>
        public void SendMessage(string methodName, object arg = null)
        {
            foreach (var c in components.ToArray()) EngineHost.Send(c, methodName, arg);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get { return go?.name; } set { go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && !destroyed && go.activeInHierarchy) EngineHost.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartRoutine(this, routine);
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            // The world position is the sum of the local positions up the chain, with no rotation
            // or scale, unlike Unity's full transform.
            get { return _parent is null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent is null ? value : value - _parent.position; }
        }
        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // Keeps the world position, as Unity's SetParent does by default.
        public void SetParent(Transform parent)
        {
            var p = position;
            EngineHost.ChangeHierarchy(go, () => Attach(parent));
            position = p;
        }

        internal void Attach(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent is null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Clamp(index, 0, _parent.children.Count), this);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity also sends Awake and OnEnable to a newly created
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
