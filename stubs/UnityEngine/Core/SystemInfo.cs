// Stand-in for UnityEngine.SystemInfo and CopyTextureSupport (Unity engine, not available here): the machine's values are read
// from the system; the graphics device is the stand-in's own (no GPU: no compute shaders, texture copies done on the CPU).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string operatingSystem
        {
            get { return Environment.OSVersion.ToString(); }
        }

        public static int processorCount
        {
            get { return Environment.ProcessorCount; }
        }

        public static string processorType
        {
            get
            {
                string id = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
                try
                {
                    foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                    {
                        if (line.StartsWith("model name", StringComparison.Ordinal))
                        {
                            return line.Substring(line.IndexOf(':') + 1).Trim();
                        }
                    }
                }
                catch (Exception)
                {
                }
                return "Unknown";
            }
        }

        public static int systemMemorySize
        {
            get
            {
                // Read only from /proc/meminfo, so on systems without it, such as Windows or
                // macOS, this is 0 rather than the installed memory.
                try
                {
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                        {
                            string kb = line.Substring(9).Trim().Split(' ')[0];
                            return (int)(long.Parse(kb) / 1024);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return 0;
            }
        }

        /// <summary>
        /// Derived only from the machine and user names, so two users on one machine get different
        /// identifiers, and renaming either one changes the identifier.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
        }

        public static string graphicsDeviceName
        {
            get { return "Null Device"; }
        }

        public static string graphicsDeviceVersion
        {
            get { return "NULL 1.0 [1.0]"; }
        }

        public static int graphicsMemorySize
        {
            get { return 0; }
        }

        public static int maxTextureSize
        {
            get { return 16384; }
        }

        public static bool graphicsUVStartsAtTop
        {
            get { return false; }
        }

        public static bool supportsComputeShaders
        {
            get { return false; }
        }

        public static bool supportsAsyncGPUReadback
        {
            get { return false; }
        }

        public static CopyTextureSupport copyTextureSupport
        {
            get { return CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture; }
        }

        /// <summary>
        /// Always true, and IsFormatSupported ignores usage, so no format is rejected here except
        /// GraphicsFormat.None.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
        {
            return true;
        }

        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage)
        {
            return format != GraphicsFormat.None;
        }
    }

    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
        Copy3D = 2,
        DifferentTypes = 4,
        TextureToRT = 8,
        RTToTexture = 16
    }
}
