using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;

// Derives the filled maps from the Color map - a Normal and an Occlusion from the heights,
// heights + roughness and metal from one Photo run. Same sequence as the app's own button
// (prepare, run, export), laid out for a slot grid.

namespace JalnoNor.ModularPbrFactory
{
    public static class ModularPbrMapMaker
    {
        /// <summary>Tags the maker can fill. Color never is, and a made Height is cached and
        /// reused, so one run serves every tag that is asked for in the same click.</summary>
        public static readonly string[] MakeableTags = new string[] { "normal", "rough", "ao", "height", "metal" };

        /// <summary>The app's default bump strength, before the set's own bump knob scales it.</summary>
        public static float BaseNormalStrength()
        {
            return PhotoParams.AppDefault().normal.strength;
        }

        public static bool CanMake(string tag)
        {
            for (int i = 0; i < MakeableTags.Length; i++)
                if (MakeableTags[i] == tag) return true;
            return false;
        }

        /// <summary>Cached Height of the last made set, so "make the rest" after "make normal"
        /// does not heighten it all over again.</summary>
        public static PhotoImageGray lastHeight;
        public static long lastHeightFor;

        public static string lastReport = "";

        /// <summary>Fills the given slots from the Color map. onlyEmpty skips slots that already
        /// have a map - what "make the rest" wants.</summary>
        public static int Make(ModularPbrFactoryController c, List<string> tags, bool onlyEmpty)
        {
            // lastReport is reset on every call, so it only ever describes the latest click; an
            // early return leaves it empty or holding the one reason.
            lastReport = "";
            if (c == null || tags == null || tags.Count == 0) return 0;
            ModularPbrSlot color = c.Slot("color");
            if (color == null || !color.Filled)
            {
                lastReport = "Load a Color map (or any picture) first - the other maps are made from it.";
                return 0;
            }
            List<string> todo = new List<string>();
            for (int i = 0; i < tags.Count; i++)
            {
                ModularPbrSlot s = c.Slot(tags[i]);
                // Unknown tags and tags the controller has no slot for are dropped silently here;
                // a duplicate tag in the list is made twice.
                if (s == null || !CanMake(tags[i])) continue;
                if (onlyEmpty && s.Filled) continue;
                todo.Add(tags[i]);
            }
            if (todo.Count == 0)
            {
                lastReport = "Nothing to make - every map that can be made is already filled.";
                return 0;
            }
            // The set's own Height, when it has one loaded from disk, feeds the Normal and the
            // Occlusion instead of a made one.
            ModularPbrSlot aHeight = c.Slot("height");
            // A Height loaded from disk counts only when it is not itself being remade in this
            // click; a made Height in the slot has an empty sourcePath and so never counts.
            bool haveSourceHeight = aHeight != null && aHeight.Filled && !string.IsNullOrEmpty(aHeight.sourcePath) && !todo.Contains("height");
            PhotoImageGray madeHeight = null;
            string origin = "made from Color";
            if (haveSourceHeight)
            {
                madeHeight = GrayFrom(aHeight.tex);
                if (madeHeight != null) origin = "made from the set's Height";
            }
            else if (lastHeight != null && lastHeightFor == UnityIds.Of(color.tex) && !todo.Contains("height"))
            {
                madeHeight = lastHeight;
            }
            // Roughness, metal and Height come only out of a full run, so any of them forces one
            // even when a Height is already on hand.
            bool needRun = madeHeight == null || todo.Contains("rough") || todo.Contains("metal") || todo.Contains("height");

            PhotoParams baseParams = PhotoParams.AppDefault();
            baseParams.output.mode = "source";
            baseParams.global.seamless = "wrap";                // a material
            baseParams.matte.mode = "off";
            baseParams.depth.mode = "off";
            // The bump knob is floored at 0.05, so a knob of 0 still gives a faint normal rather
            // than a flat one.
            baseParams.normal.strength *= Mathf.Max(0.05f, c.bumpStrength);
            PhotoParams p = baseParams;

            PhotoMapSet set = null;
            if (needRun)
            {
                PhotoImageRGBA src = PhotoTextureBridge.FromTexture(color.tex);
                if (src == null) { lastReport = "The Color map could not be read."; return 0; }
                // Prepare hands back its own adjusted params in p; normal and AO generated below
                // from a non-run Height must use p, not baseParams.
                PhotoImageRGBA prepared = PhotoPipeline.Prepare(src, baseParams, out p);
                // Depth mode is off above, so any depth map Prepare attached is dropped before the
                // run.
                p.depthMap = null;
                set = PhotoPipeline.RunPrepared(prepared, p);
                lastHeight = set.height;
                lastHeightFor = UnityIds.Of(color.tex);
                if (madeHeight == null) madeHeight = set.height;
            }
            // The run's own normal and AO are reused only when they were built from the very
            // Height this click uses; a disk Height or cached Height is regenerated from instead.
            bool fromMade = !haveSourceHeight && set != null && madeHeight == set.height;

            int made = 0;
            for (int i = 0; i < todo.Count; i++)
            {
                string tag = todo[i];
                Texture2D tex = null;
                string how = "made from Color";
                if (tag == "normal")
                {
                    tex = PhotoTextureBridge.ToTexture(fromMade
                        ? set.normal : PhotoNormal.GenerateNormal(madeHeight, p.normal), "Made_Normal", true);
                    how = origin;
                }
                else if (tag == "ao")
                {
                    tex = PhotoTextureBridge.GrayToTexture(fromMade
                        ? set.ao : PhotoAO.GenerateAO(madeHeight, p.ao), "Made_AO", true);
                    how = origin;
                }
                else if (tag == "height")
                {
                    // a made heightmap takes the run's Height
                    tex = PhotoTextureBridge.GrayToTexture(set.height, "Made_Height", true);
                }
                else if (tag == "rough") tex = PhotoTextureBridge.GrayToTexture(set.roughness, "Made_Rough", true);
                else if (tag == "metal") tex = PhotoTextureBridge.GrayToTexture(set.metallic, "Made_Metal", false);
                ModularPbrSlot slot = c.Slot(tag);
                if (tex == null || slot == null) { lastReport += tag + " could not be made.\n"; continue; }
                tex.wrapMode = TextureWrapMode.Repeat;
                // Clear destroys the previous texture, so the old map must not be held elsewhere
                // past this point.
                slot.Clear();
                slot.tex = tex;
                slot.sourcePath = "";       // made in the app - nothing on disk behind it
                slot.rawBytes = null;
                slot.rawCodec = "";
                slot.note = how;
                lastReport += slot.label + " " + how + "\n";
                made++;
            }
            // Returns how many slots were filled; per-tag failures are only listed in lastReport.
            return made;
        }

        // a gray PHOTO map from any loaded map; unreadable tex -> null and the maker falls back
        // to a made Height
        static PhotoImageGray GrayFrom(Texture2D t)
        {
            PhotoImageRGBA img = PhotoTextureBridge.FromTexture(t);
            if (img == null) return null;
            PhotoImageGray g = PhotoImageGray.Make(img.w, img.h);
            // Only the red byte is kept: a gray map loaded as RGBA carries the same value in R, G
            // and B.
            for (int i = 0, n = img.w * img.h; i < n; i++) g.data[i] = img.data[i * 4];   // R channel
            g.wrap = true;
            return g;
        }
    }
}
