/*
 * Stand-in for the engine's object model, written from what the components call: objects that
 * compare equal to null once destroyed, game objects with their components and active state, the
 * transform hierarchy, and the lifecycle messages (Awake, OnEnable, OnDisable, OnDestroy and the
 * rest), which go by name to a component's own type, public or private, as the engine sends them.
 * Instantiate copies public and [SerializeField] fields and points references into the copied
 * hierarchy at the copies. Nothing is drawn and there is no physics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_isDestroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_isDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_isDestroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object ? this == (Object)other : other == null && m_isDestroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroying a game object destroys its children and components; destroying a component
        /// removes it from its object. Awoken behaviours get OnDisable (if enabled) and OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, unlike the engine, which defers it to the end of
            // the current frame; here the object already equals null on the next line.
            if (obj == null)
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.DestroyTree();
                return;
            }
            Component component = obj as Component;
            // Destroying a Transform is silently ignored here, whereas the engine refuses it and
            // logs an error.
            if (component != null && !(component is Transform))
            {
                component.gameObject.m_components.Remove(component);
                component.DestroyComponent();
            }
        }

        /// <summary>
        /// Copies a game object (or a component's game object, returning the copied component)
        /// with its children, then wakes the copy as the engine does.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            Component component = original as Component;
            // Only game objects and components can be copied here: any other Object, such as a
            // Mesh or Material, fails this cast, whereas the engine clones it.
            GameObject source = component != null ? component.gameObject : (GameObject)(Object)original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneTree(source, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    Serialization.CopyFields(pair.Key, pair.Value, map);
                }
            }
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            copy.SetActive(source.activeSelf);
            return component != null ? (T)map[component] : (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every live game object in creation order; the frame loop walks it.
        /// </summary>
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            m_components.Add(t);
            s_all.Add(this);
        }

        public Transform transform
        {
            get { return (Transform)m_components[0]; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return !m_isDestroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Activation wakes the object and its children: each behaviour gets Awake the first time,
        /// then OnEnable; deactivation sends OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf != value)
            {
                m_activeSelf = value;
                RefreshTree();
            }
        }

        internal void RefreshTree()
        {
            List<Behaviour> behaviours = new List<Behaviour>();
            CollectTree(behaviours, this);
            foreach (Behaviour b in behaviours)
            {
                b.RefreshLife();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null)
            {
                behaviour.RefreshLife();
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
            {
                if (c is T)
                {
                    return c as T;
                }
            }
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            List<T> found = new List<T>();
            CollectTree(found, this, false);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>
        /// This object first, then its children depth first; inactive objects count only with
        /// includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            CollectTree(found, this, true, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive game objects are searched too, unlike the engine's overload without
            // includeInactive, which skips them.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        private static void CollectTree<T>(List<T> found, GameObject go, bool children = true, bool includeInactive = true) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components)
            {
                if (c is T)
                {
                    found.Add(c as T);
                }
            }
            if (children)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    CollectTree(found, child.gameObject, true, includeInactive);
                }
            }
        }

        internal void DestroyTree()
        {
            if (m_isDestroyed)
            {
                return;
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in m_components.ToArray())
            {
                c.DestroyComponent();
            }
            transform.SetParent(null);
            m_isDestroyed = true;
            s_all.Remove(this);
        }

        /// <summary>
        /// Builds an inactive copy of the tree with blank components of the same types; map pairs
        /// each original object with its copy.
        /// </summary>
        internal static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            // Every copy, the root included, keeps its source name, whereas the engine appends
            // "(Clone)" to the name of the copied root.
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = parent != null && source.m_activeSelf;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform))
                {
                    Component cc = (Component)Activator.CreateInstance(c.GetType());
                    cc.gameObject = copy;
                    copy.m_components.Add(cc);
                    map[c] = cc;
                }
            }
            foreach (Transform child in source.transform.m_children)
            {
                CloneTree(child.gameObject, copy.transform, map);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        [NonSerialized]
        private GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
            internal set { m_gameObject = value; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public T GetComponent<T>() where T : class { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() where T : class { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return m_gameObject.GetComponentInParent<T>(); }

        internal virtual void DestroyComponent()
        {
            m_isDestroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;
        private bool m_isAwake;
        private bool m_isOnEnableSent;
        internal bool m_isStarted;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                m_Enabled = value;
                RefreshLife();
            }
        }

        /// <summary>
        /// True while the behaviour is enabled on an active object, so the frame loop updates it.
        /// </summary>
        internal bool isActiveAndEnabled
        {
            get { return !m_isDestroyed && m_isOnEnableSent; }
        }

        internal void RefreshLife()
        {
            if (m_isDestroyed)
            {
                return;
            }
            if (!gameObject.activeInHierarchy)
            {
                SetEnableSent(false);
                return;
            }
            if (!m_isAwake)
            {
                m_isAwake = true;
                Messages.Send(this, "Awake");
                if (m_isDestroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            SetEnableSent(m_Enabled);
        }

        private void SetEnableSent(bool value)
        {
            if (m_isOnEnableSent != value)
            {
                m_isOnEnableSent = value;
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal override void DestroyComponent()
        {
            if (m_isDestroyed)
            {
                return;
            }
            SetEnableSent(false);
            if (m_isAwake)
            {
                Messages.Send(this, "OnDestroy");
            }
            base.DestroyComponent();
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool isTrigger;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public class Mesh : Object
    {
        public Mesh(string name)
        {
            this.name = name;
        }
    }

    public class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public static class LayerMask
    {
        private static readonly string[] s_layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "NoCol" };

        public static int NameToLayer(string layerName)
        {
            // Names come from this fixed list, not from a project's layer settings; a name that is
            // not in the list gives -1.
            return Array.IndexOf(s_layerNames, layerName);
        }
    }

    /// <summary>
    /// Sends the engine's messages: the method of that name declared nearest to the component's
    /// own type, public or private. An exception in a message is logged, and the frame goes on.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<string, MethodInfo> s_cache = new Dictionary<string, MethodInfo>();

        internal static void Send(Component target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Length);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError("[Engine] Exception in " + target.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message, int argCount)
        {
            string key = type.FullName + "." + message + "/" + argCount;
            MethodInfo found;
            if (!s_cache.TryGetValue(key, out found))
            {
                for (Type t = type; found == null && t != typeof(Behaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == message && m.GetParameters().Length == argCount)
                        {
                            found = m;
                            break;
                        }
                    }
                }
                s_cache[key] = found;
            }
            return found;
        }
    }

    /// <summary>
    /// Copies what the engine serializes: public and [SerializeField] instance fields of types it
    /// can store, with arrays and [Serializable] classes copied by value and engine objects
    /// inside the copied hierarchy replaced by their copies.
    /// </summary>
    internal static class Serialization
    {
        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || Attribute.IsDefined(f, typeof(SerializeField))) && IsStorable(f.FieldType))
                    {
                        f.SetValue(target, CopyValue(f.GetValue(source), map));
                    }
                }
            }
        }

        private static bool IsStorable(Type type)
        {
            if (type.IsArray)
            {
                return IsStorable(type.GetElementType());
            }
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || Attribute.IsDefined(type, typeof(SerializableAttribute));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            // A null array or [Serializable] class field stays null in the copy, whereas the
            // engine's serializer gives an empty array or a new instance.
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            Object obj = value as Object;
            if (obj != null)
            {
                Object copied;
                return map.TryGetValue(obj, out copied) ? copied : obj;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            object result = Activator.CreateInstance(value.GetType());
            CopyFields(value, result, map);
            return result;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    /// <summary>
    /// Marks an inspector command; here the command is run by calling the method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Editor drawing; with no renderer here, it draws nothing.
    /// </summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
