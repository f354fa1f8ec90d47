using JalnoNor.Sdk;

namespace Example
{
    /// <summary>A plug-in that adds one layer filter: invert the colour of every pixel, keeping alpha.</summary>
    public class InvertColorsPlugin : IJalnoNorPlugin, ILayerFilter
    {
        public string Id { get { return "example.invert-colors"; } }
        public string DisplayName { get { return "Invert colours"; } }
        public string Version { get { return "1.0"; } }
        public string Author { get { return "Example"; } }
        public int ApiVersion { get { return SdkVersion.ApiVersion; } }

        public void Load(IPluginContext context)
        {
            context.RegisterLayerFilter(this);
            context.Log.Info("Invert colours loaded");
        }

        public void Unload() { }

        public string Label { get { return "Invert colours"; } }
        public string Description { get { return "Inverts red, green and blue; alpha stays."; } }
        public string SearchKeywords { get { return "invert negative"; } }

        public PixelBuffer Apply(PixelBuffer pixels, LayerFilterTarget target, IPluginContext context)
        {
            PixelBuffer result = pixels.Clone();
            for (int i = 0; i < result.data.Length; i += 4)
            {
                result.data[i] = (byte)(255 - result.data[i]);
                result.data[i + 1] = (byte)(255 - result.data[i + 1]);
                result.data[i + 2] = (byte)(255 - result.data[i + 2]);
            }
            return result;
        }
    }
}
