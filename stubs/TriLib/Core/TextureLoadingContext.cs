// Stand-in for TriLibCore.TextureLoadingContext (TriLib, not available here).
using System.IO;
using TriLibCore.General;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>What is known of one texture while it loads: its source, its data and its result.</summary>
    public class TextureLoadingContext
    {
        public AssetLoaderContext Context;
        public ITexture Texture;
        public TextureType TextureType;
        public Stream Stream;
        public byte[] RawData;
        public int Width;
        public int Height;
        public int Components;
        public int CreationBitsPerChannel;
        public Texture UnityTexture;
        public Texture OriginalUnityTexture;

        /// <summary>True once a mapper has handed over a stream or decoded pixels.</summary>
        public bool HasValidData => Stream != null || RawData != null;

        public bool HasValidEmbeddedDataStream => Texture != null && Texture.DataStream != null && Texture.DataStream.CanRead && Texture.DataStream.Length > 0;
    }
}
