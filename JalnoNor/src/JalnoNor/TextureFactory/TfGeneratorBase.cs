// Base of the Texture Factory generators (the class TfGenerator; TfGenerator.cs holds its params and settings).

using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// A tileable grayscale texture generator. Subclasses fill id, label, the defaults and
    /// options in Awake, and produce a row-major field of tones in [0,1] from Generate.
    /// </summary>
    public abstract class TfGenerator : MonoBehaviour
    {
        public string id = "";
        public string label = "";
        public double defaultContrast = 1;
        public double defaultMidpoint = 0.5;
        public double defaultGrain;
        public string defaultPalette;
        public List<TfOption> options = new List<TfOption>();

        /// <summary>width*height tones, top row first.</summary>
        public abstract float[] Generate(int width, int height, TfParams p);
    }
}
