using System;
using System.IO;
using System.Threading;
using UnityEngine;

/// Retry-on-sharing-violation wrapper for file reads and writes.
///
/// Why this exists: cloud-sync clients (OneDrive, Dropbox, iCloud) and antiviruses scan or
/// lock a file for a short while the instant it is touched. Such a transient handle
/// surfaces as:
///
///   System.IO.IOException: The process cannot access the file '...' because it is being
///   used by another process. (0x80070020)
///
/// That lock is usually gone within a second, so a bounded retry turns a hard import/save
/// failure into a barely perceptible pause. The retried operation should be an idempotent
/// whole-file read or whole-file overwrite, so running it twice cannot double-apply anything.
///
/// Only sharing violations are retried. Permission failures, corrupt archives, full disks and
/// missing files are NOT - retrying those only delays an error that will not fix itself.
public static class FileOpRetry
{
    /// Win32 codes that mean "another process has the file open".
    /// 0x20 = ERROR_SHARING_VIOLATION, 0x21 = ERROR_LOCK_VIOLATION.
    /// Surfaces through .NET as an IOException whose HResult is 0x80070020 / 0x80070021.
    const int ErrorSharingViolation = 32;
    const int ErrorLockViolation = 33;

    /// Wait between attempts: 100, then 300, then 900 ms, then give up.
    /// At most ~1.3 s added, and only when the file is actually locked.
    public static readonly int[] BackoffMs = { 100, 300, 900 };

    public static void Run(Action op, string what)
    {
        if (op == null) return;

        // There are four attempts at most: the first plus one per backoff entry.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                op();
                // Logs only when a retry was needed.
                if (attempt > 0)
                {
                    Debug.Log("[FileOpRetry] " + what + " succeeded on attempt " + (attempt + 1) + ".");
                }
                return;
            }
            catch (Exception e)
            {
                // A bare throw keeps the original stack trace.
                if (!IsSharingViolation(e)) throw;              // not ours - propagate unchanged
                // Example: the fourth failure has attempt 3, which equals BackoffMs.Length, so it
                // gives up after 100 + 300 + 900 ms of waiting.
                if (attempt >= BackoffMs.Length)
                {
                    Debug.LogWarning("[FileOpRetry] " + what + " still blocked after "
                                     + (attempt + 1) + " attempts; giving up. " + e.Message);
                    throw;
                }
                Debug.LogWarning("[FileOpRetry] " + what + " blocked by another process (attempt "
                                 + (attempt + 1) + "); retrying in " + BackoffMs[attempt] + "ms. " + e.Message);
                // Blocks the calling thread for the whole wait.
                Thread.Sleep(BackoffMs[attempt]);
            }
        }
    }

    /// Retries `op` and hands back whatever it produced on the attempt that succeeded.
    /// A failed final attempt throws instead of returning.
    public static T Run<T>(Func<T> op, string what)
    {
        T result = default(T);
        // Run returns normally only after op succeeded, so result always holds the value of a
        // successful call.
        Run(() => { result = op(); }, what);
        return result;
    }

    public static bool IsSharingViolation(Exception e)
    {
        if (e == null) return false;
        // Only IO and access exceptions can carry a sharing/lock violation code.
        if (!(e is IOException) && !(e is UnauthorizedAccessException)) return false;
        // Example: 0x80070020 & 0xFFFF is 0x20, which is 32.
        int win32 = e.HResult & 0xFFFF;
        return win32 == ErrorSharingViolation || win32 == ErrorLockViolation;
    }
}
