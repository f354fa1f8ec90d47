// Stand-in for the Unity player executable (JalnoNor.exe): the host's part of a built player.
// Runs the [RuntimeInitializeOnLoadMethod] methods of Assembly-CSharp around the making of the scene (one GameObject
// "Scene" holding TestSceneSetup, the scene bootstrap), then the frame loop until Application.Quit.
// It logs each command-line argument as "arg: [...]" at start. Environment variable JALNONOR_QUIT_AFTER_FRAMES=N makes the player quit after N frames (for tests and CI).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Player
{
    const int FrameMilliseconds = 16;

    static int Main(string[] args)
    {
        PlayerLoopHost.StartPlayerLog();
        foreach (string a in args)
        {
            Console.WriteLine("arg: [" + a + "]");
        }
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Debug.LogException(e.ExceptionObject as Exception);
        Assembly app = Assembly.Load("Assembly-CSharp");
        List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> initializers = FindInitializers(app);
        RunInitializers(initializers, RuntimeInitializeLoadType.SubsystemRegistration);
        RunInitializers(initializers, RuntimeInitializeLoadType.AfterAssembliesLoaded);
        RunInitializers(initializers, RuntimeInitializeLoadType.BeforeSplashScreen);
        RunInitializers(initializers, RuntimeInitializeLoadType.BeforeSceneLoad);
        Type setup = app.GetType("TestSceneSetup");
        if (setup != null)
        {
            new GameObject("Scene").AddComponent(setup);
        }
        RunInitializers(initializers, RuntimeInitializeLoadType.AfterSceneLoad);
        int quitAfter;
        if (int.TryParse(Environment.GetEnvironmentVariable("JALNONOR_QUIT_AFTER_FRAMES"), out quitAfter) && quitAfter > 0)
        {
            int frames = 0;
            PlayerLoopHost.EndOfFrame += () =>
            {
                if (++frames >= quitAfter)
                {
                    Application.Quit();
                }
            };
        }
        return PlayerLoopHost.Run(FrameMilliseconds);
    }

    static List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> FindInitializers(Assembly app)
    {
        List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> found = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
        Type[] types;
        try
        {
            types = app.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types.Where(t => t != null).ToArray();
        }
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        foreach (Type t in types)
        {
            if (t.IsGenericTypeDefinition)
            {
                continue;
            }
            foreach (MethodInfo m in t.GetMethods(flags))
            {
                RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a != null && m.GetParameters().Length == 0)
                {
                    found.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(a.loadType, m));
                }
            }
        }
        return found;
    }

    static void RunInitializers(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> initializers, RuntimeInitializeLoadType phase)
    {
        foreach (KeyValuePair<RuntimeInitializeLoadType, MethodInfo> entry in initializers)
        {
            if (entry.Key != phase)
            {
                continue;
            }
            try
            {
                entry.Value.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
