// A named recolour palette: stops from dark to light.

using System.Collections.Generic;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Maps a tone in [0,1] to a colour. A banded palette gives each tone the colour of its
    /// nearest stop (hard edges, as camo sheets need); otherwise colours blend between stops.
    /// </summary>
    public class TfPalette
    {
        public string id;
        public string label;
        public bool banded;
        public List<TfPaletteStop> stops = new List<TfPaletteStop>();

        public TfPalette(string id, string label, bool banded)
        {
            this.id = id;
            this.label = label;
            this.banded = banded;
        }
    }
}
