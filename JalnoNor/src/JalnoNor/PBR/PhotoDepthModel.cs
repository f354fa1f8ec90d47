// The optional neural depth model behind measured photo relief (its file is fetched by PhotoDepthDownloader).
using System;
using System.IO;
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Loads the model file from <see cref="PhotoDepthDownloader.LocalPath"/> (or a preset's
    /// modelPath). Running it needs a neural-network inference runtime, which this build does not
    /// carry, so a present file is reported as not runnable and the model stays unavailable;
    /// callers then estimate shape from brightness. lastDetail says why.
    /// </summary>
    public class PhotoDepthModel : MonoBehaviour
    {
        public string lastDetail = "";
        public string modelPath = "";

        private bool loaded;
        private bool tried;
        private string triedPath;

        public bool IsAvailable()
        {
            return loaded;
        }

        public string ResolvePath()
        {
            return string.IsNullOrEmpty(modelPath) ? PhotoDepthDownloader.LocalPath() : modelPath;
        }

        /// <summary>Tries the load once per file path; onDone gets whether the model can run.</summary>
        public void EnsureLoaded(Action<bool> onDone)
        {
            string path = ResolvePath();
            if (!loaded && (!tried || triedPath != path)) Load(path);
            if (onDone != null) onDone(loaded);
        }

        /// <summary>Forgets the last attempt and loads again (after a download lands).</summary>
        public void Reload()
        {
            loaded = false;
            tried = false;
            Load(ResolvePath());
        }

        /// <summary>Re-examines the installed file and reports what it found on the status line.</summary>
        public void CheckDepthModel()
        {
            Reload();
            Debug.Log("[PhotoDepthModel] " + StatusText() + (lastDetail.Length > 0 ? " - " + lastDetail : ""));
        }

        public string StatusText()
        {
            if (loaded) return "Depth: ON";
            if (!File.Exists(ResolvePath())) return "Depth: OFF (model not installed)";
            return "Depth: OFF (model not available)";
        }

        /// <summary>The depth map for a prepared photo (near = 1), or null when the model cannot run.</summary>
        public PhotoImageGray Infer(PhotoImageRGBA prepared, PhotoDepthParams settings)
        {
            if (prepared == null) return null;
            if (settings != null && !string.IsNullOrEmpty(settings.modelPath) && settings.modelPath != modelPath)
            {
                modelPath = settings.modelPath;
                tried = false;
            }
            EnsureLoaded(null);
            // Without an inference runtime nothing can load, so this is always the caller's no-depth path.
            Debug.LogWarning("[PhotoDepthModel] Depth model not available: " + lastDetail);
            return null;
        }

        private void Load(string path)
        {
            tried = true;
            triedPath = path;
            loaded = false;
            if (!File.Exists(path))
            {
                lastDetail = "No depth model file at " + path + ".";
                return;
            }
            try
            {
                long size = new FileInfo(path).Length;
                if (size == 0)
                {
                    lastDetail = "The depth model file is empty.";
                    return;
                }
                lastDetail = "Model not available: the depth model file is installed (" + (size / (1024 * 1024))
                    + " MB) but this build has no neural inference runtime to run it.";
            }
            catch (Exception e)
            {
                lastDetail = "The depth model file could not be read. Details: " + e.Message;
            }
        }
    }
}
