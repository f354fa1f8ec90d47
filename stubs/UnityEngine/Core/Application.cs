// Stand-in for UnityEngine.Application and RuntimePlatform (Unity engine, not available here).
using System;
using System.IO;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Func<bool> wantsToQuit;

        public static event Action quitting;

        public static event Action<string> deepLinkActivated;

        /// <summary>
        /// productName, companyName and version are fixed values here, where Unity reads them from
        /// the project's player settings.
        /// </summary>
        public static string productName { get; } = "JalnoNor";

        public static string companyName { get; } = "JalnoNor";

        public static string version { get; } = "1.0";

        public static string unityVersion
        {
            get { return "6000.0.0f1"; }
        }

        public static string buildGUID
        {
            get { return ""; }
        }

        public static string dataPath
        {
            get { return Path.Combine(baseDir, "JalnoNor_Data").Replace('\\', '/'); }
        }

        public static string streamingAssetsPath
        {
            get { return dataPath + "/StreamingAssets"; }
        }

        public static string persistentDataPath
        {
            get { return EnsureFolder(PersistentRoot()); }
        }

        public static string temporaryCachePath
        {
            get { return EnsureFolder(Path.Combine(Path.Combine(Path.GetTempPath(), companyName), productName)); }
        }

        public static string consoleLogPath
        {
            // Player.log always goes under the persistent data folder here, whereas Unity's macOS
            // player writes it under ~/Library/Logs.
            get { return Path.Combine(PersistentRoot(), "Player.log").Replace('\\', '/'); }
        }

        static string PersistentRoot()
        {
            string root;
            if (platform == RuntimePlatform.WindowsPlayer)
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData/LocalLow");
            }
            else if (platform == RuntimePlatform.OSXPlayer)
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support");
            }
            else
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                {
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                }
                root = Path.Combine(config, "unity3d");
            }
            return Path.Combine(Path.Combine(root, companyName), productName).Replace('\\', '/');
        }

        static string EnsureFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
            return path.Replace('\\', '/');
        }

        public static RuntimePlatform platform
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT:
                    case PlatformID.Win32Windows:
                        return RuntimePlatform.WindowsPlayer;
                    case PlatformID.MacOSX:
                        return RuntimePlatform.OSXPlayer;
                    default:
                        return Directory.Exists("/System/Library/CoreServices") ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
                }
            }
        }

        public static bool isPlaying
        {
            get { return PlayerLoopHost.isRunning; }
        }

        public static bool isEditor
        {
            get { return false; }
        }

        public static bool isMobilePlatform
        {
            get { return false; }
        }

        public static bool isFocused { get; internal set; } = true;

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            PlayerLoopHost.RequestQuit(exitCode);
        }

        /// <summary>
        /// Does nothing, unlike Unity, which opens the URL with the system's default handler.
        /// </summary>
        public static void OpenURL(string url)
        {
        }

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            return AsyncOperation.Finished();
        }

        public static bool HasUserAuthorization(UserAuthorization mode)
        {
            return false;
        }

        internal static bool ConfirmQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null)
            {
                return true;
            }
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                if (!h())
                {
                    return false;
                }
            }
            return true;
        }

        internal static void RaiseQuitting()
        {
            Action q = quitting;
            if (q != null)
            {
                q();
            }
        }

        [ThreadStatic]
        static bool inLogHandler;

        /// <summary>
        /// Both events run on whichever thread logged. Unity raises logMessageReceived only on the
        /// main thread, but here those handlers also run for logs from worker threads.
        /// </summary>
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (inLogHandler)
            {
                return;
            }
            inLogHandler = true;
            try
            {
                LogCallback threaded = logMessageReceivedThreaded;
                if (threaded != null)
                {
                    threaded(condition, stackTrace, type);
                }
                LogCallback main = logMessageReceived;
                if (main != null)
                {
                    main(condition, stackTrace, type);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Exception in a log handler: " + e);
            }
            finally
            {
                inLogHandler = false;
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }
}
