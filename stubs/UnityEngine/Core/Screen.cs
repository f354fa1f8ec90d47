// Stand-in for UnityEngine.Screen, Resolution, RefreshRate, DisplayInfo and FullScreenMode (Unity engine, not available here):
// there is no window; its size comes from the player's -screen-width/-screen-height arguments, else 1920x1080.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Screen
    {
        static int screenWidth = Argument("-screen-width", 1920);
        static int screenHeight = Argument("-screen-height", 1080);

        static int Argument(string name, int fallback)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                int v;
                if (args[i] == name && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0)
                {
                    return v;
                }
            }
            return fallback;
        }

        public static int width
        {
            get { return screenWidth; }
        }

        public static int height
        {
            get { return screenHeight; }
        }

        public static Resolution currentResolution
        {
            // The refresh rate is always 60 Hz here, whereas Unity reports the monitor's actual
            // rate.
            get { return new Resolution { width = screenWidth, height = screenHeight, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } }; }
        }

        public static DisplayInfo mainWindowDisplayInfo
        {
            get { return new DisplayInfo { name = "Display 1", width = screenWidth, height = screenHeight, refreshRate = currentResolution.refreshRateRatio }; }
        }
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }

        public int refreshRate
        {
            get { return (int)Math.Round(refreshRateRatio.value); }
        }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRateRatio.value.ToString(CultureInfo.InvariantCulture) + "Hz";
        }
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value
        {
            get { return denominator == 0 ? 0.0 : (double)numerator / denominator; }
        }
    }

    public struct DisplayInfo
    {
        public string name;
        public int width;
        public int height;
        public RefreshRate refreshRate;
    }
}
