using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sends one capture to the image service and hands back the picture that
/// comes back. All of it runs on one coroutine - no threads - because Unity's
/// web layer has to be called from the main thread anyway and a worker thread
/// would need marshalling everywhere we touch Texture2D.
/// </summary>
public class NanoBananaClient : MonoBehaviour
{
    public bool busy;

    /// <summary>True when the last run ended because the user asked for Cancel. The window
    /// reads this to say that out loud instead of treating it as a failure.</summary>
    public bool lastRunCanceled;
    UnityWebRequest active;
    bool cancelRequested;

    /// <summary>True when the last run sent the style swatch alongside the capture, so the
    /// window can be honest about whether the model was told to match the paint or not.</summary>
    public bool lastStyleAnchored;

    /// <summary>Where the last run got to, for the window to show: encoding, encode failed,
    /// sending, canceled, "http" plus the code, no image, decode failed, "ok" plus the size,
    /// or "comfy" plus the local backend's own status.</summary>
    public string lastStatus = "";
    public long lastHttpCode;
    public int lastRequestBytes;
    public int lastResponseBytes;
    public float lastSeconds;

    /// <summary>The local backend, created on first use when that backend is chosen.</summary>
    public ComfyUiClient comfy;

    /// <summary>Aborts a request that is in flight, if there is one. Safe to call when idle.</summary>
    public void Cancel()
    {
        // Idle calls do nothing, so a stale cancelRequested never leaks into the next run.
        if (!busy) return;
        cancelRequested = true;
        // Abort makes the pending SendWebRequest yield finish, and SendRoutine then takes the
        // canceled branch.
        if (active != null) active.Abort();
        if (comfy != null) comfy.Cancel();
    }

    /// <summary>Flat-image path: one capture in, one image back, onDone(texture, error).</summary>
    public void Send(Texture2D image, string composedPrompt, Action<Texture2D, string> onDone)
    {
        Send(image, null, composedPrompt, onDone);
    }

    /// <param name="image">The capture to send.</param>
    /// <param name="styleRef">Optional texture swatch. When present it is sent as a SECOND image
    /// under the swatch guard, so the model sees "the next image is a style reference" rather than
    /// "blend these together" - a bare second image with no guard is what produced the dark
    /// collage. Pass null to send the capture only, as before.</param>
    public void Send(Texture2D image, Texture2D styleRef, string composedPrompt, Action<Texture2D, string> onDone)
    {
        if (onDone == null) return;
        // Only one run at a time: busy guards the shared active request and last* fields.
        if (busy) { onDone(null, "JalnoNor is still waiting on the last one."); return; }
        if (image == null) { onDone(null, "There was no picture to send."); return; }

        // Honour the backend choice: the local path only runs when the user picked it.
        if (AiBrushBackend.UseComfy()) { SendViaComfy(image, styleRef, onDone); return; }

        string key = NanoBananaKeyStore.LoadApiKey();
        // LoadApiKey returns empty rather than null, so Length is safe here.
        if (key.Length == 0)
        {
            onDone(null, "No API key yet. Open the key window in the top toolbar and paste one in.");
            return;
        }

        StartCoroutine(SendRoutine(image, styleRef, composedPrompt, key, NanoBananaKeyStore.LoadModel(), onDone));
    }

    /// <summary>
    /// Reuses or attaches a ComfyUiClient on this GameObject. The composedPrompt is not passed on;
    /// the local path gets the stored prompt instead.
    /// </summary>
    void SendViaComfy(Texture2D image, Texture2D styleRef, Action<Texture2D, string> onDone)
    {
        if (comfy == null) comfy = GetComponent<ComfyUiClient>();
        if (comfy == null) comfy = gameObject.AddComponent<ComfyUiClient>();
        busy = true; cancelRequested = false; lastRunCanceled = false;
        lastStatus = "comfy";
        comfy.Send(image, styleRef, NanoBananaKeyStore.LoadPrompt(), (t, err) =>
        {
            // Copies the backend's diagnostics so the window reads one object whichever backend
            // ran.
            busy = false;
            lastRunCanceled = comfy.lastRunCanceled;
            lastStyleAnchored = comfy.lastStyleAnchored;
            lastHttpCode = comfy.lastHttpCode;
            lastSeconds = comfy.lastSeconds;
            lastStatus = "comfy " + comfy.lastStatus;
            onDone(t, err);
        });
    }

    System.Collections.IEnumerator SendRoutine(Texture2D image, Texture2D styleRef, string composedPrompt,
        string key, string model, Action<Texture2D, string> onDone)
    {
        // Every exit below must clear busy again, or Send refuses all later runs.
        busy = true;
        cancelRequested = false;
        lastRunCanceled = false;
        lastStatus = "encoding";
        float t0 = Time.realtimeSinceStartup;

        // Encode can throw on a texture that has no readable data, and that must not leave
        // `busy` stuck.
        string b64, styleB64 = "";
        try
        {
            byte[] png = image.EncodeToPNG();
            if (png == null || png.Length == 0)
            {
                busy = false; lastStatus = "encode failed";
                onDone(null, "JalnoNor could not turn that capture into an image."); yield break;
            }
            b64 = Convert.ToBase64String(png);
        }
        catch (Exception ex)
        {
            busy = false; lastStatus = "encode failed";
            onDone(null, "JalnoNor could not turn that capture into an image.\n\nDetails: " + ex.Message); yield break;
        }

        // The swatch is optional. If it cannot be encoded the run still goes through with
        // just the capture, so a bad swatch is never the reason an AI paint fails outright.
        lastStyleAnchored = false;
        // lastStyleAnchored turns true only when the swatch actually encoded, so it reflects what
        // was sent.
        if (styleRef != null)
        {
            try
            {
                byte[] png = styleRef.EncodeToPNG();
                if (png != null && png.Length > 0) { styleB64 = Convert.ToBase64String(png); lastStyleAnchored = true; }
            }
            catch (Exception) { styleB64 = ""; }
        }

        string url = PlayerPrefs.GetString(NanoBananaRequest.EndpointKey, NanoBananaRequest.Url(model));
        string json = NanoBananaRequest.Body(model, composedPrompt, b64, styleB64, NanoBananaPrompt.StyleRefGuard);
        // Counts characters of the JSON, not UTF-8 bytes; the base64 payload is ASCII, so the two
        // are close.
        lastRequestBytes = json.Length;
        lastStatus = "sending";
        using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
            req.SetRequestHeader(NanoBananaRequest.KeyHeader, key);
            req.timeout = NanoBananaRequest.TimeoutSeconds;

            // Kept so Cancel can abort this request; cleared once it returns.
            active = req;
            yield return req.SendWebRequest();
            active = null;

            // The user asked for this, so there is nothing to say about it - no error
            // card, no retry prompt, just a quiet note and the editor is free again.
            if (cancelRequested)
            {
                busy = false;
                lastRunCanceled = true;
                lastStatus = "canceled";
                // The request went out before Cancel caught it, so the service very likely
                // billed for it. Count it, so the spend line stops quietly under-reporting.
                NanoBananaSpend.RecordTry(model, NanoBananaRequest.ImageSize);
                onDone(null, "Canceled. Nothing was painted.");
                yield break;
            }

            // Elapsed time covers encoding as well as the network round trip.
            lastSeconds = Time.realtimeSinceStartup - t0;
            lastHttpCode = req.responseCode;
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            lastResponseBytes = body != null ? body.Length : 0;

            // Checked before parsing, so an error body is described rather than searched for an
            // image.
            if (OnlineHttp.Failed(req))
            {
                busy = false;
                lastStatus = "http " + req.responseCode;
                onDone(null, DescribeFailure(req, body));
                yield break;
            }

            string b64Image = NanoBananaResponse.ExtractBase64Image(body);
            if (b64Image.Length == 0)
            {
                busy = false;
                lastStatus = "no image";
                onDone(null, NanoBananaResponse.FailureReason(body));
                yield break;
            }

            Texture2D result = null;
            try
            {
                byte[] imgBytes = Convert.FromBase64String(b64Image);
                // The 2x2 size is a placeholder; LoadImage resizes it to the decoded image.
                result = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // On a failed load the texture is destroyed here so no empty Texture2D leaks.
                if (!result.LoadImage(imgBytes, false)) { Destroy(result); result = null; }
            }
            catch (Exception) { if (result != null) Destroy(result); result = null; }

            // Cleared before the last onDone calls, so the callback may start a new Send right
            // away.
            busy = false;
            if (result == null)
            {
                lastStatus = "decode failed";
                onDone(null, "JalnoNor could not read the picture that came back. Nothing was painted."); yield break;
            }

            // Clamp keeps edge pixels from wrapping across when the patch is sampled back.
            result.wrapMode = TextureWrapMode.Clamp;
            lastStatus = "ok " + result.width + "x" + result.height;

            // Count the try once a picture has come back and decoded.
            NanoBananaSpend.RecordTry(model, NanoBananaRequest.ImageSize);

            // The caller now owns the returned texture and must destroy it.
            onDone(result, null);
        }
    }

    /// <summary>A plain sentence for a failed request, never the raw HTTP status line.</summary>
    public static string DescribeFailure(UnityWebRequest req, string responseText)
    {
        if (req == null) return "JalnoNor could not start that request.";
        long code = req.responseCode;
        // Auth and quota codes are checked before the transport result, since those requests did
        // reach the service.
        if (code == 401 || code == 403)
            return "The image service refused the API key. Check that it is pasted in correctly, is still active, and has image generation turned on for your account.";
        if (code == 429)
            return "The image service says you are over its rate or quota limit right now. Wait a minute and try again, or check the usage limits on your account.";
        if (req.result == UnityWebRequest.Result.ConnectionError)
            return "JalnoNor could not reach the image service. Check your internet connection.";
        if (req.result == UnityWebRequest.Result.DataProcessingError)
            return "JalnoNor could not read what the image service sent back.";
        string why = NanoBananaResponse.FailureReason(responseText);
        return "The image service answered with an error (" + code + "). Nothing was painted." + (string.IsNullOrEmpty(why) ? "" : "\n\nDetails: " + why);
    }
}
