using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using JalnoNor.PBR;

namespace JalnoNor.Export
{
    /// <summary>
    /// Points the exporter at the textures JalnoNor actually paints.
    ///
    /// During an FBX export, swap each exported model's PBR material for <see cref="PbrExporter"/>'s
    /// own material — its maps are its textures. Scoped to one export: <see cref="Restore"/> puts
    /// the live materials back, so the scene is never changed.
    /// </summary>
    public class FbxExportMaterialSwap : MonoBehaviour
    {
        [Tooltip("Use JalnoNor's painted materials for the export. Off = write the scene's live materials.")]
        public bool exportPaintedMaterials = true;

        [Tooltip("Name the baked maps after the exported files — the same prefix and per-type suffixes, so they pair up.")]
        public string sharedStem = "";

        [Tooltip("Exported model name, used when no per-submesh name is available.")]
        public string meshNameFallback = "";

        public PaintEngine paintEngine;
        public PbrExporter pbrExporter;
        public LayerManager layerManager;
        public bool logSwap = true;

        [TextArea(2, 5)] public string lastReport = "";

        private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
        private readonly List<Material> exportMaterials = new List<Material>();
        private readonly List<FbxExportMaterialMaps> exportMaps = new List<FbxExportMaterialMaps>();

        public bool applied;

        // Merged export state (when sharedTexture is on).
        public SharedTextureMerger sharedMerger;
        public bool sharedTexture;
        [Tooltip("Replace each model's maps with one shared set built from its colour map. Those baked maps already have colour, normal, metallic (+ alpha), occlusion and emission inside, so only the colour image is kept — the other map types are dropped rather than written as images nothing reads. Off by default: the painted files still hold every editable layer.")]
        public bool compositeOnly;
        [Tooltip("Map-type names for the baked merged images.")]
        public NamingConvention naming;

        /// <summary>
        /// Swaps materials in. Returns the number of submeshes given a painted material, 0 if
        /// this path didn't apply (in which case the exporter writes the live material).
        /// </summary>
        public int Apply(GameObject root)
        {
            // Calling Restore first makes Apply idempotent: a second Apply without a Restore would
            // otherwise record the swapped materials as the originals and lose the live ones.
            Restore();
            lastReport = "";

            if (!exportPaintedMaterials)
            {
                lastReport = "Painted materials off; live materials written.";
                return 0;
            }
            // Both exporters must be wired and painting must be live; otherwise there are no
            // painted maps to swap in, so the exporter is left on the scene's materials.
            if (paintEngine == null || pbrExporter == null || !paintEngine.isPainting)
            {
                lastReport = "Painted materials not wired; live materials written.";
                return 0;
            }

            int subCount = paintEngine.GetSubmeshCount();
            int swapped = 0;
            var changed = new Dictionary<Renderer, Material[]>();
            // One merged map set per texture group. Built once — every submesh mapped to the same
            // group reuses the same Texture2D objects, so the bake cost does not grow with size.
            var groupMaps = new Dictionary<int, FbxExportMaterialMaps>();
            // Merging needs the switch, a merger and the merger's own readiness check; if any one
            // fails, every submesh falls through to its own map set below.
            bool mergeReady = sharedTexture && sharedMerger != null && sharedMerger.CanMerge();
            if (mergeReady)
            {
                // Every letter gets its own baked set. Group 0's use the shared stem; for the
                // others the active group is retargeted so the same stem + derived placements
                // produce _01/_02 images rather than a separate naming rule.
                List<int> letters = sharedMerger.LettersToBuild();
                // The finally block puts activeGroup back to 0 even if a build throws, so the
                // merger is never left pointing at another letter after the export.
                try
                {
                    for (int i = 0; i < letters.Count; i++)
                    {
                        sharedMerger.activeGroup = letters[i];
                        FbxExportMaterialMaps m = BuildSharedMaps();
                        // A single failed letter cancels the whole merge rather than leaving some
                        // groups shared and some not; the sets already built are freed below.
                        if (m == null) { mergeReady = false;
                            Debug.LogWarning("[FbxExportMaterialSwap] Shared image set could not be built (" + sharedMerger.lastError + "); wrote one set per submesh.");
                            break; }
                        // Image only: the maps are already baked, so writing the rest would ship
                        // files nothing references.
                        if (compositeOnly) m.KeepColorOnly();
                        NameLikeFiles(m, sharedMerger.ActiveSub());
                        groupMaps[letters[i]] = m;
                    }
                }
                finally { sharedMerger.activeGroup = 0; }
                // Textures from letters built before the failure are destroyed here, because no
                // material will reference them.
                if (!mergeReady)
                {
                    foreach (var kv in groupMaps) if (kv.Value != null) kv.Value.DestroyTextures();
                    groupMaps.Clear();
                }
            }

            // Creator-named groups, when any. Their own sets replace the derived ones.
            ExportShareGroups creator = sharedMerger != null ? sharedMerger.groups : null;
            var named = new Dictionary<int, Material>();
            var namedHeld = new Dictionary<int, string>();
            var mixed = new HashSet<int>();
            var usedThisExport = new HashSet<int>();
            int mergedUsed = 0;
            ImportedMaterialSlotNames slotNames = root != null ? root.GetComponentInChildren<ImportedMaterialSlotNames>(true) : null;

            for (int positional = 0; positional < subCount; positional++)
            {
                // Hidden submeshes keep their live material and are not counted in swapped.
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(positional)) continue;

                PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
                if (pm == null || pm.ObjectForPainting == null) continue;
                // Submeshes outside the exported root are skipped so that only the exported
                // hierarchy is changed.
                if (root != null && !pm.ObjectForPainting.transform.IsChildOf(root.transform)) continue;

                Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
                if (r == null) continue;

                // A renderer's array is cloned and its originals saved only once, the first time
                // one of its submeshes is seen; later submeshes of the same renderer edit the same
                // clone, so Restore always gets back the true live array.
                if (!changed.TryGetValue(r, out Material[] sm))
                {
                    Material[] shared = r.sharedMaterials;
                    originals[r] = shared;
                    sm = (Material[])shared.Clone();
                    changed[r] = sm;
                }
                int sub = pm.SubMesh;
                // A submesh index outside the renderer's material array is skipped, but the
                // renderer stays in changed and originals.
                if (sub < 0 || sub >= sm.Length) continue;

                // Creator-named group first.
                int groupFor = -1;
                if (mergeReady)
                {
                    // With no creator groups, everything goes to group 0. With creator groups, a
                    // result of 0 or less means the submesh is not in a named group, and -1 sends
                    // it down the per-submesh path.
                    groupFor = creator != null ? creator.GroupOf(positional) : 0;
                    if (creator != null && groupFor <= 0) groupFor = -1;
                }
                if (groupFor >= 0 && groupMaps.ContainsKey(groupFor))
                {
                    string src = SourceMaterialName(slotNames, r, sub);
                    // The first source name seen for a group is recorded; any later different name
                    // marks the group as mixed, which decides its final material name below.
                    if (!namedHeld.TryGetValue(groupFor, out string held)) namedHeld[groupFor] = src;
                    else if (src != held) mixed.Add(groupFor);

                    if (!named.TryGetValue(groupFor, out Material nm))
                    {
                        // Dedicated wrapper per material (see SharedCopy) so the per-file names
                        // below cannot touch the other letters' sets.
                        FbxExportMaterialMaps nmaps = SharedCopy(groupMaps[groupFor], positional, owns: true);
                        usedThisExport.Add(groupFor);
                        nm = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Shared" };
                        if (nmaps.baseColor != null) nm.SetTexture("_BaseMap", nmaps.baseColor);
                        JalnoNorExporterMaterialMapper.Register(nm, nmaps);
                        exportMaterials.Add(nm);
                        exportMaps.Add(nmaps);
                        named[groupFor] = nm;
                    }
                    sm[sub] = nm;
                    swapped++; mergedUsed++;
                    continue;
                }

                FbxExportMaterialMaps maps = BuildMaps(positional);
                if (maps == null) continue;

                if (compositeOnly) maps.KeepColorOnly();

                // Same names the painted files were written under, so a material and its files
                // can be linked by name.
                if (subCount == 1) NameLikeFiles(maps);
                else if (mergeReady) NameOwnLikeFiles(maps, positional);

                Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"))
                {
                    name = SubmeshName(positional)
                };
                if (maps.baseColor != null) m.SetTexture("_BaseMap", maps.baseColor);

                JalnoNorExporterMaterialMapper.Register(m, maps);
                exportMaterials.Add(m);
                exportMaps.Add(maps);
                sm[sub] = m;
                swapped++;
            }

            // One Material per group the merge actually produced maps for. When every painted
            // submesh belongs to one group this collapses to a single shared material — one
            // material for the whole model, one set of maps for that material.
            foreach (var kv in named)
            {
                string baseName = string.IsNullOrEmpty(sharedStem) ? "Shared" : sharedStem;
                string sub = creator != null ? creator.GroupSub(kv.Key) : "";
                namedHeld.TryGetValue(kv.Key, out string runName);
                // A group keeps its imported material name only when every submesh in it agreed on
                // one; otherwise it falls back to the stem plus the group suffix, e.g. stem
                // "Robot" + "_01" gives "Robot_01".
                kv.Value.name = !mixed.Contains(kv.Key) && !string.IsNullOrEmpty(runName)
                    ? runName                  // every submesh in the group had this name — keep it
                    : baseName + sub;          // mixed (e.g. House's main + bird in group A) or uncreated
            }

            // Map sets nothing referenced — free them now.
            foreach (var kv in groupMaps)
                if (kv.Value != null && !usedThisExport.Contains(kv.Key)) kv.Value.DestroyTextures();

            // Give each renderer the clone the swap loop built.
            foreach (var kv in changed) kv.Key.sharedMaterials = kv.Value;

            applied = swapped > 0 || changed.Count > 0;
            // When nothing was swapped, the renderers may still have been reassigned, so Restore
            // is needed to undo them and free any partial state.
            if (swapped == 0)
            {
                lastReport = "No paintable submesh produced maps; live materials written.";
                Restore();
                return 0;
            }
            var parts = new System.Text.StringBuilder();
            // One shared set across the whole model and every painted material during the
            // export.
            if (named.Count == 1 && mergedUsed == swapped)
            {
                Material only = null;
                foreach (var kv in named) only = kv.Value;
                parts.Append("1 shared material '").Append(only.name).Append("' on ").Append(swapped).Append(swapped == 1 ? " submesh" : " submeshes").Append(" with painted maps");
            }
            else if (named.Count > 0)
            {
                parts.Append(named.Count).Append(named.Count == 1 ? " shared material on " : " shared materials on ").Append(mergedUsed).Append(" submeshes + ").Append(swapped - mergedUsed).Append(" own material(s), with painted maps");
            }
            else
            {
                parts.Append(swapped).Append(swapped == 1 ? " material" : " materials").Append(" with painted maps");
            }
            // The description comes only from the first map set, as a sample of what was written.
            if (exportMaps.Count > 0) parts.Append(" (").Append(exportMaps[0].Describe()).Append(")");
            lastReport = parts.ToString();
            if (logSwap) Debug.Log("[FbxExportMaterialSwap] " + lastReport);
            return swapped;
        }

        /// <summary>Builds one submesh's maps; rough is inverted into smoothness.</summary>
        private FbxExportMaterialMaps BuildMaps(int positional)
        {
            var physical = new Dictionary<PaintChannel, Texture2D>();
            // physical holds every channel the pack produced; each channel is removed with Take,
            // so anything left over afterwards is freed.
            if (!pbrExporter.BuildSubmeshMaps(positional, out Texture2D baseColor, physical)) return null;

            var maps = new FbxExportMaterialMaps { positional = positional };
            string baseName = SubmeshName(positional);
            maps.baseColor = Named(baseColor, baseName + "_BaseColor");
            maps.normal = Named(Take(physical, PaintChannel.Normal), baseName + "_Normal");
            maps.metallic = Named(Take(physical, PaintChannel.Metallic), baseName + "_Metallic");
            maps.occlusion = Named(Take(physical, PaintChannel.AO), baseName + "_AO");
            maps.height = Named(Take(physical, PaintChannel.Height), baseName + "_Height");
            maps.emissive = Named(Take(physical, PaintChannel.Emissive), baseName + "_Emissive");

            Texture2D rough = Take(physical, PaintChannel.Rough);
            if (rough != null)
            {
                // The rough source is destroyed after inversion because the material keeps only
                // the smoothness copy.
                maps.smoothness = Named(Invert(rough), baseName + "_Smoothness");
                Object.Destroy(rough);
            }

            // Leftover pack maps the Unity model doesn't carry.
            foreach (var kv in physical) if (kv.Value != null) Object.Destroy(kv.Value);
            physical.Clear();

            if (pbrExporter.channelComposite != null)
            {
                maps.baseMetallic = pbrExporter.channelComposite.BaseScalar(positional, PaintChannel.Metallic);
                // Scalar rough becomes smoothness the same way as the map: a base rough of 0.3
                // gives a smoothness of 0.7.
                maps.baseSmoothness = 1f - pbrExporter.channelComposite.BaseScalar(positional, PaintChannel.Rough);
            }
            return maps;
        }

        /// <summary>
        /// The merger's full-resolution images as material maps.
        /// </summary>
        private FbxExportMaterialMaps BuildSharedMaps()
        {
            var others = new Dictionary<PaintChannel, Texture2D>();
            if (!sharedMerger.BuildSharedMaps(out Texture2D color, others)) return null;

            // positional -1 marks a set that belongs to a group rather than to one submesh.
            var maps = new FbxExportMaterialMaps { positional = -1 };
            string baseName = "Shared";
            maps.baseColor = Named(color, baseName + "_BaseColor");
            maps.normal = Named(Take(others, PaintChannel.Normal), baseName + "_Normal");
            maps.metallic = Named(Take(others, PaintChannel.Metallic), baseName + "_Metallic");
            maps.occlusion = Named(Take(others, PaintChannel.AO), baseName + "_AO");
            maps.height = Named(Take(others, PaintChannel.Height), baseName + "_Height");
            maps.emissive = Named(Take(others, PaintChannel.Emissive), baseName + "_Emissive");
            Texture2D rough = Take(others, PaintChannel.Rough);
            if (rough != null)
            {
                maps.smoothness = Named(Invert(rough), baseName + "_Smoothness");
                Object.Destroy(rough);
            }
            foreach (var kv in others) if (kv.Value != null) Object.Destroy(kv.Value);
            others.Clear();
            return maps;
        }

        /// <summary>
        /// Per-submesh wrapper around a shared set of textures. Its own names, so renaming the
        /// files for one submesh cannot rename another's.
        /// </summary>
        private FbxExportMaterialMaps SharedCopy(FbxExportMaterialMaps src, int positional, bool owns)
        {
            if (src == null) return null;
            var m = new FbxExportMaterialMaps
            {
                positional = positional,
                ownsTextures = owns,
                baseColor = src.baseColor, normal = src.normal, metallic = src.metallic,
                smoothness = src.smoothness, occlusion = src.occlusion, height = src.height, emissive = src.emissive
            };
            if (pbrExporter.channelComposite != null)
            {
                m.baseMetallic = pbrExporter.channelComposite.BaseScalar(positional, PaintChannel.Metallic);
                m.baseSmoothness = 1f - pbrExporter.channelComposite.BaseScalar(positional, PaintChannel.Rough);
            }
            return m;
        }

        /// <summary>Renames the shared set to the dropped images' names, so Unity finds each one.</summary>
        private void NameLikeFiles(FbxExportMaterialMaps m) => NameLikeFiles(m, "");

        /// <summary>Public helper for a tile's own material (same rename, that tile's suffix).</summary>
        public void NameLikeTileFiles(FbxExportMaterialMaps m, string sub) => NameLikeFiles(m, sub ?? "");

        private void NameLikeFiles(FbxExportMaterialMaps m, string sub)
        {
            // With no stem, names stay as "<name>_<Type>", because there is no file-naming prefix
            // to match.
            if (m == null || string.IsNullOrEmpty(sharedStem)) return;
            string fallback = string.IsNullOrEmpty(meshNameFallback) ? sharedStem : meshNameFallback;

            // The baked sheet: colour only, its own colour-map name. Every other name would have
            // pointed at an image that is never written.
            if (compositeOnly)
            {
                if (m.baseColor != null) m.baseColor.name = ExportFileNamer.Compose(sharedStem, sub + NamingConventionCatalog.CompositeSuffix(naming), fallback);
                return;
            }

            if (m.baseColor != null) m.baseColor.name = ExportFileNamer.Compose(sharedStem, sub + NamingConventionCatalog.BaseColorSuffix(naming), fallback);
            NameChannel(m.normal, PaintChannel.Normal, fallback, sub);
            NameChannel(m.metallic, PaintChannel.Metallic, fallback, sub);
            NameChannel(m.occlusion, PaintChannel.AO, fallback, sub);
            NameChannel(m.height, PaintChannel.Height, fallback, sub);
            NameChannel(m.emissive, PaintChannel.Emissive, fallback, sub);
            // Smoothness is never renamed.
        }

        private void NameChannel(Texture2D t, PaintChannel channel, string fallback, string sub)
        {
            if (t == null) return;
            // Only the first unpacked spec for the channel is used; packed specs are skipped
            // because their file holds several channels.
            List<PbrMapSpec> specs = NamingConventionCatalog.Maps(naming);
            for (int i = 0; i < specs.Count; i++)
            {
                PbrMapSpec s = specs[i];
                if (s == null || s.packed || s.channel != channel) continue;
                t.name = ExportFileNamer.Compose(sharedStem, sub + s.suffix, fallback);
                return;
            }
        }

        private void NameOwnLikeFiles(FbxExportMaterialMaps m, int positional)
        {
            if (m == null || string.IsNullOrEmpty(sharedStem) || pbrExporter == null) return;
            // The baked image owns its own file name (folder included). Anything else would
            // match the Inspector slot by name and point the material at a file that is never
            // written.
            if (compositeOnly)
            {
                // Baked maps take their name from the exporter's own composite file name with the
                // folder and extension removed, so it matches that file exactly.
                string baked = pbrExporter.SharedCompositeName(positional, naming, sharedStem, string.IsNullOrEmpty(meshNameFallback) ? sharedStem : meshNameFallback, "png");
                if (m.baseColor != null && !string.IsNullOrEmpty(baked)) m.baseColor.name = System.IO.Path.GetFileNameWithoutExtension(baked);
            }
            else NameLikeFiles(m, pbrExporter.SubFor(positional, false));
        }

        /// <summary>The name a slot had before JalnoNor took it, if one was saved.</summary>
        private static string SourceMaterialName(ImportedMaterialSlotNames names, Renderer r, int slot)
        {
            if (names == null || names.slots == null) return null;
            for (int i = 0; i < names.slots.Count; i++)
            {
                ImportedMaterialSlot s = names.slots[i];
                if (s == null || s.renderer != r || s.slotIndex != slot) continue;
                return string.IsNullOrEmpty(s.sourceName) ? null : s.sourceName;
            }
            return null;
        }

        private static Texture2D Take(Dictionary<PaintChannel, Texture2D> maps, PaintChannel ch)
        {
            if (!maps.TryGetValue(ch, out Texture2D t)) return null;
            maps.Remove(ch);
            return t;
        }

        private static Texture2D Named(Texture2D t, string name)
        {
            if (t != null) t.name = name;
            return t;
        }

        /// <summary>1 - value, for turning rough into smoothness.</summary>
        private static Texture2D Invert(Texture2D src)
        {
            Color32[] px = src.GetPixels32();
            // Each RGB channel is inverted as 255 - value (e.g. 200 becomes 55) and alpha is
            // forced to 255; the output is linear, without mipmaps.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32((byte)(255 - px[i].r), (byte)(255 - px[i].g), (byte)(255 - px[i].b), 255);
            var o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, true);
            o.SetPixels32(px);
            o.Apply(false);
            return o;
        }

        /// <summary>
        /// Exporter slot names are file stems: drop anything that would break a filename or an
        /// object name.
        /// </summary>
        private string SubmeshName(int positional) =>
            MeshGroupExporter.SanitizeFileName(paintEngine != null ? paintEngine.GetSubmeshDisplayName(positional) : null, "Submesh" + positional);

        private void OnDisable() => Restore();

        /// <summary>Put every renderer back on its original materials.</summary>
        public void Restore()
        {
            // Renderers destroyed since Apply are skipped; originals is still cleared so that
            // their entries do not build up.
            foreach (var kv in originals)
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            originals.Clear();
            for (int i = 0; i < exportMaterials.Count; i++)
            {
                // Each material is unregistered before it is destroyed so the mapper does not keep
                // an entry for a destroyed material.
                JalnoNorExporterMaterialMapper.Unregister(exportMaterials[i]);
                if (exportMaterials[i] != null) Object.Destroy(exportMaterials[i]);
            }
            exportMaterials.Clear();
            for (int i = 0; i < exportMaps.Count; i++) if (exportMaps[i] != null) exportMaps[i].DestroyTextures();
            exportMaps.Clear();
            applied = false;
        }
    }
}
