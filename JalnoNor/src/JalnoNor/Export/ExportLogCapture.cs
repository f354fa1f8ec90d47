using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Gathers Unity log messages raised during an export so a failed run can be
    /// reported with its real cause.
    /// </summary>
    /// <remarks>
    /// Plain log messages are skipped; warnings, errors and exceptions are kept,
    /// up to maxLines. logMessageReceivedThreaded is used rather than
    /// logMessageReceived because messages can arrive off the main thread.
    /// </remarks>
    public class ExportLogCapture : MonoBehaviour
    {
        public bool capturing;
        public int maxLines = 200;
        public List<string> lines = new List<string>();
        readonly object gate = new object();

        /// <summary>
        /// Clearing before the capturing check means a second Begin starts a fresh list without
        /// subscribing twice.
        /// </summary>
        public void Begin()
        {
            // The handler can write from another thread, so the list is only touched under the
            // lock.
            lock (gate) { lines.Clear(); }
            if (capturing) return;
            capturing = true;
            Application.logMessageReceivedThreaded += OnLog;
        }

        public void End()
        {
            // The flag stops a second End, or OnDisable after End, from unsubscribing a handler
            // that is no longer attached.
            if (!capturing) return;
            capturing = false;
            Application.logMessageReceivedThreaded -= OnLog;
        }

        public List<string> Snapshot()
        {
            // A copy is returned so callers can read it while the handler keeps adding lines.
            lock (gate) { return new List<string>(lines); }
        }

        void OnLog(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Log) return;
            string line = type + ": " + message;
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
            {
                // Only the first stack frame is kept, so each exception stays on a single line.
                int cut = stackTrace.IndexOf('\n');
                line += " @ " + (cut > 0 ? stackTrace.Substring(0, cut) : stackTrace);
            }
            lock (gate)
            {
                // Lines past maxLines are dropped silently; the first errors, which usually name
                // the cause, are the ones kept.
                if (lines.Count < maxLines) lines.Add(line);
            }
        }

        void OnDisable() { End(); }
    }
}
