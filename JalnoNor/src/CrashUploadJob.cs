using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends a crash report to the upload endpoint in chunks, so no single request
/// has to carry a whole dump.
///
/// Wire protocol:
///   POST endpoint  multipart/form-data
///     id      32 hex chars, the same for every chunk of one file
///     offset  byte offset of this chunk
///     total   size of the whole file
///     name    file name as sent to the server
///     chunk   the bytes
///   Header: X-Upload-Token
///   Response: JSON that may carry "received", the number of bytes the server holds.
///
/// If the server reports a different byte count (received) the job resumes there,
/// so a dropped connection costs one chunk, not the whole file.
/// </summary>
public class CrashUploadJob : MonoBehaviour
{
    // --- config (override per platform before Begin if need be) ----------
    public string endpoint = "https://uploads.crashreports.example/upload/upload.php";
    public const string EndpointKey = "smp.crash.url";
    public string uploadToken = "YOUR_UPLOAD_TOKEN";
    public int chunkBytes = 4 * 1024 * 1024;
    public long maxFileBytes = 200L * 1024 * 1024;
    public int retriesPerChunk = 4;
    public int requestTimeoutSeconds = 60;

    // --- progress, read by the window ------------------------------------
    public bool isRunning;
    public bool finished;
    public bool failed;
    public float progress01;       // 0..1 across ALL bytes of ALL files, so one bar does the job
    public string statusText = "";
    public string lastError = "";

    /// <summary>Raised on the game thread when the send ends. true = everything up; false = see statusText.</summary>
    public event Action<bool> OnFinished;

    /// <summary>
    /// sentBytes counts across all files in the queue. plannedBytes is the total it is measured
    /// against.
    /// </summary>
    private long sentBytes;
    private long plannedBytes;

    /// <summary>Starts the upload. Does nothing if one is already running or no record was given.</summary>
    public void Begin(CrashReportRecord record, string contactNote, MemoryWatch watch)
    {
        // Run sets isRunning before its first yield, so a second Begin in the same frame is
        // already refused.
        if (isRunning || record == null) return;
        StartCoroutine(Run(record, contactNote, watch));
    }

    private IEnumerator Run(CrashReportRecord record, string contactNote, MemoryWatch watch)

    {
        isRunning = true;
        finished = false;
        failed = false;
        progress01 = 0f;
        sentBytes = 0L;
        statusText = "Preparing...";

        // ---- build the file list -------------------------------------
        // The info file goes up as its own plain text file beside the dump.
        List<string> queue = new List<string>();

        // The info file goes first in the queue. If it could not be written, it is simply left
        // out.
        string infoZip = WriteInfoFile(record, contactNote, watch);
        if (!string.IsNullOrEmpty(infoZip)) queue.Add(infoZip);

        for (int i = 0; i < record.files.Count; i++)
        {
            try
            {
                FileInfo fi = new FileInfo(record.files[i]);
                // Missing and empty files are skipped. A zero-length file would never enter the
                // chunk loop.
                if (!fi.Exists || fi.Length <= 0) continue;
                if (fi.Length > maxFileBytes)
                {
                    // Too big to send; leave it on disk for sending by hand.
                    continue;
                }
                queue.Add(record.files[i]);
            }
            catch (Exception) { /* locked or gone - just leave it on disk */ }
        }

        // The player log is worth having: it records what the game was doing right before.
        string log = CrashFolders.PlayerLogPath();
        if (!string.IsNullOrEmpty(log)) queue.Add(log);

        plannedBytes = 0L;
        for (int i = 0; i < queue.Count; i++)
        {
            // A file that cannot be measured adds 0 here. SendOneFile will fail on it later.
            try { plannedBytes += new FileInfo(queue[i]).Length; }
            catch (Exception) { }
        }
        // The minimum of 1 prevents division by zero when computing progress01.
        if (plannedBytes <= 0) plannedBytes = 1;

        // ---- send ------------------------------------------------------
        for (int q = 0; q < queue.Count; q++)
        {
            string path = queue[q];
            statusText = "Sending " + Path.GetFileName(path) + " (" + (q + 1) + " of " + queue.Count + ")...";

            // Every file of one report shares the record's stamp, so the server-side names group
            // together.
            yield return StartCoroutine(SendOneFile(path, record.Stamp()));
            // The first failed file stops the whole queue. Fail has already set the status text.
            if (failed) break;
        }

        isRunning = false;
        finished = true;
        if (!failed)
        {
            progress01 = 1f;
            statusText = "Report sent. Thank you - this is what makes the next build better.";
        }
        // OnFinished is raised on failure as well, with false.
        if (OnFinished != null) OnFinished(!failed);
    }

    /// <summary>Sends one file in chunks, resuming from the server's byte count after a failure.</summary>
    private IEnumerator SendOneFile(string path, string stamp)

    {
        long total;
        string openError = "";
        try { total = new FileInfo(path).Length; }
        catch (Exception ex) { total = 0; openError = ex.Message; }

        if (openError != "") { Fail("JalnoNor could not read " + Path.GetFileName(path) + ".", openError); yield break; }

        // A new id is made for each file, so the server keeps each file's chunks apart.
        string id = NewId();
        // The name sent to the server carries the stamp, so a crash found later can
        // be tied back to its folder.
        string sendName = "crash_" + stamp + "_" + SafeName(Path.GetFileName(path));

        long offset = 0;
        // fileStart is the overall byte position where this file begins. Per-chunk progress is
        // added to it.
        long fileStart = sentBytes;
        FileStream stream = null;
        // FileShare.ReadWrite lets a file still held open for writing, such as the player log, be
        // read.
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
        catch (Exception ex) { openError = ex.Message; }
        if (stream == null) { Fail("JalnoNor could not open " + Path.GetFileName(path) + ".", openError); yield break; }

        while (offset < total)
        {
            // Worked example: a 10 MiB file with 4 MiB chunks is read as 4, 4 and 2 MiB.
            int want = (int)Math.Min((long)chunkBytes, total - offset);
            byte[] buffer = new byte[want];

            // --- read the chunk off the main thread -------------------
            long readAt = offset;
            // Only one read task touches the stream at a time, because the coroutine waits below
            // before starting the next.
            Task<int> read = Task.Run(() =>
            {
                stream.Seek(readAt, SeekOrigin.Begin);
                int got = 0;
                while (got < want)
                {
                    int n = stream.Read(buffer, got, want - got);
                    if (n <= 0) break;
                    got += n;
                }
                return got;
            });
            while (!read.IsCompleted) yield return null;
            // A short read happens when the file shrank after its length was taken.
            if (read.IsFaulted || read.Result != want)
            {
                stream.Dispose();
                Fail("JalnoNor could not read all of " + Path.GetFileName(path) + ".", read.IsFaulted && read.Exception != null ? read.Exception.Message : "short read");
                yield break;
            }

            // --- send it, retrying and re-syncing on failure ----------
            bool sent = false;
            // retriesPerChunk = 4 allows five attempts per chunk.
            for (int attempt = 0; attempt <= retriesPerChunk && !sent; attempt++)
            {
                WWWForm form = new WWWForm();
                form.AddField("id", id);
                form.AddField("offset", offset.ToString());
                form.AddField("total", total.ToString());
                form.AddField("name", sendName);
                form.AddBinaryData("chunk", buffer, "chunk.bin", "application/octet-stream");

                UnityWebRequest req = UnityWebRequest.Post(PlayerPrefs.GetString(EndpointKey, endpoint), form);
                req.SetRequestHeader("X-Upload-Token", uploadToken);
                req.timeout = requestTimeoutSeconds;

                yield return req.SendWebRequest();

                bool ok = req.result == UnityWebRequest.Result.Success;
                long code = req.responseCode;
                // The body is read before Dispose, because the download handler goes away with the
                // request.
                string body = req.downloadHandler != null ? req.downloadHandler.text : "";
                req.Dispose();

                if (ok)
                {
                    sent = true;
                    offset += want;
                    // sentBytes is recomputed from fileStart rather than accumulated, so a resent
                    // chunk is never counted twice.
                    sentBytes = fileStart + offset;
                    progress01 = Mathf.Clamp01((float)(sentBytes / (double)plannedBytes));

                    // Trust the server's count rather than our own arithmetic, so the
                    // two never drift out of step.
                    long srvReceived = ParseReceived(body);
                    // A server count that differs moves offset backward or forward. The next loop
                    // pass reads from that point.
                    if (srvReceived >= 0 && srvReceived != offset)
                    {
                        offset = srvReceived;
                        sentBytes = fileStart + offset;
                    }
                }
                else if (code == 409)
                {
                    // Our offset was off - jump to where the server says it got to.
                    long srvReceived = ParseReceived(body);
                    if (srvReceived >= 0 && srvReceived != offset)
                    {
                        offset = srvReceived;
                        sentBytes = fileStart + offset;
                        // The buffer holds bytes for the old offset, so leave the attempt loop
                        // and let the outer loop read the chunk from the new offset.
                        sent = true;
                        break;
                    }
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                else
                {
                    if (attempt >= retriesPerChunk)
                    {
                        stream.Dispose();
                        Fail("The report could not be sent right now.", "HTTP " + code);
                        yield break;
                    }
                    // Back-off grows by one second per attempt: 1, 2, 3 then 4 s.
                    yield return new WaitForSecondsRealtime(1f + attempt);
                }
            }

            // Reached when every attempt ended without success, for example all 409 responses.
            if (!sent)
            {
                stream.Dispose();
                Fail("The report could not be sent right now.", "chunk at offset " + offset + " refused");
                yield break;
            }
        }

        stream.Dispose();
    }

    /// <summary>
    /// Fail clears isRunning itself. Run also clears it after the loop breaks.
    /// </summary>
    private void Fail(string userText, string detail)
    {
        failed = true;
        isRunning = false;
        statusText = userText + " You can send the files by hand instead - use Show Files below.";
        lastError = detail;
        Debug.LogWarning("[CrashUploadJob] " + userText + " Details: " + detail);
    }

    /// <summary>Pulls the "received" number out of {"ok":true,"complete":false,"received":817}. -1 if absent.</summary>
    private static long ParseReceived(string body)
    {
        // Only an unquoted, non-negative integer is accepted, with spaces allowed after the colon.
        // "received": 817 gives 817. A quoted or negative value gives -1.
        if (string.IsNullOrEmpty(body)) return -1;
        int i = body.IndexOf("\"received\"", StringComparison.Ordinal);
        if (i < 0) return -1;
        int colon = body.IndexOf(':', i);
        if (colon < 0) return -1;
        int e = colon + 1;
        while (e < body.Length && body[e] == ' ') e++;
        int s = e;
        while (e < body.Length && char.IsDigit(body[e])) e++;
        if (e == s) return -1;
        long v;
        return long.TryParse(body.Substring(s, e - s), out v) ? v : -1;
    }

    /// <summary>32 lowercase hex characters. System.Random is fine here - this only has to be unique, not secret.</summary>
    private static string NewId()
    {
        StringBuilder sb = new StringBuilder(32);
        // The seed mixes the tick count with a GUID hash, so two ids made in the same tick still
        // differ.
        System.Random rnd = new System.Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        const string hex = "0123456789abcdef";
        for (int i = 0; i < 32; i++) sb.Append(hex[rnd.Next(16)]);
        return sb.ToString();
    }

    /// <summary>
    /// Keeps a name to [A-Za-z0-9._-]; every other character becomes '_'.
    /// </summary>
    public static string SafeName(string name)
    {
        // An empty name becomes "upload.bin". For example, "my log (1).txt" becomes
        // "my_log__1_.txt".
        if (string.IsNullOrEmpty(name)) return "upload.bin";
        StringBuilder sb = new StringBuilder(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            bool keep = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                        (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-';
            sb.Append(keep ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes the text sidecar to the temporary cache folder (always writable on a
    /// player) and returns its path. It is uploaded as a plain .txt, not zipped, so
    /// the server keeps it readable instead of burying it inside an archive.
    /// </summary>
    public string WriteInfoFile(CrashReportRecord record, string contactNote, MemoryWatch watch)
    {
        try
        {
            // The path depends only on the stamp, so a retry overwrites the earlier info file for
            // the same crash.
            string path = Path.Combine(Application.temporaryCachePath, "crash_" + record.Stamp() + "_info.txt");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("JalnoNor crash report");
            sb.AppendLine("Version: " + Application.version);
            sb.AppendLine("Unity platform: " + Application.platform);
            sb.AppendLine("Crash time (UTC): " + record.whenUtc.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Sent (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Crash folder: " + record.folder);
            sb.AppendLine("Files: " + record.files.Count + " (" + record.SizeText() + ")");
            sb.AppendLine("OS: " + SystemInfo.operatingSystem);
            sb.AppendLine("CPU: " + SystemInfo.processorType + " x" + SystemInfo.processorCount);
            sb.AppendLine("System RAM: " + SystemInfo.systemMemorySize + " MB");
            sb.AppendLine("GPU: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceVersion + ", " + SystemInfo.graphicsMemorySize + " MB)");
            sb.AppendLine("Device id: " + SystemInfo.deviceUniqueIdentifier);
            if (watch != null)
            {
                sb.AppendLine("--- memory now ---");
                sb.AppendLine(watch.DetailText());
            }
            sb.AppendLine("--- what the user said ---");
            sb.AppendLine(string.IsNullOrEmpty(contactNote) ? "(nothing)" : contactNote);

            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[CrashUploadJob] Could not write the info file: " + ex.Message);
            return "";
        }
    }
}
