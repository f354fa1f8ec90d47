/*
 * Supplies a tiny white, fully transparent albedo texture. It can be added to a material set that
 * has other channels but lacks albedo.
 */
using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PlaceholderAlbedo
    {
        public const int Size = 4;

        public static Texture2D Blank(string nameHint)
        {
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
            tex.name = string.IsNullOrEmpty(nameHint) ? "PlaceholderAlbedo" : "PlaceholderAlbedo_" + nameHint;

            Color32[] px = new Color32[Size * Size];
            // White with alpha 0.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 0);

            tex.SetPixels32(px);
            // Neither call builds mipmaps or makes the texture unreadable.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Returns true only when a placeholder was added. A null set, an empty set or one with
        /// albedo already is left alone.
        /// </summary>
        public static bool EnsureOn(OnlineMaterialSet set)
        {
            if (set == null) return false;
            if (set.Count == 0) return false;
            if (set.Has(PaintChannel.Albedo)) return false;

            // With an asset title, the texture is named "PlaceholderAlbedo_" plus that title.
            string nameHint = set.asset != null ? set.asset.title : "";
            set.Add(PaintChannel.Albedo, Blank(nameHint));
            return true;
        }
    }
}
