/*
 * Fetches a model file over HTTPS into a ".part" file beside its final path, then checks its byte
 * count and SHA-256 on a background task before moving it into place. When both checks pass, it
 * asks depthModel to reload it. The isDownloading, isVerifying, progress and lastError fields are
 * shared with callers polling ProgressText. StartDownload refuses to start while either phase is
 * running. CancelDownload only raises a flag that the coroutine reads each frame. Failures go
 * through Fail, which clears both phase flags, records the message, logs it and shows it on the
 * status bar.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace JalnoNor.PBR
{
    /// The optional ~95 MB depth model behind measured photo relief.
    ///
    /// HTTPS, size and SHA-256 locked in the component, one file download,
    /// verified complete on a background task before it is published, then
    /// PhotoDepthModel.Reload() so the capability flips on the spot.
    public class PhotoDepthDownloader : MonoBehaviour
    {
        public string url = "https://downloads.modelhost.example/depth.sentis";
        /// <summary>
        /// A value of zero or less skips the size check in Verify.
        /// </summary>
        public long expectedBytes = 98955092;
        /// <summary>
        /// An empty value skips the hash check; the comparison is made against the lowercase form,
        /// so either case matches.
        /// </summary>
        public string expectedSha256 = "24566864d9ec08004b4a6c94e7c054468b45903fed10d462f2bd98e4899fc010";

        public PhotoDepthModel depthModel;
        public StatusBarController statusBar;

        public bool isDownloading;
        public bool isVerifying;
        public float progress;
        public string lastError = "";
        bool cancelRequested;

        public static string LocalFolder() { return Path.Combine(Application.persistentDataPath, "Models"); }
        public static string LocalPath() { return Path.Combine(LocalFolder(), "depth.sentis"); }

        public bool IsInstalled() { return File.Exists(LocalPath()); }

        public string SizeText()
        {
            // Bytes are rounded to whole mebibytes, e.g. 52428800 gives "50 MB".
            return (Mathf.RoundToInt(expectedBytes / (1024f * 1024f))) + " MB";
        }

        public string ProgressText()
        {
            if (isVerifying) return "Checking the downloaded depth model...";
            if (isDownloading)
            {
                // Progress is a 0 to 1 fraction scaled by the expected size, e.g. 0.5 of 52428800
                // bytes shows "25 of 50 MB (50%)".
                float mb = progress * expectedBytes / (1024f * 1024f);
                return "Downloading depth model: " + mb.ToString("F0") + " of " + SizeText() + " (" + Mathf.RoundToInt(progress * 100f) + "%)";
            }
            return "";
        }

        public void StartDownload()
        {
            if (isDownloading || isVerifying) return;
            lastError = "";
            progress = 0f;
            StartCoroutine(DownloadRoutine());
        }

        public void CancelDownload() { cancelRequested = true; }

        IEnumerator DownloadRoutine()
        {
            isDownloading = true;
            // The flag is cleared as the routine starts, so a cancel issued before a download
            // began is ignored.
            cancelRequested = false;

            string folder = LocalFolder();
            string finalPath = LocalPath();
            string partPath = finalPath + ".part";

            try { Directory.CreateDirectory(folder); }
            catch (Exception e)
            {
                Fail("JalnoNor could not make a folder for the depth model. Details: " + e.Message);
                yield break;
            }

            bool downloaded = false;
            using (UnityWebRequest req = new UnityWebRequest(url, "GET"))
            {
                DownloadHandlerFile handler = new DownloadHandlerFile(partPath);
                // On Abort the partial ".part" file is removed, so a cancelled download leaves
                // nothing behind.
                handler.removeFileOnAbort = true;
                req.downloadHandler = handler;
                // A timeout of 0 means the request never times out, which a large file on a slow
                // link needs.
                req.timeout = 0;
                req.SetRequestHeader("User-Agent", OnlineHttp.UserAgent());

                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                while (!op.isDone)
                {
                    if (cancelRequested) { req.Abort(); break; }
                    progress = req.downloadProgress;
                    yield return null;
                }

                // A cancel sets lastError directly instead of going through Fail, so nothing is
                // logged or shown on the status bar.
                if (cancelRequested) { isDownloading = false; lastError = "Depth model download cancelled."; yield break; }
                if (OnlineHttp.Failed(req)) { Fail(OnlineHttp.Describe(req, "modelhost.example")); yield break; }
                downloaded = true;
            }
            isDownloading = false;
            if (!downloaded) yield break;

            // -------- verify off the main thread, then publish --------
            isVerifying = true;
            string verifyError = null;
            // The hash runs on a worker task while the coroutine polls once per frame, so the main
            // thread keeps running during the check.
            Task task = Task.Run(() => { verifyError = Verify(partPath); });
            while (!task.IsCompleted) yield return null;
            isVerifying = false;

            if (verifyError != null)
            {
                // The bad ".part" file is removed, so the next attempt starts from an empty file.
                TryDelete(partPath);
                Fail(verifyError);
                yield break;
            }

            try
            {
                // The old file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(partPath, finalPath);
            }
            catch (Exception e)
            {
                Fail("JalnoNor downloaded the depth model but could not save it. Details: " + e.Message);
                yield break;
            }
            progress = 1f;

            Debug.Log("[PhotoDepthDownloader] Installed " + finalPath);

            // Hot-load: the capability flips in this session, no restart needed.
            if (depthModel != null) depthModel.Reload();
            bool ready = depthModel != null && depthModel.IsAvailable();
            string msg = ready
                ? "Depth model installed. Object photos are now measured for real shape."
                : "Depth model downloaded, but it would not load. Details: " + (depthModel != null ? depthModel.lastDetail : "no depth model in this session");
            if (statusBar != null) statusBar.SetStatus(msg);
            // On success lastError stays empty from StartDownload; only a model that will not load
            // records the message as an error.
            if (!ready) lastError = msg;
        }

        /// Size, then a whole-file SHA-256 read from a stream rather than
        /// loading the file into memory.
        string Verify(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // The size is checked before hashing, so a short file is rejected without being
                // read.
                if (expectedBytes > 0 && fi.Length != expectedBytes)
                    return "The depth model download was incomplete (" + fi.Length + " of " + expectedBytes + " bytes). Try again.";
                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream s = File.OpenRead(path))
                    {
                        byte[] hash = sha.ComputeHash(s);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                        if (sb.ToString() != expectedSha256.ToLowerInvariant())
                            return "The depth model download was damaged. Try again.";
                    }
                }
                // Returning null means both checks passed; any other value is the message passed
                // to Fail.
                return null;
            }
            catch (Exception e)
            {
                return "JalnoNor could not check the depth model download. Details: " + e.Message;
            }
        }

        void Fail(string message)
        {
            isDownloading = false;
            isVerifying = false;
            lastError = message;
            Debug.LogWarning("[PhotoDepthDownloader] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }

        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch {} }
    }
}
