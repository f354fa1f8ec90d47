using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

// "Check for updates". Deliberately simple and accountless: one plain-text file on the web site holds the current version, a
// download URL and release notes. Checking the number and pointing at the download page is all this does.
//
// The check is strictly read-only: nothing is downloaded, installed or restarted on behalf of the artist.
// The only automatic step is the delayed startup check, and only while "Check for updates on startup" is on.
// Store purchases (RegistrationManager.IsStorePurchase) never make the request at all.
public class UpdateChecker : MonoBehaviour
    {
        // The plain-text update manifest (format: see UpdateInfo).
        public string manifestUrl = "https://www.paintsite.example/latest.txt";
        public const string ManifestUrlKey = "smp.update.url";

        // What "Go to download page" opens when the manifest carries no url of its own.
        public string fallbackDownloadUrl = "https://www.paintsite.example/";

        // Timeout for the check, in seconds. A stalled site must not hold the button forever.
        public int requestTimeoutSeconds = 10;

        // Seconds to wait before the startup check, so scene load is quiet.
        public float startupDelaySeconds = 4f;

        public bool isChecking;
        public bool hasResult;
        public bool updateAvailable;
        public string latestVersion = "";
        public string releaseNotes = "";
        public string lastError = "";

        // True when the running check was asked for by hand; false for the startup check (so it can stay silent).
        public bool lastCheckWasUserInitiated;

        public StatusBarController statusBar;

        // The window redraws from here rather than polling every frame.
        public event Action OnStateChanged;

        private UpdateInfo lastInfo;

        private void OnDisable()
        {
            // A disable stops running coroutines, so the flag is cleared or CheckNow would stay
            // blocked.
            isChecking = false;
        }

        public string CurrentVersion()
        {
            return Application.version;
        }

        // Where the artist is sent: the manifest's own url when it has a usable one, else the fallback above.
        public string DownloadUrl()
        {
            if (lastInfo != null && !string.IsNullOrEmpty(lastInfo.url)) return lastInfo.url;
            return fallbackDownloadUrl;
        }

        public void OpenDownloadPage()
        {
            string url = DownloadUrl();
            if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
        }

        // Does nothing for store purchases or when the startup preference is off.
        public void StartupCheck()
        {
            if (RegistrationManager.IsStorePurchase) return;              // store builds never check
            if (!UserPreferences.GetUpdateCheckOnStartup(true)) return;   // "Check for updates on startup" is off
            StartCoroutine(DelayedStartupCheck());
        }

        private System.Collections.IEnumerator DelayedStartupCheck()
        {
            yield return new WaitForSeconds(Mathf.Max(0f, startupDelaySeconds));
            CheckNow(false);
        }

        public void CheckNow(bool userInitiated)
        {
            // Checked again here because CheckNow can be called directly from the UI, not only via
            // StartupCheck.
            if (RegistrationManager.IsStorePurchase) return;
            // Only one request at a time; a second press while checking is ignored.
            if (isChecking) return;
            lastCheckWasUserInitiated = userInitiated;
            StartCoroutine(CheckRoutine());
        }

        private System.Collections.IEnumerator CheckRoutine()
        {
            isChecking = true;
            lastError = "";
            Notify();
            manifestUrl = PlayerPrefs.GetString(ManifestUrlKey, manifestUrl);

            if (string.IsNullOrEmpty(manifestUrl))
            {
                Finish("No update URL is configured.");
                yield break;
            }

            // Cache-bust the manifest: caching must never hide a freshly published release from the app.
            string url = manifestUrl + (manifestUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
            string body;
            string transportError = null;
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                // UnityWebRequest treats 0 as no timeout, so at least 1 second is enforced.
                req.timeout = Mathf.Max(1, requestTimeoutSeconds);
                req.SetRequestHeader("Cache-Control", "no-cache");
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    transportError = string.IsNullOrEmpty(req.error) ? "Could not reach the update server." : req.error;
                    body = "";
                }
                else
                {
                    // Read inside the using block, since the handler is disposed with the request.
                    body = req.downloadHandler != null ? req.downloadHandler.text : "";
                }
            }
            // The failure is reported once the request has been disposed.
            if (transportError != null)
            {
                Finish(transportError);
                yield break;
            }

            UpdateInfo info = UpdateInfo.Parse(body);
            // An empty or failed body parses to an empty version, which fails here.
            if (!info.IsUsable())
            {
                Finish("The update file could not be read.");
                yield break;
            }

            lastInfo = info;
            latestVersion = info.version;
            releaseNotes = info.notes;
            // Update offered only when the remote is truly newer, never on an older or equal version.
            updateAvailable = VersionCompare.IsNewer(info.version, CurrentVersion());
            Finish("");
        }

        private void Finish(string error)
        {
            lastError = error;
            if (!string.IsNullOrEmpty(error))
            {
                // On failure earlier results are cleared so the window never shows a stale offer
                // beside an error.
                updateAvailable = false;
                latestVersion = "";
                releaseNotes = "";
            }
            isChecking = false;
            hasResult = true;
            Notify();
            // Runs after Notify, so the window has the final state before the status bar changes.
            AnnounceInStatusBar();
        }

        // A one-line result on the status bar. The startup check says nothing when all is well or when it fails;
        // a check the artist asked for always says something.
        private void AnnounceInStatusBar()
        {
            if (statusBar == null) return;

            if (!string.IsNullOrEmpty(lastError))
            {
                // A failed startup check stays silent.
                if (lastCheckWasUserInitiated) statusBar.SetStatus("Update check failed: " + lastError);
                return;
            }
            if (updateAvailable)
            {
                // An available update is announced even for the startup check.
                statusBar.SetStatus("JalnoNor " + latestVersion + " is available (you have " + CurrentVersion()
                    + ") - see the Welcome window.", new Color(0.18f, 0.9f, 0.79f, 1f));
                return;
            }
            if (lastCheckWasUserInitiated) statusBar.SetStatus("JalnoNor " + CurrentVersion() + " is up to date.");
        }

        private void Notify()
        {
            if (OnStateChanged != null) OnStateChanged();
        }

        public string StatusLine()
        {
            if (isChecking) return "Checking...";
            if (!hasResult) return "Not checked yet.";
            if (!string.IsNullOrEmpty(lastError)) return "Check failed: " + lastError;
            if (updateAvailable) return "Version " + latestVersion + " is available. You have " + CurrentVersion() + ".";
            return "You are up to date (version " + CurrentVersion() + ").";
        }
    }
