using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// Auto-uploader for the "something went wrong" card. Sends the (already redacted) Player.log for ONE session,
/// opt-in per send, only after you press Send. The endpoint is a relay you point this at. This never runs on its own.
///
/// With no endpoint configured it quietly does nothing.
///
/// Threading: uses Unity's UnityWebRequest coroutine, not a raw Thread. The payload is built on the main thread
/// and posted on the main loop, which never blocks because SendWebRequest is asynchronous.
public class CrashReportUploader : MonoBehaviour
{
    /// HTTPS POST target. Leave empty to disable upload entirely.
    public string endpointUrl = "";

    /// Shared secret sent in a request header. Empty means no auth header is sent.
    public string apiKey = "";

    /// Per-request timeout in seconds.
    public int timeoutSeconds = 15;

    /// <summary>
    /// Set only while a post is in flight; Send checks it so a second press cannot start a second
    /// upload.
    /// </summary>
    [HideInInspector] public bool sending;
    [HideInInspector] public string lastResult = "";

    /// True once an endpoint is set and is https (http is refused so a key never rides in cleartext).
    public bool IsConfigured()
    {
        // An http endpoint counts as not configured, so the key header is never sent over an
        // unencrypted link.
        return !string.IsNullOrEmpty(endpointUrl) && endpointUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
    }

    /// Sends the report for the given scan. Safe to call repeatedly; a second call while one is in flight is ignored.
    public void Send(PlayerLogScanResult scan, string userNote)
    {
        if (!IsConfigured())
        {
            Debug.Log("[CrashReportUploader] No endpoint configured; nothing sent.");
            return;
        }

        // This check comes before building the payload, so a repeated press does not read and
        // redact the log again.
        if (sending)
        {
            return;
        }

        if (scan == null)
        {
            return;
        }

        // An empty result means the log could not be read, redacted, or was empty, and sending
        // nothing beats sending a report without its log.
        string json = BuildJson(scan, userNote);
        if (string.IsNullOrEmpty(json))
        {
            Debug.LogWarning("[CrashReportUploader] Report not built; nothing sent.");
            return;
        }

        StartCoroutine(Post(json));
    }

    private IEnumerator Post(string json)
    {
        // Set at the start of the coroutine; Send only ever starts it after its own checks have
        // passed.
        sending = true;

        UnityWebRequest req = new UnityWebRequest(endpointUrl, UnityWebRequest.kHttpVerbPOST);
        byte[] body = Encoding.UTF8.GetBytes(json);
        req.uploadHandler = new UploadHandlerRaw(body);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        // Clamped to at least 1 second, because a timeout of 0 in UnityWebRequest means it never
        // times out.
        req.timeout = Mathf.Max(1, timeoutSeconds);
        if (!string.IsNullOrEmpty(apiKey))
        {
            req.SetRequestHeader("X-JalnoNor-Key", apiKey);
        }

        yield return req.SendWebRequest();

        if (req.result == UnityWebRequest.Result.Success)
        {
            lastResult = "sent (" + req.responseCode + ")";
            Debug.Log("[CrashReportUploader] Report sent.");
        }
        else
        {
            lastResult = "failed: " + req.error;
            Debug.LogWarning("[CrashReportUploader] Report not delivered: " + req.error);
        }

        // Disposed on both the success and the failure path, and the busy flag is cleared only
        // afterwards, so a new send cannot overlap the old request.
        req.Dispose();
        sending = false;
    }

    /// Builds the JSON payload by hand: the redacted log tail plus the scan summary and system details.
    public string BuildJson(PlayerLogScanResult scan, string userNote)
    {
        string log = "";
        try
        {
            // Only the last 512 KB (524,288 bytes) are read, which keeps the payload bounded
            // however long the session ran. Redaction happens before anything is added to the
            // payload.
            log = LogRedactor.Redact(PlayerLogScan.ReadTail(scan.logPath, 512 * 1024));
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[CrashReportUploader] Could not prepare the log: " + e.Message);
            return "";
        }

        // The redactor returns "" when it fails, so this check also stops an unredacted send.
        if (string.IsNullOrEmpty(log))
        {
            return "";
        }

        // The 2048 extra characters leave room for the summary fields, but escaping can still grow
        // the log beyond that.
        StringBuilder sb = new StringBuilder(log.Length + 2048);
        sb.Append('{');
        // Only the first field omits the leading comma; every later field relies on it being
        // there.
        Field(sb, "product", Application.productName, true);
        Field(sb, "version", Application.version, false);
        Field(sb, "unity", Application.unityVersion, false);
        Field(sb, "platform", Application.platform.ToString(), false);
        Field(sb, "os", SystemInfo.operatingSystem, false);
        Field(sb, "cpu", SystemInfo.processorType, false);
        Field(sb, "gpu", SystemInfo.graphicsDeviceName, false);
        Field(sb, "gpuApi", SystemInfo.graphicsDeviceVersion, false);
        Field(sb, "systemMemoryMB", SystemInfo.systemMemorySize.ToString(), false);
        Field(sb, "graphicsMemoryMB", SystemInfo.graphicsMemorySize.ToString(), false);
        // The trailing Z marks the timestamp as UTC, since it is formatted from UtcNow without an
        // offset.
        Field(sb, "sentAt", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z", false);
        Field(sb, "errorCount", scan.errorCount.ToString(), false);
        Field(sb, "exceptionCount", scan.exceptionCount.ToString(), false);
        Field(sb, "endedAbruptly", scan.endedAbruptly ? "true" : "false", false);
        Field(sb, "firstError", scan.firstErrorLine, false);
        Field(sb, "note", userNote == null ? "" : userNote, false);
        // The leading comma is needed because a field has already been written.
        sb.Append(",\"signatures\":[");
        for (int i = 0; i < scan.signatures.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append('"').Append(Escape(scan.signatures[i])).Append('"');
        }
        sb.Append(']');
        Field(sb, "log", log, false);
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Writes "key":"value", and every value is sent as a JSON string, including the counts and
    /// booleans.
    /// </summary>
    private static void Field(StringBuilder sb, string key, string value, bool first)
    {
        if (!first)
        {
            sb.Append(',');
        }
        sb.Append('"').Append(Escape(key)).Append("\":\"").Append(Escape(value)).Append('"');
    }

    /// JSON string escape. Control chars and non-ASCII chars are written as \u escapes.
    public static string Escape(string s)
    {
        // Null and empty both become "", so a missing value is written as an empty string and
        // never as JSON null.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(s.Length + 16);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20 || c > 0x7E)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
