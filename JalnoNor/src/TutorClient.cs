using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The Ask face's web call: POST the question to the tutor endpoint, get back an answer.
/// One request in flight at a time - a second tap should not stack up behind the first.
/// An "off" status means the online service is not used and the local corpus answers instead.
/// </summary>
public class TutorClient : MonoBehaviour
{
    public RegistrationManager registration;
    public bool busy;

    // Instrumentation, for the face to print: these are the first thing you need when an
    // answer does not arrive and the note says only "off".
    public long lastHttpCode;
    public int lastRequestBytes;
    public int lastResponseBytes;
    public float lastSeconds;
    public string lastStatus = "";

    // === Configuration ===
    // The endpoint and whether to use it at all. Empty or bad means the local corpus
    // answers on its own.
    public string tutorUrl = "";
    public bool allowOnline = true;

    public bool Enabled
    {
        // Any URL of eight characters or fewer is treated as unset.
        get { return allowOnline && !string.IsNullOrEmpty(tutorUrl) && tutorUrl.Length > 8; }
    }

    public void Ask(string question, string state, string history, Action<TutorResponse> onDone)
    {
        if (onDone == null) return;
        if (!Enabled)
        {
            var r = new TutorResponse(); r.status = "off"; r.parseError = "No tutor URL is configured.";
            onDone(r); return;
        }
        // A second request while one is pending is answered at once with "rate" rather than
        // queued.
        if (busy) { var r = new TutorResponse(); r.status = "rate"; r.parseError = "A question is already in flight."; onDone(r); return; }
        StartCoroutine(AskRoutine(question, state, history, onDone));
    }

    IEnumerator AskRoutine(string question, string state, string history, Action<TutorResponse> onDone)
    {
        busy = true;
        var t0 = Time.realtimeSinceStartup;
        lastStatus = "sending";
        string code = registration != null ? registration.code : "";
        string devId = registration != null ? registration.deviceId : "";
        // Falls back to a locally stored device id when registration has none or is not wired.
        if (string.IsNullOrEmpty(devId)) devId = DeviceId.GetOrCreate();
        string body = TutorRequest.Body(code, devId, Application.version, question, state, history, TutorRequest.NowMs());
        // This counts UTF-16 characters; the bytes sent can be more for non-ASCII text.
        lastRequestBytes = body.Length;
        using (var req = new UnityWebRequest(tutorUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
            req.timeout = 25;
            yield return req.SendWebRequest();
            lastSeconds = Time.realtimeSinceStartup - t0;
            lastHttpCode = req.responseCode;
            string resp = req.downloadHandler != null ? req.downloadHandler.text : "";
            lastResponseBytes = resp != null ? resp.Length : 0;
            TutorResponse parsed = TutorResponse.Parse(resp);
            // A status in the response body wins; only a body without one takes its status from
            // the HTTP code.
            if (string.IsNullOrEmpty(parsed.status) && OnlineHttp.Failed(req))
                parsed.status = StatusForCode(req);
            lastStatus = parsed.Ok ? "ok" : "no answer: " + parsed.status;
            // Cleared before the callback so the callback can immediately ask again.
            busy = false;
            onDone(parsed);
        }
    }

    public static string StatusForCode(UnityWebRequest req)
    {
        if (req == null) return "off";
        long code = req.responseCode;
        if (code == 429) return "rate";
        if (code == 401 || code == 403) return "auth";
        if (code == 503) return "resting";
        // Any other failure code, including a network error with code 0, reads as "off".
        return "off";
    }
}
