using System;
using System.Collections.Generic;
using JalnoNor.ModularPbrFactory;
using UnityEngine;

namespace JalnoNor.FactoryWindow
{
    // Hands a Factory's own maps to the ModularPBR Factory tile.
    //
    //   1. Clear ALL slots, then set only what THIS Factory made, so no stale map
    //      from an earlier set survives next to the new ones.
    //   2. Note each slot's source, name the set and rebuild the preview.
    //   3. Open the tile's window.
    //
    // Texture OWNERSHIP moves to the tile here: a texture that lands in a slot is
    // the tile's from then on; one with no slot to land in is destroyed.
    public static class FactoryMpbrHandoff
    {
        // Factory channel map id → the tile's slot tag. Unknown ids have no slot.
        public static string TagOf(string mapId)
        {
            switch (mapId)
            {
                case "color": return "color";
                case "normal": return "normal";
                case "height": return "height";
                case "rough":
                case "roughness": return "rough";
                case "metal":
                case "metallic": return "metal";
                case "ao": return "ao";
                default: return "";
            }
        }

        // Returns a one-line status ("Sent ... - name it there and Save .mpbr...") or
        // an error note. Every texture passed in is present in the tile afterwards, or
        // destroyed - nothing leaks either way.
        public static string Send(string factoryTitle, string setName, List<KeyValuePair<string, Texture2D>> maps)
        {
            // The inactive-objects flag lets a tile whose window is currently closed still be
            // found.
            var tile = UnityEngine.Object.FindObjectOfType<ModularPbrFactoryController>(true);
            if (tile == null)
            {
                // No tile to receive them, so every texture is destroyed here rather than leaked.
                Free(maps);
                return "The ModularPBR Factory is not available in this build.";
            }

            tile.EnsureSlots();
            // Clearing every slot first means a map this Factory did not make cannot linger from
            // an earlier send.
            tile.ClearAll();

            var sent = "";
            for (var i = 0; i < maps.Count; i++)
            {
                var tex = maps[i].Value;
                var tag = TagOf(maps[i].Key);
                // An empty tag means the id has no slot; the texture is then destroyed below.
                ModularPbrSlot slot = tag.Length > 0 ? tile.Slot(tag) : null;
                if (slot == null || tex == null)
                {
                    // A texture with no slot to land in is never handed over, so it is destroyed
                    // here.
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                    continue;
                }

                // Clearing the slot before assigning keeps its previous contents from surviving
                // alongside the new texture.
                slot.Clear();
                slot.tex = tex;
                slot.note = "from the " + factoryTitle;
                sent = sent + (sent.Length > 0 ? ", " : "") + slot.label;
            }

            // Nothing landed, so the tile is left cleared but its name, preview and window stay
            // untouched.
            if (sent.Length == 0)
                return "Nothing to send - the tile made no maps.";

            // Falls back to the Factory's title when no set name was given, so the set always has
            // a name.
            tile.setName = string.IsNullOrEmpty(setName) ? factoryTitle : setName;
            tile.origin = factoryTitle;
            tile.sourceDescription = "the " + factoryTitle + " (" + tile.setName + ")";
            tile.RebuildPreview();
            tile.OpenWindow();

            return "Sent " + sent + " to the ModularPBR Factory - name it there and Save .mpbr...";
        }

        static void Free(List<KeyValuePair<string, Texture2D>> maps)
        {
            for (var i = 0; i < maps.Count; i++)
                if (maps[i].Value != null) UnityEngine.Object.Destroy(maps[i].Value);
        }
    }
}
