// Stand-in for UnityEngine.Object (Unity engine, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        int instanceId;
        string objectName = "";
        internal bool isDestroyed;
        internal bool destroyPending;

        static readonly Dictionary<int, WeakReference> byId = new Dictionary<int, WeakReference>();

        public Object()
        {
            instanceId = NewId(this);
        }

        static int NewId(Object o)
        {
            int id = Interlocked.Decrement(ref lastId);
            lock (byId)
            {
                byId[id] = new WeakReference(o);
                if ((id & 4095) == 0)
                {
                    foreach (int dead in byId.Where(kv => !kv.Value.IsAlive).Select(kv => kv.Key).ToList())
                    {
                        byId.Remove(dead);
                    }
                }
            }
            return id;
        }

        // The live object with the given instance id, or null.
        internal static Object FromInstanceId(int id)
        {
            lock (byId)
            {
                WeakReference w;
                Object o = byId.TryGetValue(id, out w) ? w.Target as Object : null;
                return o != null && !o.isDestroyed ? o : null;
            }
        }

        // Every live object that is not destroyed, assets included.
        internal static List<Object> AllLive()
        {
            lock (byId)
            {
                return byId.Values.Select(w => w.Target as Object).Where(o => o != null && !o.isDestroyed).ToList();
            }
        }

        public string name
        {
            get { return NameGet(); }
            set { NameSet(value); }
        }

        internal virtual string NameGet()
        {
            return objectName;
        }

        internal virtual void NameSet(string value)
        {
            objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public EntityId GetEntityId()
        {
            return EntityId.Of(instanceId);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object))
            {
                return false;
            }
            return this == o;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.isDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // The copy Instantiate makes of an object that is not part of a GameObject; engine types deepen it where needed.
        internal virtual Object InstantiateCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = NewId(copy);
            copy.isDestroyed = false;
            copy.destroyPending = false;
            return copy;
        }

        // Called once when the object is really destroyed; engine types release their data here.
        internal virtual void DestroyNow()
        {
            isDestroyed = true;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            PlayerLoopHost.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys any object it is given; Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>
        /// The empty body makes this a no-op in this stub; Unity moves the target's root GameObject
        /// into a separate scene so that it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Instantiate(original, position, rotation, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            Object copy = Instantiate(original, parent, false);
            Transform t = TransformOf(copy);
            if (t != null)
            {
                t.SetPositionAndRotation(position, rotation);
            }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            return Instantiate(original, null, true);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Instantiate(original, parent, false);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject go = original as GameObject;
            Component comp = original as Component;
            if (go == null && comp != null)
            {
                go = comp.gameObject;
            }
            if (go != null)
            {
                GameObject clone = ObjectCloner.CloneGameObject(go, parent, instantiateInWorldSpace);
                if (comp != null)
                {
                    int index = go.components.IndexOf(comp);
                    return clone.components[index];
                }
                return clone;
            }
            Object copy = original.InstantiateCopy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static Transform TransformOf(Object o)
        {
            GameObject go = o as GameObject;
            if (go != null)
            {
                return go.transform;
            }
            Component c = o as Component;
            return c != null ? c.transform : null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T), false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), includeInactive);
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectOfType(type, false);
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            return FindAll(type, includeInactive).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindAll(typeof(T), false).Cast<T>().ToArray();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return FindAll(type, false).ToArray();
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return FindAll(type, includeInactive).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Sorted(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return Sorted(FindAll(type, findObjectsInactive == FindObjectsInactive.Include), sortMode).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        }

        public static Object FindFirstObjectByType(Type type)
        {
            return FindAll(type, false).FirstOrDefault();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return FindFirstObjectByType<T>(findObjectsInactive);
        }

        public static Object FindAnyObjectByType(Type type)
        {
            return FindAll(type, false).FirstOrDefault();
        }

        static IEnumerable<Object> Sorted(IEnumerable<Object> items, FindObjectsSortMode mode)
        {
            if (mode == FindObjectsSortMode.InstanceID)
            {
                return items.OrderBy(o => o.GetInstanceID());
            }
            return items;
        }

        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.All())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c.isDestroyed || !type.IsInstanceOfType(c))
                    {
                        continue;
                    }
                    yield return c;
                }
            }
            foreach (Object o in ScriptableObject.All())
            {
                if (type.IsInstanceOfType(o))
                {
                    yield return o;
                }
            }
        }
    }
}
