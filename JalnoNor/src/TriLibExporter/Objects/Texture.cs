using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity texture.</summary>
    public class Texture : ObjectBase
    {
        /// <summary>The texture data as a 32 bit color array.</summary>
        public Color32[] Data;

        /// <summary>The texture path.</summary>
        public string Path;

        public int Width;
        public int Height;

        /// <summary>
        /// The postfix makes names differ per channel; extracting channel 0 from "Rough" gives
        /// "Rough0".
        /// </summary>
        public Texture(AssetWriterContext assetWriterContext, UnityEngine.Texture texture, Color32[] data, string postfix = null) : base(assetWriterContext, $"{texture.name}{postfix}")
        {
            Data = data;
            Width = texture.width;
            Height = texture.height;
        }
    }
}
