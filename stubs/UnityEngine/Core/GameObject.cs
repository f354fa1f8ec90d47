// Stand-in for UnityEngine.GameObject (Unity engine, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject built here stays in one static list, in creation order, until it is
    /// destroyed. All and Find read that list instead of the loaded scenes.
    /// </summary>
    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        bool selfActive = true;
        string tagName = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            Type trType = typeof(Transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (typeof(Transform).IsAssignableFrom(t))
                    {
                        trType = t;
                    }
                }
            }
            tr = (Transform)CreateComponent(trType);
            tr.owner = this;
            this.components.Add(tr);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(t))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        internal static List<GameObject> All()
        {
            return all.ToList();
        }

        public Transform transform
        {
            get { return tr; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        public string tag
        {
            get { return tagName; }
            // Any string is accepted as a tag, and null or empty becomes Untagged, while Unity
            // throws when the tag is not defined in the tag manager.
            set { tagName = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag)
        {
            // The tags are compared as plain strings, so an undefined tag just gives false, while
            // Unity reports an error for a tag that is not defined.
            return tagName == tag;
        }

        public bool activeSelf
        {
            get { return selfActive; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!selfActive || isDestroyed)
                {
                    return false;
                }
                Transform p = tr != null ? tr.parent : null;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || isDestroyed)
            {
                return;
            }
            bool before = activeInHierarchy;
            selfActive = value;
            if (before != activeInHierarchy)
            {
                PropagateActivation(!before);
            }
        }

        internal void PropagateActivation(bool active)
        {
            foreach (Component c in components.ToArray())
            {
                if (!c.isDestroyed)
                {
                    c.ActivationChanged(active);
                }
            }
            foreach (Transform child in tr.ChildList())
            {
                if (child.gameObject.selfActive)
                {
                    child.gameObject.PropagateActivation(active);
                }
            }
        }

        static Component CreateComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                throw new ArgumentException("AddComponent requires a type derived from Component: " + type);
            }
            if (type.IsAbstract)
            {
                throw new ArgumentException("Cannot add an abstract component: " + type);
            }
            return (Component)Activator.CreateInstance(type, true);
        }

        internal Component CreateDetached(Type type)
        {
            Component c = CreateComponent(type);
            c.owner = this;
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (isDestroyed)
            {
                throw new InvalidOperationException("The GameObject has been destroyed.");
            }
            foreach (RequireComponentInfo req in RequireComponentInfo.For(componentType))
            {
                if (GetComponent(req.type) == null && !req.type.IsAbstract)
                {
                    AddComponent(req.type);
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(tr))
                {
                    return tr;
                }
                Transform replacement = (Transform)CreateComponent(componentType);
                replacement.owner = this;
                replacement.TakeOver(tr);
                components[components.IndexOf(tr)] = replacement;
                tr.isDestroyed = true;
                tr = replacement;
                replacement.Attached();
                return replacement;
            }
            // No [DisallowMultipleComponent] check is made, so another copy is always added, while
            // Unity refuses the duplicate.
            Component c = CreateComponent(componentType);
            c.owner = this;
            components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.isDestroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.isDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if ((c.GetType().Name == type || c.GetType().FullName == type) && !c.isDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => !c.isDestroyed).OfType<T>().ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type)
        {
            return components.Where(c => !c.isDestroyed && type.IsInstanceOfType(c)).ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in tr.ChildList())
            {
                foreach (GameObject g in child.gameObject.Descendants(includeInactive))
                {
                    yield return g;
                }
            }
        }

        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    yield return t.gameObject;
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject g in Descendants(includeInactive))
            {
                T c = g.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default(T);
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return Descendants(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (GameObject g in Ancestors(includeInactive))
            {
                T c = g.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default(T);
        }

        public Component GetComponentInParent(Type type)
        {
            return GetComponentInParent(type, false);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            return Ancestors(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            return Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                PropagateActivation(false);
            }
            DestroyTree();
            if (tr.parent != null)
            {
                tr.parent.RemoveChild(tr);
            }
        }

        void DestroyTree()
        {
            isDestroyed = true;
            all.Remove(this);
            foreach (Component c in components.ToArray())
            {
                if (!(c is Transform))
                {
                    c.DestroyNow();
                }
            }
            foreach (Transform child in tr.ChildList())
            {
                child.gameObject.DestroyTree();
            }
            tr.Detach();
            tr.isDestroyed = true;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject g in all.ToArray())
            {
                if (!g.activeInHierarchy)
                {
                    continue;
                }
                if (slash < 0)
                {
                    if (g.name == first)
                    {
                        return g;
                    }
                    continue;
                }
                if (g.name == first && (g.tr.parent == null || !name.StartsWith("/")))
                {
                    Transform t = g.tr.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy)
                    {
                        return t.gameObject;
                    }
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            return Primitives.Create(type);
        }
    }

    // The component types a [RequireComponent] attribute on a type asks for, read by reflection.
    internal struct RequireComponentInfo
    {
        public Type type;

        static readonly Dictionary<Type, RequireComponentInfo[]> cache = new Dictionary<Type, RequireComponentInfo[]>();

        public static RequireComponentInfo[] For(Type t)
        {
            RequireComponentInfo[] found;
            if (cache.TryGetValue(t, out found))
            {
                return found;
            }
            List<RequireComponentInfo> list = new List<RequireComponentInfo>();
            foreach (object a in t.GetCustomAttributes(true))
            {
                if (a.GetType().Name != "RequireComponent")
                {
                    continue;
                }
                foreach (FieldInfo f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType == typeof(Type) && f.GetValue(a) is Type rt && typeof(Component).IsAssignableFrom(rt))
                    {
                        list.Add(new RequireComponentInfo { type = rt });
                    }
                }
                foreach (PropertyInfo p in a.GetType().GetProperties())
                {
                    if (p.PropertyType == typeof(Type) && p.GetIndexParameters().Length == 0 && p.GetValue(a, null) is Type rt && typeof(Component).IsAssignableFrom(rt) && !list.Any(x => x.type == rt))
                    {
                        list.Add(new RequireComponentInfo { type = rt });
                    }
                }
            }
            found = list.ToArray();
            cache[t] = found;
            return found;
        }
    }
}
