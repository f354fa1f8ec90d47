using JalnoNor.AssetForge;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Per-engine PBR export layout: which channels are written, the filename suffix
    /// per channel, and the engine's normal-map convention.
    /// </summary>
    public static class PBRExportPreset
    {
        /// <summary>Does this engine export this channel? Roblox skips AO, Height and Emissive.</summary>
        public static bool Exports(TargetEngine engine, PaintChannel ch)
        {
            if (engine == TargetEngine.Roblox)
            {
                switch (ch)
                {
                    case PaintChannel.Albedo:   return true;
                    case PaintChannel.Normal:   return true;
                    case PaintChannel.Metallic: return true;
                    case PaintChannel.Rough:    return true;
                    // Anything outside the four Roblox channels is skipped, including channels
                    // added later.
                    default: return false;              // AO, Height, Emissive, Mask not used
                }
            }
            return true;   // every other engine: every channel
        }

        /// <summary>Ordered channels this engine exports (Albedo..Emissive).</summary>
        public static PaintChannel[] ChannelsFor(TargetEngine engine)
        {
            // The fixed array sets export order; Mask is not part of it for any engine.
            PaintChannel[] all = { PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
                                   PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive };
            // First pass sizes the array exactly, second fills it, keeping the order of the list
            // above.
            int count = 0;
            for (int i = 0; i < all.Length; i++)
                if (Exports(engine, all[i])) count++;

            PaintChannel[] list = new PaintChannel[count];
            int j = 0;
            for (int i = 0; i < all.Length; i++)
                if (Exports(engine, all[i])) list[j++] = all[i];
            return list;
        }

        /// <summary>
        /// Filename suffix for one channel's file. Roblox uses _Color / _Normal /
        /// _Metalness / _Roughness; every other engine uses the lower-case
        /// _basecolor / _normal / _metallic / _roughness / _ao / _height / _emissive.
        /// Empty for a channel that isn't written.
        /// </summary>
        public static string Suffix(TargetEngine engine, PaintChannel ch)
        {
            if (engine == TargetEngine.Roblox)
            {
                switch (ch)
                {
                    case PaintChannel.Albedo:   return "_Color";
                    case PaintChannel.Normal:   return "_Normal";
                    case PaintChannel.Metallic: return "_Metalness";
                    case PaintChannel.Rough:    return "_Roughness";
                    // An empty suffix marks a channel Roblox does not write; callers should test
                    // Exports first.
                    default: return "";             // skipped
                }
            }
            switch (ch)
            {
                case PaintChannel.Albedo:   return "_basecolor";
                case PaintChannel.Normal:   return "_normal";
                case PaintChannel.Metallic: return "_metallic";
                case PaintChannel.Rough:    return "_roughness";
                case PaintChannel.AO:       return "_ao";
                case PaintChannel.Height:   return "_height";
                case PaintChannel.Emissive: return "_emissive";
                // Mask and any other channel get no per-channel suffix; the mask file uses
                // MaskSuffix.
                default: return "";
            }
        }

        /// <summary>Suffix for the packed mask file; the same for every engine.</summary>
        public static string MaskSuffix(TargetEngine engine)
        {
            // The engine is ignored: every engine gets the same suffix.
            return "_mask";
        }

        /// <summary>Does this engine write a packed ORM / mask map? Every engine but Roblox.</summary>
        public static bool PacksORM(TargetEngine engine) { return engine != TargetEngine.Roblox; }

        /// <summary>Does this engine want a smoothness (= 1 - roughness) map? Always false:
        /// every target here takes roughness.</summary>
        public static bool WritesSmoothness(TargetEngine engine) { return false; }

        /// <summary>
        /// Does this engine expect the DirectX (-Y) normal convention, so the normal map's
        /// green channel must be inverted on export? Only Unreal.
        /// </summary>
        public static bool FlipNormalGreen(TargetEngine engine)
        {
            // Every other engine, Roblox and Unity included, gets the green channel unchanged.
            return engine == TargetEngine.Unreal;
        }

        // Per-engine description for the UI.
        public static string Hint(TargetEngine engine)
        {
            switch (engine)
            {
                case TargetEngine.Roblox:
                    return "Roblox: 4 SurfaceAppearance maps (Color, Normal, Metalness, Roughness), separate PNGs, roughness (not smoothness), OpenGL +Y normals, no AO/height.";
                case TargetEngine.Unity:
                    return "Unity/URP: albedo + normal (+Y) + packed mask (R=metallic, G=ao, A=smoothness) + height.";
                case TargetEngine.Unreal:
                    return "Unreal: albedo + normal (DirectX -Y) + packed ORM + height.";
                case TargetEngine.Polytoria:
                    return "Polytoria: first-cut - verify map support and normal convention.";
                default:
                    return "";
            }
        }
    }
}
