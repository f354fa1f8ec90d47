using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>
/// Sends a cut-out along ComfyUI's own HTTP API: upload the pixels, queue a workflow, poll for
/// the finished image, download it.
/// 
/// Two feeding styles, picked in Settings > AI TOOLS:
/// 
/// EDIT - one fixed graph built in ComfyUiEditGraph from the models this ComfyUI has (asked once per
/// server address through /object_info). The picture being sent is the INPUT and the prompt gets
/// ComfyUiEditGraph.Guard appended.
/// 
/// WORKFLOW - a saved graph loaded by ComfyUiWorkflow and filled by tokens: the picture, an optional
/// style picture, the prompt, a checkpoint and a fresh seed.
/// 
/// Anything that goes wrong - ComfyUI not running, an error from it, a timeout - is reported
/// through onDone rather than dropped, with the error ComfyUI names where it gives one.
/// </summary>
public class ComfyUiClient : MonoBehaviour
{
    [Tooltip("How often /history is asked whether the finished picture is sitting on the server.")]
    public float pollInterval = 0.5f;
    [Tooltip("How long a job may take before JalnoNor stops waiting for it and asks ComfyUI to interrupt it.")]
    public float runTimeoutSeconds = 300f;
    [Tooltip("How long any single request to ComfyUI may take before JalnoNor gives up on it and reports " +
             "the failure.")]
    public int httpTimeoutSeconds = 60;

    // The state of the last run, readable in the Inspector.
    public bool busy;
    public bool lastRunCanceled;
    public string lastStatus = "";        // which stage of the last run is loading
    public string lastPromptId = "";      // the job ComfyUI queued
    public bool lastStyleAnchored;        // whether the second image was genuinely fed to the graph
    public string lastCheckpoint = "";    // the checkpoint that graph ran with
    public string lastWorkflowPath = ""; // where the template came from
    public string lastOutputName = "";   // the file ComfyUI saved
    public long lastHttpCode;             // HTTP code of the last request
    public float lastSeconds;
    public int lastPollCount;
    public string lastReport = "";        // the most recent self-test

    // The last tracked request's result.
    public ComfyUiHttpResult lastHttp;

    // Which models this ComfyUI has, found from /object_info. Cached per server address because asking costs round trips.
    public ComfyUiEditModels editModels;

    public UIDocument uiDoc;
    // The status bar Report writes to; found on demand when not set.
    public StatusBarController statusBar;

    // Live while a request runs so Cancel can abort it.
    UnityWebRequest active;
    string activePromptId = "";
    // Set by Cancel so the running coroutine stops once its current request returns - a canceled run
    // must never paint after the fact.
    bool cancelRequested;

    /// <summary>
    /// Sends the cut-out for a pass and applies what comes back. onDone receives the result
    /// (caller destroys it) OR null with a reason for the toast; exactly one of the two.
    /// </summary>
    public void Send(Texture2D image, Texture2D styleRef, string userPrompt, Action<Texture2D, string> onDone)
    {
        // With no callback there is nowhere to report to, so nothing is started and busy stays
        // untouched.
        if (onDone == null) return;
        // One run at a time: the shared last* fields, active and activePromptId would be
        // overwritten by a second coroutine.
        if (busy) { onDone(null, "JalnoNor is still waiting on the last one."); return; }
        if (image == null) { onDone(null, "There was no picture to send."); return; }
        StartCoroutine(SendRoutine(image, styleRef, userPrompt, onDone));
    }

    /// <summary>
    /// Cancel button: aborts the request in flight, asks ComfyUI to interrupt the running job and drop ours
    /// from the queue, and stops JalnoNor's own wait. Safe when nothing is running.
    /// </summary>
    public void Cancel()
    {
        // busy is the only sign that SendRoutine is running; without it, Cancel would set a flag
        // that the next Send clears anyway.
        if (!busy) return;
        cancelRequested = true;
        // Abort makes the pending yield in Http return at once, so the coroutine reaches its
        // cancelRequested check instead of waiting out httpTimeoutSeconds.
        if (active != null) active.Abort(); // a live request would otherwise hold the guard until it returned
        // activePromptId is empty before /prompt answers, so only /interrupt is sent then and the
        // queue delete is skipped.
        StartCoroutine(InterruptRoutine(activePromptId));
    }

    /// <summary>
    /// Forget the discovered Edit models so the next graph is built from a fresh /object_info
    /// rather than a cached answer.
    /// </summary>
    public void ForgetEditModels()
    {
        editModels = null;
    }

    /// <summary>
    /// Checks the whole path: /system_stats (is it there, what device), the selected workflow, the
    /// checkpoints it can find, then one small generation end to end. The text comes back through
    /// onDone, and the same report is logged under [ComfyUITest] so it can be read afterwards.
    /// </summary>
    public void RunSelfTest(Action<string> onDone)
    {
        if (busy) { if (onDone != null) onDone("ComfyUI test: already running."); return; }
        StartCoroutine(SelfTestRoutine(onDone));
    }

    IEnumerator SendRoutine(Texture2D image, Texture2D styleRef, string userPrompt, Action<Texture2D, string> onDone)
    {
        // Every field of the previous run is reset here so the Inspector and the self-test never
        // read a stale prompt id, output name or poll count.
        busy = true;
        cancelRequested = false;
        lastRunCanceled = false;
        lastStyleAnchored = false;
        lastPromptId = "";
        activePromptId = "";
        lastOutputName = "";
        lastPollCount = 0;
        lastStatus = "workflow";
        // Real time, not scaled game time, so a paused or slowed timeScale cannot stretch
        // runTimeoutSeconds.
        float t0 = Time.realtimeSinceStartup;
        string url = ComfyUiSettings.Url();

        // ---------------- graph ----------------
        string usedPath = "", usedNote = "";
        bool editMode = ComfyUiSettings.UsesEditGraph();
        string template;
        if (editMode)
        {
            // The cache is reused only for the same server address and only if it holds no error;
            // a failed discovery is always asked again on the next run.
            if (editModels == null || editModels.url != url || editModels.error.Length > 0)
            {
                lastStatus = "finding models";
                ComfyUiEditModels picked = null;
                yield return ResolveEditModels(url, r => { picked = r; });
                // ResolveEditModels hands back null on cancel; checking here keeps that null from
                // being cached in editModels.
                if (cancelRequested) { FinishCanceled(onDone); yield break; }
                editModels = picked;
            }
            if (editModels == null || editModels.error.Length > 0)
            {
                // A null editModels here means discovery produced nothing at all, so a generic
                // reason stands in for the missing error text.
                Finish(onDone, null, editModels != null ? editModels.error
                    : "JalnoNor could not ask ComfyUI which models it has.", "edit models");
                yield break;
            }
            template = ComfyUiEditGraph.Build(editModels);
            usedPath = "(built-in Edit graph)";
        }
        else
        {
            template = ComfyUiWorkflow.LoadTemplate(out usedPath, out usedNote);
            // An empty template is the only failure signal from LoadTemplate; usedNote carries the
            // reason shown to the user.
            if (template.Length == 0)
            {
                lastWorkflowPath = usedPath;
                Finish(onDone, null, usedNote, "workflow");
                yield break;
            }
        }
        lastWorkflowPath = usedPath;

        string ckpt = ComfyUiSettings.Checkpoint();
        if (ComfyUiWorkflow.UsesCheckpoint(template))
        {
            // A checkpoint set in Settings wins; otherwise the first name ComfyUI lists is used,
            // so the choice follows its listing order.
            if (ckpt.Length == 0)
            {
                lastStatus = "checkpoints";
                var ci = new ComfyUiHttpResult();
                yield return Http(Get(url + "/object_info/CheckpointLoaderSimple"), ci);
                if (cancelRequested) { FinishCanceled(onDone); yield break; }
                if (ci.failed) { Finish(onDone, null, Describe(ci, url), "checkpoints"); yield break; }
                var names = ComfyUiJson.CheckpointNames(ci.text);
                if (names.Count == 0)
                {
                    Finish(onDone, null, "ComfyUI has no checkpoints installed. Put a model in ComfyUI's " +
                        "models/checkpoints folder and restart it.", "no checkpoints");
                    yield break;
                }
                ckpt = names[0];
            }
        }
        lastCheckpoint = ckpt;

        // ---------------- upload ----------------
        lastStatus = "uploading";
        string outName = "", outSub = "", outType = "";
        {
            var ci = new ComfyUiHttpResult();
            byte[] png = EncodePng(image);
            // EncodePng returns null rather than throwing, for an unreadable texture or empty
            // output.
            if (png == null) { Finish(onDone, null, "JalnoNor could not turn that capture into an image.", "encode"); yield break; }
            yield return Http(Upload(url, png, "jalnonor_capture.png"), ci);
            if (cancelRequested) { FinishCanceled(onDone); yield break; }
            if (ci.failed) { Finish(onDone, null, Describe(ci, url), "upload"); yield break; }
            string inputName = UploadedName(ci.text);
            if (inputName.Length == 0) { Finish(onDone, null, "ComfyUI took the picture but did not say what it called it.", "upload name"); yield break; }

            // Without a usable style upload the style token is filled with the input picture
            // itself, so the graph never gets an empty image name.
            string styleName = inputName;
            // Uploaded ONLY for a workflow that has a style token.
            if (ComfyUiWorkflow.UsesStyle(template) && styleRef != null)
            {
                byte[] sp = EncodePng(styleRef);
                if (sp != null)
                {
                    ci = new ComfyUiHttpResult();
                    yield return Http(Upload(url, sp, "jalnonor_style.png"), ci);
                    if (cancelRequested) { FinishCanceled(onDone); yield break; }
                    // A failed style upload is not fatal: the run goes on unstyled and
                    // lastStyleAnchored stays false.
                    string got = ci.failed ? "" : UploadedName(ci.text);
                    if (got.Length > 0) { styleName = got; lastStyleAnchored = true; }
                }
            }

            // ---------------- queue ----------------
            lastStatus = "queueing";
            // A null, empty or whitespace-only prompt falls back to the default upscale
            // instruction.
            string prompt = string.IsNullOrEmpty(userPrompt) || userPrompt.Trim().Length == 0
                ? "Upscale this surface patch and make it look photorealistic. Add fine, believable " +
                  "material detail - grain, wear, small imperfections - and keep the colors it already has."
                : userPrompt.Trim();
            // Guard goes after the user's text so the framing rules are always the last words the
            // encoder reads.
            if (editMode) prompt += ComfyUiEditGraph.Guard;

            // int.MaxValue is exclusive here, so the seed is 0 to 2147483646 and always fits
            // ComfyUI's seed input.
            long seed = UnityEngine.Random.Range(0, int.MaxValue);
            string graph = ComfyUiWorkflow.Fill(template, inputName, styleName, prompt,
                "blurry, lowres, jpeg artifacts, text, watermark, signature, border, frame, vignette, " +
                "drop shadow, cropped", ckpt, seed, ComfyUiSettings.Denoise());

            // graph is already JSON and is spliced in raw; the fixed client_id tags every job from
            // this tool.
            string qBody = "{\"client_id\":\"jalnonor\",\"prompt\":" + graph + "}";
            var q = new ComfyUiHttpResult();
            yield return Http(PostJson(url + "/prompt", qBody), q);
            if (cancelRequested) { FinishCanceled(onDone); yield break; }
            if (q.failed)
            {
                // With no connection there is no body to read an error from, so the generic
                // unreachable message is used.
                if (q.unreachable) { Finish(onDone, null, Describe(q, url), "queue"); yield break; }
                // ComfyUI says WHY it refused a graph in the body as {"error": {"message": "..."}}.
                string why = ComfyUiJson.PromptError(q.text);
                Finish(onDone, null, "ComfyUI refused the workflow (" + q.code + "). Nothing was painted." +
                    (why.Length > 0 ? "\n\nDetails: " + why : ""), "queue refused");
                yield break;
            }
            string promptId = ComfyUiJson.ValueOfKey(q.text, "prompt_id");
            // A 200 answer without prompt_id still means nothing was queued; the body may explain
            // why.
            if (promptId.Length == 0)
            {
                string why = ComfyUiJson.PromptError(q.text);
                Finish(onDone, null, "ComfyUI did not queue the job." + (why.Length > 0 ? "\n\nDetails: " + why : ""), "no prompt_id");
                yield break;
            }
            lastPromptId = promptId;
            // Only from here on can Cancel remove our own job from the queue.
            activePromptId = promptId;

            // ---------------- poll ----------------
            lastStatus = "generating";
            for (;;)
            {
                // The timeout counts from the start of the run, so model discovery and uploads use
                // up part of runTimeoutSeconds too.
                if (Time.realtimeSinceStartup - t0 > runTimeoutSeconds)
                {
                    // Stop the abandoned job; a result after this point is discarded.
                    StartCoroutine(InterruptRoutine(promptId));
                    Finish(onDone, null, "ComfyUI took longer than " + runTimeoutSeconds.ToString("0") + " seconds and JalnoNor stopped waiting. Nothing was painted.", "timeout");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(pollInterval);
                if (cancelRequested) { FinishCanceled(onDone); yield break; }
                lastPollCount++;
                ci = new ComfyUiHttpResult();
                yield return Http(Get(url + "/history/" + Uri.EscapeDataString(promptId)), ci);
                if (cancelRequested) { FinishCanceled(onDone); yield break; }
                if (ci.unreachable)
                {
                    Finish(onDone, null, "ComfyUI stopped answering while it was working. Nothing was painted.", "lost");
                    yield break;
                }
                // Only a lost connection ends the wait; an HTTP error on one poll is retried until
                // the run timeout.
                if (ci.failed) continue; // a failed poll is simply asked again

                string st = ComfyUiJson.HistoryStatus(ci.text);
                if (st == "error")
                {
                    string why = ComfyUiJson.ExecutionError(ci.text);
                    Finish(onDone, null, "ComfyUI hit an error running the workflow. Nothing was painted." +
                        (why.Length > 0 ? "\n\nDetails: " + why : ""), "run error");
                    yield break;
                }
                // An output image counts as done even before the status says success, so the image
                // is checked before the success branch.
                if (ComfyUiJson.FindOutputImage(ci.text, out outName, out outSub, out outType)) { break; }
                // Success with no image can only mean the graph had no saving node, so waiting
                // longer would never help.
                if (st == "success")
                {
                    Finish(onDone, null, "ComfyUI finished but saved no image. The workflow needs a " +
                        "Save Image node at the end.", "no output");
                    yield break;
                }
                // otherwise not done yet - keep waiting
            }
        }

        // ---------------- download ----------------
        lastOutputName = outName;
        lastStatus = "downloading";
        string viewUrl = url + "/view?filename=" + Uri.EscapeDataString(outName) +
                         "&subfolder=" + Uri.EscapeDataString(outSub) +
                         "&type=" + Uri.EscapeDataString(outType);
        var vr = new ComfyUiHttpResult();
        yield return Http(Get(viewUrl), vr);
        // A cancel during the download still discards the picture, so a canceled run never paints.
        if (cancelRequested) { FinishCanceled(onDone); yield break; }
        if (vr.failed || vr.bytes == null || vr.bytes.Length == 0)
        {
            Finish(onDone, null, "ComfyUI made the picture but JalnoNor could not download it.", "view");
            yield break;
        }
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded picture.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        bool decoded = false;
        try { decoded = tex.LoadImage(vr.bytes); }
        catch (Exception) { decoded = false; }
        if (!decoded)
        {
            // The failed texture is destroyed here because onDone only owns a texture it actually
            // receives.
            Destroy(tex);
            Finish(onDone, null, "JalnoNor could not read the picture that came back. Nothing was painted.", "decode");
            yield break;
        }
        // Clamp keeps edge pixels from bleeding in from the opposite side when the patch is
        // sampled.
        tex.wrapMode = TextureWrapMode.Clamp;
        lastSeconds = Time.realtimeSinceStartup - t0;
        Finish(onDone, tex, null, "ok " + tex.width + "x" + tex.height);
    }

    /// <summary>
    /// The only exit of SendRoutine: it always clears busy before calling onDone, so the callback
    /// may start a new Send.
    /// </summary>
    void Finish(Action<Texture2D, string> onDone, Texture2D t, string error, string status)
    {
        busy = false;
        activePromptId = "";
        lastStatus = status;
        // Guarantees the contract that onDone gets either a texture or a non-empty reason, never
        // two nulls.
        if (t == null && string.IsNullOrEmpty(error)) error = "Nothing came back.";
        onDone(t, t != null ? null : error);
    }

    void FinishCanceled(Action<Texture2D, string> onDone)
    {
        lastRunCanceled = true;
        Finish(onDone, null, "Canceled. Nothing was painted.", "canceled");
    }

    // Asks ComfyUI which diffusion model, text encoder, VAE and LoRA files it has, and whether the Plus encoder
    // and CFGNorm nodes exist, by reading the nodes' schemas from /object_info/{nodeType}. Hands back null when
    // canceled, and a result carrying the error when ComfyUI cannot be reached.
    IEnumerator ResolveEditModels(string url, Action<ComfyUiEditModels> onDone)
    {
        string[] nodes =
        {
            "UNETLoader", "CLIPLoader", "VAELoader", "LoraLoaderModelOnly",
            "TextEncodeQwenImageEditPlus", "CFGNorm"
        };
        // A node missing from this server yields an empty body, which later counts as no models or
        // feature off.
        var bodies = new string[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var r = new ComfyUiHttpResult();
            yield return Http(Get(url + "/object_info/" + nodes[i]), r);
            if (cancelRequested) { onDone(null); yield break; }
            // Only a lost connection aborts discovery; an error for a single node just leaves that
            // list empty.
            if (r.unreachable)
            {
                var m = new ComfyUiEditModels();
                m.error = Describe(r, url);
                m.url = url;
                onDone(m);
                yield break;
            }
            bodies[i] = r.failed ? "" : r.text;
        }
        var found = ComfyUiEditModelPicker.Pick(
            ComfyUiJson.ComboNames(bodies[0], "unet_name"),
            ComfyUiJson.ComboNames(bodies[1], "clip_name"),
            ComfyUiJson.ComboNames(bodies[2], "vae_name"),
            ComfyUiJson.ComboNames(bodies[3], "lora_name"));
        // Checking for the quoted node name treats a missing node, whose body is empty, as absent.
        found.plusEncoder = bodies[4].Contains("\"TextEncodeQwenImageEditPlus\"");
        found.cfgNorm = bodies[5].Contains("\"CFGNorm\"");
        // The url is recorded so SendRoutine can tell that the cache belongs to another server.
        found.url = url;
        onDone(found);
    }

    // Ask ComfyUI to stop the job and forget it. Best-effort, untracked so it never clobbers a newer request,
    // and does nothing if ComfyUI cannot be reached.
    //  - POST /interrupt stops whatever is executing right now.
    //  - POST /queue with {"delete":[id]} removes OUR job if it is still waiting to start; ignored otherwise.
    IEnumerator InterruptRoutine(string promptId)
    {
        string url = ComfyUiSettings.Url();
        var a = new ComfyUiHttpResult();
        // /interrupt stops whatever job is executing on the server, even one that is not ours.
        yield return HttpUntracked(PostJson(url + "/interrupt", "{}"), a);
        if (!string.IsNullOrEmpty(promptId))
        {
            var b = new ComfyUiHttpResult();
            // The id is JSON-escaped because it is pasted straight into the body text.
            yield return HttpUntracked(PostJson(url + "/queue", "{\"delete\":[\"" + NanoBananaRequest.Escape(promptId) + "\"]}"), b);
        }
    }

    // ---------------- self-test ----------------

    IEnumerator SelfTestRoutine(Action<string> onDone)
    {
        var sb = new StringBuilder();
        string url = ComfyUiSettings.Url();
        bool pass = true;
        float t0 = Time.realtimeSinceStartup;
        sb.Append("[ComfyUITest] url=").Append(url).Append('\n');

        var st = new ComfyUiHttpResult();
        yield return HttpUntracked(Get(url + "/system_stats"), st);
        // Any non-success answer counts as a failure, and it also blocks the generate step below.
        if (st.failed)
        {
            pass = false;
            sb.Append("system_stats: FAIL code=").Append(st.code).Append(" unreachable=").Append(st.unreachable)
              .Append(" err=").Append(st.error).Append('\n');
        }
        else
        {
            // -1 marks a missing vram_free so the report prints "?" instead of a number.
            double free = ComfyUiJson.NumberOfKey(st.text, "vram_free", -1);
            sb.Append("system_stats: ok comfyui=").Append(ComfyUiJson.ValueOfKey(st.text, "comfyui_version"))
              .Append(" device=").Append(ComfyUiJson.ValueOfKey(st.text, "name"))
              .Append(" vramFreeMB=").Append(free < 0 ? "?" : (free / (1024 * 1024)).ToString("0")).Append('\n');
        }

        bool edit = ComfyUiSettings.UsesEditGraph();
        sb.Append("mode: ").Append(ComfyUiSettings.Mode())
          .Append(edit ? " (built-in Edit graph, models picked at run time)" : "").Append('\n');
        if (!edit)
        {
            string usedPath, usedNote;
            string template = ComfyUiWorkflow.LoadTemplate(out usedPath, out usedNote);
            sb.Append("workflow: ").Append(template.Length > 0 ? "ok " : "FAIL ").Append(usedPath);
            if (template.Length == 0)
            {
                pass = false;
                sb.Append(" - ").Append(usedNote.Replace('\n', ' '));
            }
            else
                sb.Append(" checkpointToken=").Append(ComfyUiWorkflow.UsesCheckpoint(template))
                  .Append(" styleToken=").Append(ComfyUiWorkflow.UsesStyle(template));
            sb.Append('\n');
            if (!st.failed && template.Length > 0 && ComfyUiWorkflow.UsesCheckpoint(template))
            {
                var ci = new ComfyUiHttpResult();
                yield return HttpUntracked(Get(url + "/object_info/CheckpointLoaderSimple"), ci);
                // A failed request leaves text empty, which gives zero names and fails the test
                // below.
                var names = ComfyUiJson.CheckpointNames(ci.text);
                sb.Append("checkpoints: ").Append(names.Count).Append(" setting='").Append(ComfyUiSettings.Checkpoint()).Append("'");
                // At most eight names are listed; with twelve the line ends "..., name7, ...]".
                for (int i = 0; i < names.Count && i < 8; i++) sb.Append(i == 0 ? " [" : ", ").Append(names[i]);
                if (names.Count > 0) sb.Append(names.Count > 8 ? ", ...]" : "]");
                sb.Append('\n');
                if (names.Count == 0) pass = false;
            }
        }
        if (st.failed) pass = false;

        // One small generation end to end, through the same Send path a real run uses. The Edit models
        // are forgotten first so the test asks /object_info afresh.
        if (pass)
        {
            Texture2D probe = MakeProbe(512);
            Texture2D got = null; string err = null; bool done = false;
            Action<Texture2D, string> cb = (t, e) => { got = t; err = e; done = true; };
            // Clearing the cache makes the test exercise model discovery as well as generation.
            editModels = null;
            Send(probe, null, edit
                ? "Make this look like weathered painted metal with scratches and fine grain."
                : "weathered painted metal panel, scratches, fine grain", cb);
            while (!done) yield return null;
            Destroy(probe);
            if (got != null)
            {
                sb.Append("generate: ok ").Append(got.width).Append('x').Append(got.height)
                  .Append(" in ").Append(lastSeconds.ToString("0.0")).Append("s polls=").Append(lastPollCount)
                  .Append(" ckpt=").Append(lastCheckpoint).Append(" out=").Append(lastOutputName)
                  .Append(" denoise=").Append(ComfyUiSettings.Denoise().ToString("0.##")).Append('\n');
                if (edit && editModels != null)
                    sb.Append("editModels: ").Append(editModels.Describe()).Append('\n');
                // The test owns the returned texture, as any Send caller does, and destroys it.
                Destroy(got);
            }
            else
            {
                pass = false;
                if (edit && editModels != null)
                    sb.Append("editModels: ").Append(editModels.Describe()).Append('\n');
                sb.Append("generate: FAIL stage=").Append(lastStatus).Append(" id=").Append(lastPromptId)
                  .Append(" - ").Append((err ?? "").Replace('\n', ' ')).Append('\n');
            }
        }
        else
            sb.Append("generate: skipped (earlier step failed)\n");
        sb.Append("result: ").Append(pass ? "PASS" : "FAIL").Append(" total=")
          .Append((Time.realtimeSinceStartup - t0).ToString("0.0")).Append("s");

        // lastReport is the short verdict followed by the full log.
        string shortMsg = pass ? "ComfyUI test PASSED." : "ComfyUI test FAILED - see console [ComfyUITest].";
        lastReport = shortMsg + "\n" + sb;
        Debug.Log(sb.ToString());
        if (onDone != null) onDone(lastReport);
    }

    // ---------------- ComfyUI HTTP ----------------

    // A checkered two-tone gradient test frame for the self-test.
    static Texture2D MakeProbe(int size)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Squares of 64 pixels alternate two blue levels; at 512 that gives an 8x8
                // checkerboard.
                bool left = ((x / 64) + (y / 64)) % 2 == 0;
                // Red climbs from 0x50 at the left edge toward 0x50+0x64 at the right, never
                // reaching the top, so it cannot overflow a byte.
                byte r = (byte)(0x50 + (x * 0x64 / size));
                byte g = (byte)(r - 0x0A);
                byte b = (byte)(left ? 0x96 : 0x5A);
                px[y * size + x] = new Color32(r, g, b, 0xFF);
            }
        t.SetPixels32(px);
        t.Apply(false);
        return t;
    }

    // Records one request's result and exposes the raw numbers (named public Unity fields, not throwaway locals) so
    // the Inspector can answer "what was the last HTTP code" directly.
    IEnumerator Http(UnityWebRequest req, ComfyUiHttpResult r)
    {
        // The using disposes the request even if Cancel aborted it mid-flight.
        using (req)
        {
            active = req;
            yield return req.SendWebRequest();
            // Cleared before Fill so a Cancel arriving afterwards does not abort a finished
            // request.
            active = null;
            Fill(req, r);
        }
        lastHttp = r;
        lastHttpCode = r.code;
    }

    // A request NOT tracked in `active` (InterruptRoutine and the self-test's own checks), so it never
    // clobbers the request a running Send may be waiting on.
    IEnumerator HttpUntracked(UnityWebRequest req, ComfyUiHttpResult r)
    {
        using (req)
        {
            yield return req.SendWebRequest();
            Fill(req, r);
        }
    }

    static void Fill(UnityWebRequest req, ComfyUiHttpResult r)
    {
        r.code = req.responseCode;
        // error can be null on success, so it is normalised to empty for the length checks callers
        // use.
        r.error = req.error ?? "";
        if (req.downloadHandler != null)
        {
            r.bytes = req.downloadHandler.data;
            // Reading text can throw on an undecodable body; the raw bytes are kept either way.
            try { r.text = req.downloadHandler.text ?? ""; }
            catch (Exception) { r.text = ""; }
        }
        // Only a connection error marks the server as unreachable; HTTP and protocol errors are
        // just failures with a code.
        r.unreachable = req.result == UnityWebRequest.Result.ConnectionError;
        r.failed = req.result != UnityWebRequest.Result.Success;
    }

    UnityWebRequest Get(string url)
    {
        var r = UnityWebRequest.Get(url);
        r.timeout = httpTimeoutSeconds;
        r.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
        return r;
    }

    UnityWebRequest PostJson(string url, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var r = new UnityWebRequest(url, "POST");
        r.uploadHandler = new UploadHandlerRaw(body);
        r.downloadHandler = new DownloadHandlerBuffer();
        r.SetRequestHeader("Content-Type", "application/json");
        r.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
        r.timeout = httpTimeoutSeconds;
        return r;
    }

    UnityWebRequest Upload(string url, byte[] png, string fileName)
    {
        var form = new List<IMultipartFormSection>();
        form.Add(new MultipartFormFileSection("image", png, fileName, "image/png"));
        // overwrite lets each run reuse the same upload name instead of piling up numbered copies.
        form.Add(new MultipartFormDataSection("overwrite", "true"));
        var r = UnityWebRequest.Post(url + "/upload/image", form);
        r.timeout = httpTimeoutSeconds;
        r.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());
        return r;
    }

    // The name ComfyUI stored an upload under: subfolder-relative paths are how /prompt refers to
    // subfolder files too, so reuse its own shape back.
    static string UploadedName(string json)
    {
        string name = ComfyUiJson.ValueOfKey(json, "name");
        string sub = ComfyUiJson.ValueOfKey(json, "subfolder");
        // Without a name there is nothing to refer to, even if a subfolder came back.
        if (name.Length == 0) return "";
        return sub.Length > 0 ? sub + "/" + name : name;
    }

    static byte[] EncodePng(Texture2D t)
    {
        // Null or zero-length output becomes null, the single failure value callers test for.
        try { byte[] b = t.EncodeToPNG(); return b != null && b.Length > 0 ? b : null; }
        catch (Exception) { return null; }
    }

    public static string Describe(ComfyUiHttpResult r, string url)
    {
        if (r.unreachable)
            return "JalnoNor could not reach ComfyUI at " + url + ". Check that ComfyUI is running and " +
                   "the address in Settings > AI TOOLS matches the one it prints when it starts.";
        string why = ComfyUiJson.PromptError(r.text);
        return "ComfyUI answered with an error (" + r.code + "). Nothing was painted." +
               (why.Length > 0 ? "\n\nDetails: " + why : "");
    }

    // ---------------- helpers ----------------

    void Report(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null && !string.IsNullOrEmpty(message)) statusBar.SetStatus(message);
    }

    static string FirstLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        int n = s.IndexOf('\n');
        return n < 0 ? s : s.Substring(0, n);
    }
}
