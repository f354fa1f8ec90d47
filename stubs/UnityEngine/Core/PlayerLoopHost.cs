// The player loop of the engine stand-in (Unity's own loop is not available here): the player host drives it, frame by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace UnityEngine
{
    public static class PlayerLoopHost
    {
        sealed class InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public float due;
            public float repeat;
        }

        sealed class PendingDestroy
        {
            public Object target;
            public float due;
        }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly List<PendingDestroy> destroys = new List<PendingDestroy>();
        static bool quitRequested;
        static readonly Stopwatch frameClock = new Stopwatch();
        static readonly Stopwatch phaseClock = new Stopwatch();

        // Runs once a frame after Update and the coroutines, before LateUpdate (UI Toolkit's scheduler hooks here).
        public static event Action PerFrame;

        // Runs at the end of every frame, after LateUpdate and WaitForEndOfFrame coroutines.
        public static event Action EndOfFrame;

        public static bool isRunning { get; private set; }

        static int exitCode;

        // Keeps behaviours sorted by [DefaultExecutionOrder], in the order they were added within one order.
        internal static void Register(MonoBehaviour b)
        {
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].messages.order > b.messages.order)
            {
                i--;
            }
            behaviours.Insert(i, b);
        }

        internal static void Unregister(MonoBehaviour b)
        {
            behaviours.Remove(b);
        }

        internal static void AddCoroutine(Coroutine c)
        {
            coroutines.Add(c);
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            invokes.Add(new InvokeEntry { target = target, method = method, due = Time.time + Math.Max(0f, time), repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(e => ReferenceEquals(e.target, target) && (method == null || e.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            return invokes.Any(e => ReferenceEquals(e.target, target) && (method == null || e.method == method));
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (!isRunning && delay <= 0f)
            {
                target.DestroyNow();
                return;
            }
            if (delay <= 0f && target.destroyPending)
            {
                return;
            }
            target.destroyPending = true;
            destroys.Add(new PendingDestroy { target = target, due = Time.time + Math.Max(0f, delay) });
        }

        // Asks the loop to stop after the current frame (Application.Quit).
        internal static void RequestQuit(int code)
        {
            if (quitRequested)
            {
                return;
            }
            if (!Application.ConfirmQuit())
            {
                return;
            }
            exitCode = code;
            quitRequested = true;
        }

        // Writes every later log message to Player.log as well, as a built player does.
        public static void StartPlayerLog()
        {
            Debug.OpenPlayerLog();
        }

        // Runs frames until Application.Quit, one every frameMilliseconds (or 1/Application.targetFrameRate s); then shuts the scene down.
        public static int Run(int frameMilliseconds)
        {
            isRunning = true;
            while (!quitRequested)
            {
                RunFrame();
                if (!quitRequested)
                {
                    int period = Application.targetFrameRate > 0 ? 1000 / Application.targetFrameRate : frameMilliseconds;
                    Thread.Sleep(Math.Max(1, period - (int)ProfilerStats.lastWorkMs));
                }
            }
            Shutdown();
            return exitCode;
        }

        // One frame: Start, Update, Invoke, coroutines, PerFrame, LateUpdate, end-of-frame coroutines, Destroy.
        internal static void RunFrame()
        {
            // This frame has no FixedUpdate or physics step, unlike Unity's player loop, which
            // calls FixedUpdate before Update.
            isRunning = true;
            if (frameClock.IsRunning)
            {
                ProfilerStats.Set("Main Thread", frameClock.Elapsed.Ticks * 100);
            }
            frameClock.Restart();
            Time.BeginFrame();
            MonoBehaviour[] snapshot = behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    object r = b.Send(b.messages.start);
                    if (r is System.Collections.IEnumerator routine && b.isActiveAndEnabled)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            phaseClock.Restart();
            SendToStarted(snapshot, b => b.messages.update);
            Measure("BehaviourUpdate");
            RunInvokes();
            RunCoroutines(false);
            Measure("CoroutinesDelayedCalls");
            Action perFrame = PerFrame;
            if (perFrame != null)
            {
                foreach (Action a in perFrame.GetInvocationList())
                {
                    try
                    {
                        a();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            Measure("UIElementsRuntimeUtility.UpdateRuntimePanels");
            Animation.UpdateAll(Time.deltaTime);
            SendToStarted(behaviours.ToArray(), b => b.messages.lateUpdate);
            Measure("LateBehaviourUpdate");
            RunCoroutines(true);
            Action end = EndOfFrame;
            if (end != null)
            {
                try
                {
                    end();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            RunDestroys();
            ProfilerStats.lastWorkMs = frameClock.Elapsed.TotalMilliseconds;
            ProfilerStats.Set("PlayerLoop", frameClock.Elapsed.Ticks * 100);
        }

        static void Measure(string marker)
        {
            ProfilerStats.Set(marker, phaseClock.Elapsed.Ticks * 100);
            phaseClock.Restart();
        }

        static void SendToStarted(MonoBehaviour[] list, Func<MonoBehaviour, System.Reflection.MethodInfo> pick)
        {
            foreach (MonoBehaviour b in list)
            {
                System.Reflection.MethodInfo m = pick(b);
                if (m != null && b.started && b.isActiveAndEnabled)
                {
                    b.Send(m);
                }
            }
        }

        static void RunInvokes()
        {
            foreach (InvokeEntry e in invokes.ToArray())
            {
                if (e.target.isDestroyed)
                {
                    invokes.Remove(e);
                    continue;
                }
                if (e.due > Time.time || !invokes.Contains(e))
                {
                    continue;
                }
                if (e.repeat > 0f)
                {
                    e.due += e.repeat;
                }
                else
                {
                    invokes.Remove(e);
                }
                if (!e.target.ReceiveMessage(e.method, null))
                {
                    Debug.LogError("Trying to Invoke method: " + e.target.GetType().Name + "." + e.method + " couldn't be called.");
                    invokes.Remove(e);
                }
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            int frame = Time.frameCount;
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.finished || c.owner.isDestroyed)
                {
                    continue;
                }
                if (c.Ready(endOfFrame) && (endOfFrame || c.lastStep != frame))
                {
                    c.Step();
                }
            }
            coroutines.RemoveAll(c => c.finished || c.owner.isDestroyed);
            foreach (MonoBehaviour b in behaviours)
            {
                b.coroutines.RemoveAll(c => c.finished);
            }
        }

        static void RunDestroys()
        {
            foreach (PendingDestroy d in destroys.ToArray())
            {
                if (d.due <= Time.time)
                {
                    destroys.Remove(d);
                    d.target.DestroyNow();
                }
            }
        }

        static void Shutdown()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.isDestroyed)
                {
                    b.Send(b.messages.onApplicationQuit);
                }
            }
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (GameObject g in GameObject.All())
            {
                if (!g.isDestroyed && g.transform.parent == null)
                {
                    g.DestroyNow();
                }
            }
            isRunning = false;
        }
    }
}
