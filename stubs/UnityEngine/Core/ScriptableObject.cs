// Stand-in for UnityEngine.ScriptableObject (Unity engine, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        static readonly List<ScriptableObject> live = new List<ScriptableObject>();

        internal static List<ScriptableObject> All()
        {
            return live.Where(s => !s.isDestroyed).ToList();
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            live.Add(so);
            so.Call("Awake");
            so.Call("OnEnable");
            return so;
        }

        /// <summary>
        /// Assembly.GetType needs the namespace-qualified name, so here a bare class name of a type
        /// declared inside a namespace finds nothing and gives null.
        /// </summary>
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(className, false);
                if (t != null && typeof(ScriptableObject).IsAssignableFrom(t))
                {
                    return CreateInstance(t);
                }
            }
            return null;
        }

        void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        m.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e, this);
                    }
                    return;
                }
            }
        }

        internal override Object InstantiateCopy()
        {
            ScriptableObject copy = (ScriptableObject)base.InstantiateCopy();
            live.Add(copy);
            copy.Call("Awake");
            copy.Call("OnEnable");
            return copy;
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }
            Call("OnDisable");
            Call("OnDestroy");
            base.DestroyNow();
            live.Remove(this);
        }
    }
}
