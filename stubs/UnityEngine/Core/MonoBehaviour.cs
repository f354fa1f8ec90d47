// Stand-in for UnityEngine.MonoBehaviour (Unity engine, not available here); its messages are sent by PlayerLoopHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool enableSent;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        internal MessageTable messages;

        internal override void Attached()
        {
            messages = MessageTable.For(GetType());
            PlayerLoopHost.Register(this);
            if (owner.activeInHierarchy)
            {
                SendAwake();
                SendEnable();
            }
        }

        internal override void ResetForClone()
        {
            awoken = false;
            started = false;
            enableSent = false;
            coroutines = new List<Coroutine>();
        }

        internal void SendAwake()
        {
            if (awoken)
            {
                return;
            }
            awoken = true;
            Send(messages.awake);
        }

        internal void SendEnable()
        {
            if (enableSent || !enabled || isDestroyed || !owner.activeInHierarchy)
            {
                return;
            }
            enableSent = true;
            Send(messages.onEnable);
        }

        internal void SendDisable()
        {
            if (!enableSent)
            {
                return;
            }
            enableSent = false;
            Send(messages.onDisable);
        }

        internal override void ActivationChanged(bool active)
        {
            if (active)
            {
                SendAwake();
                SendEnable();
            }
            else
            {
                SendDisable();
                StopAllCoroutines();
            }
        }

        internal override void EnabledChanged(bool value)
        {
            if (value)
            {
                SendEnable();
            }
            else
            {
                SendDisable();
            }
        }

        internal override void Detach()
        {
            SendDisable();
            StopAllCoroutines();
            CancelInvoke();
            if (awoken)
            {
                Send(messages.onDestroy);
            }
            PlayerLoopHost.Unregister(this);
        }

        internal object Send(MethodInfo m, params object[] args)
        {
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(this, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
            return null;
        }

        internal bool ReceiveMessage(string methodName, object value)
        {
            MethodInfo m = messages.Find(methodName, value);
            if (m == null)
            {
                return false;
            }
            if (m.GetParameters().Length == 0)
            {
                Send(m);
            }
            else
            {
                Send(m, value);
            }
            return true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner == null || !owner.activeInHierarchy || isDestroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            coroutines.Add(c);
            PlayerLoopHost.AddCoroutine(c);
            c.Step();
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = messages.Find(methodName, value);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutine(routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
                coroutines.Remove(routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.routine, routine))
                {
                    StopCoroutine(c);
                }
            }
        }

        /// <summary>
        /// Unity's string overload stops only coroutines that were started with the string overload
        /// and the same method name; this stub stops every running coroutine whose iterator type
        /// name begins with "&lt;methodName&gt;", so it also stops ones started from an IEnumerator
        /// of that method.
        /// </summary>
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                string n = c.routine.GetType().Name;
                if (n.StartsWith("<" + methodName + ">", StringComparison.Ordinal))
                {
                    StopCoroutine(c);
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Stop();
            }
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time)
        {
            PlayerLoopHost.AddInvoke(this, methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            PlayerLoopHost.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke()
        {
            PlayerLoopHost.CancelInvoke(this, null);
        }

        public void CancelInvoke(string methodName)
        {
            PlayerLoopHost.CancelInvoke(this, methodName);
        }

        public bool IsInvoking()
        {
            return PlayerLoopHost.IsInvoking(this, null);
        }

        public bool IsInvoking(string methodName)
        {
            return PlayerLoopHost.IsInvoking(this, methodName);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    // The message methods a MonoBehaviour type declares, found by reflection (any visibility, base types too).
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> cache = new Dictionary<Type, MessageTable>();
        readonly Type type;
        readonly Dictionary<string, MethodInfo[]> byName = new Dictionary<string, MethodInfo[]>();
        public MethodInfo awake, onEnable, start, update, lateUpdate, fixedUpdate, onDisable, onDestroy, onApplicationQuit;
        public readonly int order;

        MessageTable(Type type)
        {
            this.type = type;
            awake = FindNoArgs("Awake");
            onEnable = FindNoArgs("OnEnable");
            start = FindNoArgs("Start");
            update = FindNoArgs("Update");
            lateUpdate = FindNoArgs("LateUpdate");
            fixedUpdate = FindNoArgs("FixedUpdate");
            onDisable = FindNoArgs("OnDisable");
            onDestroy = FindNoArgs("OnDestroy");
            onApplicationQuit = FindNoArgs("OnApplicationQuit");
            DefaultExecutionOrder attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            order = attribute != null ? attribute.order : 0;
        }

        public static MessageTable For(Type t)
        {
            lock (cache)
            {
                MessageTable m;
                if (!cache.TryGetValue(t, out m))
                {
                    m = new MessageTable(t);
                    cache[t] = m;
                }
                return m;
            }
        }

        MethodInfo[] All(string name)
        {
            MethodInfo[] found;
            if (byName.TryGetValue(name, out found))
            {
                return found;
            }
            List<MethodInfo> list = new List<MethodInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                    {
                        list.Add(m);
                    }
                }
            }
            found = list.ToArray();
            byName[name] = found;
            return found;
        }

        MethodInfo FindNoArgs(string name)
        {
            foreach (MethodInfo m in All(name))
            {
                if (m.GetParameters().Length == 0)
                {
                    return m;
                }
            }
            return null;
        }

        public MethodInfo Find(string name, object value)
        {
            lock (cache)
            {
                MethodInfo noArgs = null;
                foreach (MethodInfo m in All(name))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0)
                    {
                        noArgs = noArgs ?? m;
                    }
                    else if (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))
                    {
                        return m;
                    }
                }
                return noArgs;
            }
        }
    }
}
