// Stand-in for UnityEngine.WebCamTexture and WebCamDevice (Unity engine, not available here): there is no camera device, so no device is listed and no frame arrives.
namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public sealed class WebCamTexture : Texture
    {
        bool playing;

        public WebCamTexture()
            : this("", 0, 0, 0)
        {
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
            this.requestedFPS = requestedFPS;
            texWidth = 16;
            texHeight = 16;
        }

        /// <summary>
        /// Always empty in this stub, while Unity lists the attached cameras.
        /// </summary>
        public static WebCamDevice[] devices
        {
            get { return new WebCamDevice[0]; }
        }

        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }

        public bool isPlaying
        {
            get { return playing; }
        }

        /// <summary>
        /// Always false here, as no frame ever arrives; in Unity it is true on frames with a new
        /// camera image.
        /// </summary>
        public bool didUpdateThisFrame
        {
            get { return false; }
        }

        public bool videoVerticallyMirrored
        {
            get { return false; }
        }

        public int videoRotationAngle
        {
            get { return 0; }
        }

        public void Play()
        {
            playing = true;
        }

        public void Pause()
        {
            playing = false;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
