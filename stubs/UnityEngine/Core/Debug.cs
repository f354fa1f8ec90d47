// Stand-in for UnityEngine.Debug (Unity engine, not available here): writes to the console and raises Application's log events.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        public static bool isDebugBuild
        {
            // Always false in this stub, while Unity returns true in development builds.
            get { return false; }
        }

        public static void Log(object message)
        {
            Write(LogType.Log, message, null);
        }

        public static void Log(object message, Object context)
        {
            Write(LogType.Log, message, context);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), null);
        }

        public static void LogFormat(Object context, string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), context);
        }

        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args)
        {
            string text = string.Format(format, args);
            if (logOptions == LogOption.NoStacktrace)
            {
                Emit(logType, text, "");
            }
            else
            {
                Write(logType, text, context);
            }
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message, null);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, message, context);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message, null);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message, context);
        }

        public static void LogException(Exception exception)
        {
            LogException(exception, null);
        }

        public static void LogException(Exception exception, Object context)
        {
            string text = exception == null ? "Null exception" : exception.GetType().Name + ": " + exception.Message;
            Emit(LogType.Exception, text, exception != null ? exception.StackTrace ?? "" : "");
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        public static void Assert(bool condition, object message, Object context)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, context);
            }
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        /// <summary>
        /// Draws nothing, unlike Unity, which draws the line in the editor's Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true)
        {
        }

        /// <summary>
        /// Does nothing, while Unity pauses the editor.
        /// </summary>
        public static void Break()
        {
        }

        /// <summary>
        /// The context argument is ignored here, while Unity uses it to select the object from the
        /// editor's console.
        /// </summary>
        static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            // Log and Warning messages reach the log handlers with an empty stack trace here,
            // whereas Unity's default settings capture one for them too.
            Emit(type, text, type == LogType.Log || type == LogType.Warning ? "" : new StackTrace(2, false).ToString());
        }

        static readonly object consoleLock = new object();
        static StreamWriter playerLog;

        // Starts Player.log beside Application.consoleLogPath, keeping the previous run's as Player-prev.log.
        internal static void OpenPlayerLog()
        {
            try
            {
                string path = Application.consoleLogPath;
                string dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                string prev = Path.Combine(dir, "Player-prev.log");
                if (File.Exists(path))
                {
                    File.Copy(path, prev, true);
                }
                FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                lock (consoleLock)
                {
                    playerLog = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Player.log could not be opened: " + e.Message);
            }
        }

        static void Emit(LogType type, string text, string stackTrace)
        {
            lock (consoleLock)
            {
                if (playerLog != null)
                {
                    playerLog.WriteLine(text);
                    if (!string.IsNullOrEmpty(stackTrace))
                    {
                        playerLog.WriteLine(stackTrace);
                    }
                }
                if (type == LogType.Log)
                {
                    Console.Out.WriteLine(text);
                }
                else
                {
                    Console.Error.WriteLine(type + ": " + text);
                    if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
                    {
                        Console.Error.WriteLine(stackTrace);
                    }
                }
            }
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum LogOption
    {
        None = 0,
        NoStacktrace = 1
    }
}
