namespace JalnoNor.Ornament
{
    // Thickness mapping for a Light Shell.
    // thin / thick are in metres.
    public class OrnamentShellParams
    {
        // Bright areas are thin and dark areas are thick. Turning this on swaps them.
        public bool invert = false;

        // Normal thickness window.
        public float thin = 0.0006f;
        /// <summary>
        /// Thickness for the darkest brightness when invert is off.
        /// </summary>
        public float thick = 0.003f;

        // true: the painted surface is the OUTER one and the picture is pressed into the inside of the
        // shell. false: the inner surface is one even thickness and the picture is pushed out instead.
        public bool reliefInside = true;

        // Gamma applied to brightness before it becomes thickness.
        public float gamma = 1f;

        // Longitude segments around the body.
        public int segments = 720;

        // Blur passes applied to the luminance before it drives thickness.
        public int blurPasses = 1;
    }
}
