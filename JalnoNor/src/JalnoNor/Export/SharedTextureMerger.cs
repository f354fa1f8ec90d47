using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

namespace JalnoNor.Export
{
    /// <summary>
    /// Merges the visible submeshes of a multi-submesh model into one shared image set, so a model whose submeshes
    /// already share one UV layout exports as one set of files instead of one set per submesh.
    ///
    /// Every paintable submesh keeps its own UV island but they all tile within [0,1]-[0,1], so each texel of the merged
    /// image is "owned" by whichever submesh's island contains that texel. The merge walks each submesh's triangles in UV
    /// space, rasterizes them into the shared image with barycentric coverage tests, samples the submesh's own map
    /// bilinearly, and fills the texels no island touches by dilation. A shader samples one UV per fragment either way,
    /// so the model then references one set of images regardless of how it is exported.
    ///
    /// Where two submeshes' islands overlap, the LAST submesh drawn wins and the rest are discarded - there is no correct
    /// answer for that, and it only happens when a model's own UV layout is broken. Unmapped gutter texels are filled by
    /// dilating the neighbouring paint.
    /// </summary>
    public class SharedTextureMerger : MonoBehaviour
    {
        public int resolution; // 0 = largest member map, capped at maxAutoResolution
        public int maxAutoResolution = 4096;
        public int dilationPasses = 2;

        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public LayeredTextureExporter layeredExporter;
        public PbrExporter pbrExporter;

        // The UV chart chain that is currently rendered/exported. A model whose mesh pieces do not share one UV space
        // has several of these and the user picks which to export - nothing else. null = no groups at all.
        public ExportShareGroups groups;
        public int activeGroup; // 0 = no chain chosen (the first one is used)

        /// <summary>Last result, for the status line.</summary>
        public int lastResolution;
        public int lastMemberCount;
        public int lastOverlapTexels;
        public int lastCoveredTexels;
        public float lastCoverage;
        public string lastError = "";
        public List<int> lastMembers = new List<int>();

        private Vector2[][] memberUVs;
        private int[][] memberIndices;

        public bool CanMerge()
        {
            // With groups, any group is enough. Without groups, at least two visible submeshes are
            // needed, because one submesh has nothing to merge with.
            return groups != null ? groups.AnyGroup() : VisibleMembers().Count >= 2;
        }

        /// <summary>True if two submeshes' islands claim the same texel - this model has no shared UV layout.</summary>
        public bool UvsOverlap(out string why)
        {
            why = "";
            var watch = System.Diagnostics.Stopwatch.StartNew();
            lastOverlapShare = 0f;
            lastOverlapGroup = 0;
            lastOverlapCovered = 0;
            // Each group is tested by temporarily switching activeGroup, because VisibleMembers
            // reads it. The finally block restores the caller's choice even if a test throws.
            int saveGroup = activeGroup;
            bool overlaps = false;
            try
            {
                List<int> letters = LettersToBuild();
                for (int i = 0; i < letters.Count; i++)
                {
                    activeGroup = letters[i];
                    int covered;
                    float share = OverlapShare(VisibleMembers(), out covered);
                    // Only the worst group is kept. The result is true if any one group overlaps
                    // beyond maxOverlapShare.
                    if (share > lastOverlapShare)
                    {
                        lastOverlapShare = share;
                        lastOverlapGroup = letters[i];
                        lastOverlapCovered = covered;
                    }
                }
                overlaps = lastOverlapShare > maxOverlapShare;
                if (overlaps)
                    why = Mathf.RoundToInt(lastOverlapShare * 100f) + "% of the UV space is used by more than one surface"
                        + (lastOverlapGroup > 0 ? " in map " + (char)('A' + lastOverlapGroup - 1) : "")
                        + " - the surfaces do not share a UV map";
            }
            finally
            {
                activeGroup = saveGroup;
            }
            lastOverlapTestMs = (float)watch.Elapsed.TotalMilliseconds;
            return overlaps;
        }

        /// <summary>
        /// Fraction of a shared image's covered cells that two or more of the given submeshes claim at once.
        /// overlapTestRes cells across (clamped to 32-1024); a cell claimed by a second submesh is an overlap.
        /// </summary>
        public int overlapTestRes = 256;
        public float maxOverlapShare = 0.1f;
        public float lastOverlapShare;
        public int lastOverlapGroup;
        public int lastOverlapCovered;
        public float lastOverlapTestMs;

        private float OverlapShare(List<int> members, out int covered)
        {
            covered = 0;
            // The grid resolution is clamped so the test stays bounded. At 1024 the grid is
            // 1,048,576 ints. Below 32 cells across, the test would be too coarse to tell islands
            // apart.
            int n = Mathf.Clamp(overlapTestRes, 32, 1024);
            // -1 unclaimed, otherwise the index into members of the first claimant; -2 = contested texel.
            int[] cells = new int[n * n];
            for (int i = 0; i < cells.Length; i++) cells[i] = -1;
            int overlapping = 0;

            for (int mi = 0; mi < members.Count; mi++)
            {
                PaintManager pm = paintEngine != null ? paintEngine.GetPaintManagerByIndex(members[mi]) : null;
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;
                Vector2[] uvs = mesh.uv;
                // Triangle indices point into mesh.uv, so a UV array shorter or longer than the
                // vertex array cannot be indexed safely. That mesh is skipped.
                if (uvs == null || uvs.Length != mesh.vertexCount) continue;
                // The submesh index is clamped into range, so an out-of-range SubMesh reads the
                // nearest real submesh instead of throwing.
                int subMesh = Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1);
                if (mesh.GetTopology(subMesh) != MeshTopology.Triangles) continue;
                int[] tris = mesh.GetTriangles(subMesh);

                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector2 a = uvs[tris[i]] * n, b = uvs[tris[i + 1]] * n, c = uvs[tris[i + 2]] * n;
                    int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                    int x1 = Mathf.Min(n - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                    int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                    int y1 = Mathf.Min(n - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                    for (int py = y0; py <= y1; py++)
                    {
                        for (int px = x0; px <= x1; px++)
                        {
                            Vector3 bar = Barycentric(new Vector2(px + 0.5f, py + 0.5f), a, b, c);
                            if (bar.x < 0f || bar.y < 0f || bar.z < 0f) continue;
                            int cell = py * n + px;
                            int seen = cells[cell];
                            if (seen == -1)
                            {
                                cells[cell] = mi;
                                covered++;
                            }
                            else if (seen != -2 && seen != mi)
                            {
                                // The value -2 marks a contested cell. Each contested cell counts
                                // once, however many further members claim it, and a contested
                                // cell is never counted again as covered.
                                cells[cell] = -2;
                                overlapping++;
                            }
                        }
                    }
                }
            }

            // The overlap count is divided by cells claimed at least once, not by the whole grid.
            // For example, 30 contested cells out of 200 covered gives 0.15, which is above the
            // default maxOverlapShare of 0.1.
            return covered > 0 ? (float)overlapping / covered : 0f;
        }

        // --- One shared set per shape (a model with more than one mesh piece -> a set each) --------------------------

        /// <summary>The groups to build a shared set for; a single unnamed one (0) when the model has no groups.</summary>
        public List<int> LettersToBuild()
        {
            if (groups != null)
            {
                return groups.GroupLetters();
            }
            List<int> single = new List<int>();
            // A model without groups gets one unnamed set (0), but only when at least two
            // submeshes are visible. With fewer, the list is empty and nothing is built.
            if (VisibleMembers().Count >= 2)
                single.Add(0);
            return single;
        }

        /// <summary>The group's shape as the user sees it in the export list - blank for a model with a single chain.</summary>
        public string ActiveSub()
        {
            return groups != null ? groups.GroupSub(ResolvedGroup()) : "";
        }

        private int ResolvedGroup()
        {
            if (groups == null) return 0;
            // activeGroup 0 means no group was chosen, so the first group the groups object lists
            // is used. If it lists none, the result is 0 and VisibleMembers returns an empty list.
            if (activeGroup > 0) return activeGroup;
            List<int> letters = groups.GroupLetters();
            return letters.Count > 0 ? letters[0] : 0;
        }

        /// <summary>
        /// The submeshes that will be exported: the active chain's group when the model has groups, else every
        /// visible paintable one. Only the meshes actually in this group are exported here - the rest export under their
        /// own group's image set when the user exports that chain.
        /// </summary>
        public List<int> VisibleMembers()
        {
            if (groups != null)
            {
                int letter = ResolvedGroup();
                return letter > 0 ? groups.Members(letter) : new List<int>();
            }

            var members = new List<int>();
            // With no painting started there are no members. BeginMerge then reports the need for
            // 2+ submeshes, or reports "paint something first" before that.
            if (paintEngine == null || !paintEngine.isPainting) return members;

            // No chain to choose between - every paintable submesh is one image set.
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
                PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm == null || pm.ObjectForPainting == null) continue;
                if (PaintEngine.GetPaintManagerMesh(pm) == null) continue;
                members.Add(i);
            }
            return members;
        }

        // --- one shared image set for the whole model -------------------------------------------------------------

        /// <summary>
        /// Builds the exportable shared image set: every map the project can make, each packed as the chosen convention
        /// asks, each produced exactly once and handed to the caller under its file suffix. `textures` and `suffixes` are
        /// parallel lists; every texture is owned by the caller (destroy them when done).
        /// </summary>
        public bool BuildSharedSet(NamingConvention convention, List<Texture2D> textures, List<string> suffixes, out string summary)
        {
            summary = "";
            textures.Clear();
            suffixes.Clear();
            if (!BeginMerge()) return false;

            bool flipGreen = NamingConventionCatalog.FlipGreen(convention);
            List<PbrMapSpec> specs = NamingConventionCatalog.Maps(convention);
            List<Texture2D> albedos = MemberAlbedos();
            if (albedos == null) { EndMerge(); return false; }

            Texture2D albedo = null;
            var lone = new Dictionary<PaintChannel, Texture2D>();
            var cache = new Dictionary<PaintChannel, Texture2D>();
            var kept = new HashSet<Texture2D>();
            try
            {
                albedo = Merge(albedos);
                // Returning here still runs the finally block, which frees the member composites
                // and every cached map not handed to the caller.
                if (albedo == null) { lastError = "Shared export: the color maps could not be merged."; return false; }
                textures.Add(albedo);
                suffixes.Add(NamingConventionCatalog.BaseColorSuffix(convention));
                kept.Add(albedo);

                for (int i = 0; i < specs.Count; i++)
                {
                    PbrMapSpec spec = specs[i];
                    // Both packed and unpacked outputs go through DecideShared first. A skipped
                    // map produces no file and no slot merges.
                    if (pbrExporter.DecideShared(spec, lastMembers) == PbrExporter.MapDecision.Skipped) continue;

                    if (!spec.packed)
                    {
                        Texture2D t = MergedChannel(spec.channel, albedos, flipGreen, true, lone);
                        // The same cached texture can serve more than one unpacked spec. It is
                        // added only once, so the caller never gets a texture twice and never
                        // destroys it twice.
                        if (t != null && !kept.Contains(t))
                        {
                            textures.Add(t);
                            suffixes.Add(spec.suffix);
                            kept.Add(t);
                        }
                        continue;
                    }

                    Texture2D r = MergedSlot(spec.r, albedos, cache);
                    Texture2D g = MergedSlot(spec.g, albedos, cache);
                    Texture2D b = MergedSlot(spec.b, albedos, cache);
                    Texture2D a = MergedSlot(spec.a, albedos, cache);
                    // Neutral fallback values for unpainted packed slots come from the channel
                    // alone. The member index is passed along but does not affect the value.
                    int firstMember = lastMembers.Count > 0 ? lastMembers[0] : 0;
                    Texture2D packed = ChannelPacker.Pack(spec, albedo.width, albedo.height, r, g, b, a,
                        SlotNeutral(firstMember, spec.r), SlotNeutral(firstMember, spec.g),
                        SlotNeutral(firstMember, spec.b), SlotNeutral(firstMember, spec.a));
                    textures.Add(packed);
                    suffixes.Add(spec.suffix);
                    kept.Add(packed);
                }
            }
            catch (System.Exception e)
            {
                lastError = "Shared export failed: " + e.Message;
                Debug.LogWarning("[SharedTextureMerger] " + lastError);
                // On failure, every texture already handed over is destroyed and both lists are
                // emptied, so the caller sees an empty set and a false result.
                DestroyAll(textures);
                textures.Clear();
                suffixes.Clear();
            }
            finally
            {
                DestroyAll(albedos);
                // Merged channels not handed to the caller are freed here. Ones that were handed
                // over are in kept and now belong to the caller.
                foreach (var kv in lone)
                    if (kv.Value != null && !kept.Contains(kv.Value)) Object.Destroy(kv.Value);
                foreach (var kv in cache)
                    if (kv.Value != null && !kept.Contains(kv.Value)) Object.Destroy(kv.Value);
                EndMerge();
            }

            if (textures.Count == 0)
            {
                if (string.IsNullOrEmpty(lastError)) lastError = "Shared export: nothing to write.";
                return false;
            }
            summary = DescribeMerge();
            return true;
        }

        /// <summary>The merged color image alone, for any caller that wants just that.</summary>
        public Texture2D BuildSharedComposite()
        {
            if (!BeginMerge()) return null;
            List<Texture2D> albedos = MemberAlbedos();
            if (albedos == null) { EndMerge(); return null; }

            Texture2D shared = null;
            try
            {
                shared = Merge(albedos);
                if (shared == null) lastError = "Shared export: the color maps could not be merged.";
            }
            catch (System.Exception e)
            {
                lastError = "Shared export failed: " + e.Message;
                Debug.LogWarning("[SharedTextureMerger] " + lastError);
                if (shared != null) { Object.Destroy(shared); shared = null; }
            }
            finally
            {
                DestroyAll(albedos);
                EndMerge();
            }
            return shared;
        }

        /// <summary>
        /// The shared image set as separate maps - the preview puts each one on the shared model's matching slot, so
        /// the preview can never show a packed map as color. Generic names throughout.
        /// </summary>
        public bool BuildSharedMaps(out Texture2D albedo, Dictionary<PaintChannel, Texture2D> maps)
        {
            albedo = null;
            maps.Clear();
            if (!BeginMerge()) return false;
            List<Texture2D> albedos = MemberAlbedos();
            if (albedos == null) { EndMerge(); return false; }

            try
            {
                albedo = Merge(albedos);
                if (albedo == null) { lastError = "Shared export: the color maps could not be merged."; return false; }

                // The preview always wants the unflipped per-channel maps, whatever convention is being exported.
                List<PbrMapSpec> specs = NamingConventionCatalog.Maps(NamingConvention.Generic);
                for (int i = 0; i < specs.Count; i++)
                {
                    PbrMapSpec spec = specs[i];
                    if (spec.packed) continue; // previewed from its parts
                    if (pbrExporter.DecideShared(spec, lastMembers) == PbrExporter.MapDecision.Skipped) continue;
                    // A channel nobody painted is cached as null. It is removed so the caller's
                    // dictionary holds only real textures.
                    if (MergedChannel(spec.channel, albedos, false, true, maps) == null) maps.Remove(spec.channel);
                }
            }
            catch (System.Exception e)
            {
                lastError = "Shared export failed: " + e.Message;
                Debug.LogWarning("[SharedTextureMerger] " + lastError);
                if (albedo != null) { Object.Destroy(albedo); albedo = null; }
                foreach (var kv in maps) if (kv.Value != null) Object.Destroy(kv.Value);
                maps.Clear();
            }
            finally
            {
                DestroyAll(albedos);
                EndMerge();
            }
            return albedo != null;
        }

        public string DescribeMerge()
        {
            string chain = ActiveSub();
            string s = (chain.Length > 0 ? chain.TrimStart('_') + ": " : "")
                + lastMemberCount + " submeshes share one " + lastResolution + "px image set, " + Mathf.RoundToInt(lastCoverage * 100f) + "% covered";
            if (lastOverlapTexels > 0)
                s += "; " + Mathf.RoundToInt(lastOverlapTexels * 100f / Mathf.Max(1, lastCoveredTexels + lastOverlapTexels)) + "% of the map is claimed by 2+ submeshes (last one wins)";
            return s;
        }

        // --- the per-map pipeline -----------------------------------------------------------------------------------

        private bool BeginMerge()
        {
            lastError = "";
            lastResolution = 0;
            lastOverlapTexels = 0;
            lastCoveredTexels = 0;
            lastCoverage = 0f;
            memberUVs = null;
            memberIndices = null;
            lastMembers.Clear();

            if (paintEngine == null || layeredExporter == null || pbrExporter == null)
            { lastError = "Shared export: not wired up."; return false; }
            if (!paintEngine.isPainting)
            { lastError = "Shared export: paint something first."; return false; }

            List<int> members = VisibleMembers();
            var perMemberUVs = new List<Vector2[]>();
            var perMemberIndices = new List<int[]>();
            for (int mi = 0; mi < members.Count; mi++)
            {
                int member = members[mi];
                PaintManager pm = paintEngine.GetPaintManagerByIndex(member);
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;

                Vector2[] uvs = mesh.uv;
                Vector3[] verts = mesh.vertices;
                if (verts == null || verts.Length == 0 || uvs == null || uvs.Length != verts.Length) continue;

                int subMesh = Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1);
                if (mesh.GetTopology(subMesh) != MeshTopology.Triangles) continue;
                int[] sourceTris = mesh.GetTriangles(subMesh);
                if (sourceTris.Length < 3) continue;

                // Re-base this submesh onto its own compact vertex range so the merge only keeps the UVs its
                // triangles actually use.
                var remap = new Dictionary<int, int>(sourceTris.Length);
                var localUV = new List<Vector2>();
                int[] localTris = new int[sourceTris.Length];
                for (int i = 0; i < sourceTris.Length; i++)
                {
                    int src = sourceTris[i];
                    if (!remap.TryGetValue(src, out int dst))
                    {
                        dst = localUV.Count;
                        remap[src] = dst;
                        localUV.Add(uvs[src]);
                    }
                    localTris[i] = dst;
                }

                perMemberUVs.Add(localUV.ToArray());
                perMemberIndices.Add(localTris);
                // Only members that pass every check are recorded. lastMembers, memberUVs and
                // memberIndices therefore stay in the same order and have the same length, and
                // Merge and MemberAlbedos depend on that.
                lastMembers.Add(members[mi]);
            }

            // Requiring two usable members is checked after filtering. Visible members without UVs
            // or triangles do not count toward the minimum.
            if (lastMembers.Count < 2)
            { lastError = "Shared export needs 2+ visible submeshes with UVs."; return false; }

            memberUVs = perMemberUVs.ToArray();
            memberIndices = perMemberIndices.ToArray();
            lastMemberCount = lastMembers.Count;
            return true;
        }

        private void EndMerge()
        {
            memberUVs = null;
            memberIndices = null;
        }

        /// <summary>Each member's color composite, in lastMembers order; null if one is missing.</summary>
        private List<Texture2D> MemberAlbedos()
        {
            var list = new List<Texture2D>(lastMembers.Count);
            for (int i = 0; i < lastMembers.Count; i++)
            {
                Texture2D tex = layeredExporter.GetSubmeshComposite(lastMembers[i], false);
                // Submesh numbers in the message are shown 1-based. Composites already fetched are
                // destroyed before returning null.
                if (tex == null) { lastError = "Shared export: submesh " + (lastMembers[i] + 1) + " has no composite."; DestroyAll(list); return null; }
                list.Add(tex);
            }
            return list;
        }

        /// <summary>
        /// One channel merged across every member. `allowFallback` is true for the channels built from the member's
        /// color when nothing was painted; the rest go through the painted test, so a model with no roughness painted
        /// gets no roughness image from the shared set either. `cache` holds the results per channel so each is merged once.
        /// </summary>
        private Texture2D MergedChannel(PaintChannel ch, List<Texture2D> albedos, bool flipGreen, bool allowFallback, Dictionary<PaintChannel, Texture2D> cache)
        {
            // The result is cached per channel, and null results are cached too. A channel nobody
            // painted is not rebuilt each time another packed output asks for it.
            if (cache.TryGetValue(ch, out Texture2D cached)) return cached;

            var perMember = new List<Texture2D>(albedos.Count);
            bool painted = false;
            for (int i = 0; i < lastMembers.Count; i++)
            {
                Texture2D itex = allowFallback
                    ? pbrExporter.BuildChannelTexture(lastMembers[i], ch, albedos[i], flipGreen)
                    : pbrExporter.BuildPaintedChannelTexture(lastMembers[i], ch, albedos[i].width, albedos[i].height);
                // A member with no data for this channel contributes its neutral map, so its
                // island still gets a value in the merge. The merge only happens if at least one
                // member produced real data.
                if (itex == null)
                    itex = NeutralTexture(ch, albedos[i].width, albedos[i].height, flipGreen);
                else
                    painted = true;
                perMember.Add(itex);
            }

            // If no member painted the channel, the result is null rather than a map of
            // all-neutral values. The per-member textures are always destroyed, because the merge
            // copies their pixels.
            // Data channels are merged into a linear texture, so they are not decoded as color.
            Texture2D merged = painted ? Merge(perMember, true) : null;
            DestroyAll(perMember);
            cache[ch] = merged;
            return merged;
        }

        /// <summary>
        /// A packed output's source slot for the shared set: none if nothing in the group painted it (the slot then
        /// takes its neutral value), else the merge - same sharing rule as the composite, so a channel is merged once
        /// for every output that uses it.
        /// </summary>
        private Texture2D MergedSlot(PackSource src, List<Texture2D> albedos, Dictionary<PaintChannel, Texture2D> cache)
        {
            PaintChannel ch = PbrMapSpec.SlotChannel(src);
            if (ch == PaintChannel.None) return null; // a constant in every member
            if (!pbrExporter.AnyPainted(ch, lastMembers)) return null;
            return MergedChannel(ch, albedos, false, false, cache);
        }

        private float SlotNeutral(int positional, PackSource src)
        {
            PaintChannel ch = PbrMapSpec.SlotChannel(src);
            return ch == PaintChannel.None ? 0f : PbrChannelComposite.Neutral(ch);
        }

        /// <summary>
        /// A solid map of the channel's neutral value, for a member that never painted it.
        /// </summary>
        private static Texture2D NeutralTexture(PaintChannel ch, int width, int height, bool flipGreen)
        {
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            Color32 fill;
            if (ch == PaintChannel.Normal)
            {
                // A flat normal is (128, 128, 255). With the green axis flipped, the green value
                // becomes 127 so it sits at the other side of the midpoint. Non-normal channels
                // use their neutral value scaled to 0-255, so a neutral value of 0.5 gives 128.
                byte g = flipGreen ? (byte)127 : (byte)128;
                fill = new Color32(128, g, 255, 255);
            }
            else
            {
                byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(PbrChannelComposite.Neutral(ch) * 255f), 0, 255);
                fill = new Color32(v, v, v, 255);
            }
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
            // The texture is created in linear color space, so neutral data values are stored as
            // written and are not sRGB-converted.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// Merges one set of member textures (one per lastMembers entry, all packed into [0,1]-[0,1]) into a new
        /// texture. Returns null if nothing could be merged. `linear` is for data maps, which must not be decoded as color.
        /// </summary>
        public Texture2D Merge(List<Texture2D> perMember, bool linear = false)
        {
            // Merge needs a BeginMerge first and exactly one texture per member. A null entry in
            // that list is allowed and skipped.
            if (memberUVs == null || perMember == null || perMember.Count != memberUVs.Length) return null;

            // A fixed resolution wins. Otherwise the largest member dimension is used, capped at
            // maxAutoResolution. Either way the result is never below 64.
            int res = resolution > 0 ? resolution : AutoResolution(perMember);
            if (res < 64) res = 64;

            var pixels = new Color32[res * res];
            var owner = new int[res * res];
            for (int i = 0; i < owner.Length; i++) owner[i] = -1; // -1 = unclaimed

            int covered = 0;
            int overlap = 0;

            for (int mi = 0; mi < memberUVs.Length; mi++)
            {
                Texture2D src = perMember[mi];
                // A skipped member claims no texels, so its island stays unmapped and is filled
                // only by dilation.
                if (src == null) continue; // e.g. a submesh with no composite given for this map

                Color32[] srcPixels = src.GetPixels32();
                int sw = src.width, sh = src.height;
                Vector2[] uvs = memberUVs[mi];
                int[] tris = memberIndices[mi];
                int triCount = tris.Length / 3;

                for (int ti = 0; ti < triCount; ti++)
                {
                    Vector2 u0 = uvs[tris[ti * 3]];
                    Vector2 u1 = uvs[tris[ti * 3 + 1]];
                    Vector2 u2 = uvs[tris[ti * 3 + 2]];

                    // Work in texel space for rasterization so triangle edges land exactly where they will be sampled.
                    Vector2 t0 = new Vector2(u0.x * res, u0.y * res);
                    Vector2 t1 = new Vector2(u1.x * res, u1.y * res);
                    Vector2 t2 = new Vector2(u2.x * res, u2.y * res);

                    // The bounding box is clamped to the image, so UVs outside [0,1] are cut off
                    // rather than wrapped.
                    int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(t0.x, Mathf.Min(t1.x, t2.x))));
                    int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(t0.x, Mathf.Max(t1.x, t2.x))));
                    int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(t0.y, Mathf.Min(t1.y, t2.y))));
                    int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(t0.y, Mathf.Max(t1.y, t2.y))));

                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            // Test at the texel center; sample the source at the same point in [0,1] UV.
                            Vector3 b = Barycentric(new Vector2(x + 0.5f, y + 0.5f), t0, t1, t2);
                            if (b.x < 0f || b.y < 0f || b.z < 0f) continue;

                            int idx = y * res + x;
                            // The merged image and every member map share one UV layout, so the
                            // texel centre's UV position is also where the member's own map is
                            // sampled.
                            float su = (x + 0.5f) / res;
                            float sv = (y + 0.5f) / res;

                            int prev = owner[idx];
                            // A texel is covered once, on its first claim. Later claims by other
                            // members count as overlap and overwrite the colour, so the member
                            // drawn last wins.
                            if (prev < 0) covered++;
                            else if (prev != mi) overlap++; // this texel already claimed by another submesh - last one wins

                            pixels[idx] = SampleBilinear(srcPixels, sw, sh, su, sv);
                            owner[idx] = mi;
                        }
                    }
                }
            }

            var mapped = new bool[res * res];
            for (int i = 0; i < mapped.Length; i++) mapped[i] = owner[i] >= 0;

            Dilate(pixels, mapped, res, dilationPasses);

            // The merged texture is created without mip maps. Clamp wrapping stops border texels
            // sampling from the opposite edge.
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false, linear);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply(false);

            lastResolution = res;
            lastCoveredTexels = covered;
            lastOverlapTexels = overlap;
            // Coverage is the share of the whole image owned by some island. For example, 600,000
            // covered texels at 1024 gives about 57%.
            lastCoverage = res > 0 ? (float)covered / (res * res) : 0f;
            return tex;
        }

        private int AutoResolution(List<Texture2D> perMember)
        {
            int best = 0;
            for (int i = 0; i < perMember.Count; i++)
            {
                if (perMember[i] == null) continue;
                if (perMember[i].width > best) best = perMember[i].width;
                if (perMember[i].height > best) best = perMember[i].height;
            }
            // maxAutoResolution is itself kept at 64 or more. If every member is null, best stays
            // 0 and Merge raises the resolution to 64.
            return Mathf.Min(best, Mathf.Max(64, maxAutoResolution));
        }

        private static void DestroyAll(List<Texture2D> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) Object.Destroy(list[i]);
            list.Clear();
        }

        // --- low-level helpers -----------------------------------------------------------------------------------

        /// <summary>Barycentric coordinates of p in triangle (a, b, c); all >= 0 means p is inside.</summary>
        private static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
            float d00 = Vector2.Dot(v0, v0);
            float d01 = Vector2.Dot(v0, v1);
            float d11 = Vector2.Dot(v1, v1);
            float d20 = Vector2.Dot(v2, v0);
            float d21 = Vector2.Dot(v2, v1);
            float denom = d00 * d11 - d01 * d01;
            // A zero-area UV triangle returns negative coordinates, so it claims no texels instead
            // of dividing by zero.
            if (Mathf.Abs(denom) < 1e-12f) return new Vector3(-1f, -1f, -1f); // degenerate triangle
            float v = (d11 * d20 - d01 * d21) / denom;
            float w = (d00 * d21 - d01 * d20) / denom;
            // The three values are the weights of a, b and c. A texel centre exactly on an edge
            // gets a zero weight and counts as inside.
            return new Vector3(1f - v - w, v, w);
        }

        /// <summary>Bilinear sample of an RGBA32 pixel array at (u, v) in [0,1].</summary>
        private static Color32 SampleBilinear(Color32[] pixels, int w, int h, float u, float v)
        {
            // The sample point is scaled to w - 1, so u = 1 lands exactly on the last column. x1
            // and y1 are clamped, so the right and top edges never read past the array.
            float fx = Mathf.Clamp01(u) * (w - 1);
            float fy = Mathf.Clamp01(v) * (h - 1);
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            float tx = fx - x0, ty = fy - y0;

            Color32 c00 = pixels[y0 * w + x0], c10 = pixels[y0 * w + x1];
            Color32 c01 = pixels[y1 * w + x0], c11 = pixels[y1 * w + x1];

            return new Color32(
                (byte)Lerp2(c00.r, c10.r, c01.r, c11.r, tx, ty),
                (byte)Lerp2(c00.g, c10.g, c01.g, c11.g, tx, ty),
                (byte)Lerp2(c00.b, c10.b, c01.b, c11.b, tx, ty),
                (byte)Lerp2(c00.a, c10.a, c01.a, c11.a, tx, ty));
        }

        private static int Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float top = a + (b - a) * tx;
            float bot = c + (d - c) * tx;
            // The result is rounded and clamped to a byte, so the cast in SampleBilinear cannot
            // wrap.
            return Mathf.Clamp(Mathf.RoundToInt(top + (bot - top) * ty), 0, 255);
        }

        /// <summary>
        /// Expand the color outward by `passes` texels into unmapped gutter, averaging 3x3 neighbors (mapped only, so a
        /// black gutter can never bleed into real paint).
        /// </summary>
        private static void Dilate(Color32[] pixels, bool[] mapped, int res, int passes)
        {
            if (passes <= 0) return;

            for (int pass = 0; pass < passes; pass++)
            {
                // This is allocated lazily, so a pass that fills nothing allocates nothing. If it
                // stays null, every unmapped texel has no mapped neighbour and further passes
                // cannot change anything, so the loop stops early.
                bool[] addedThisPass = null;
                for (int y = 0; y < res; y++)
                {
                    for (int x = 0; x < res; x++)
                    {
                        int idx = y * res + x;
                        if (mapped[idx]) continue;

                        int r = 0, g = 0, b = 0, a = 0, n = 0;
                        for (int oy = -1; oy <= 1; oy++)
                        {
                            int ny = y + oy;
                            if (ny < 0 || ny >= res) continue;
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                int nx = x + ox;
                                if (nx < 0 || nx >= res) continue;
                                int nidx = ny * res + nx;
                                // Only mapped neighbours are averaged, and that includes texels
                                // filled by earlier passes. Unmapped black never pulls the average
                                // down.
                                if (!mapped[nidx]) continue;
                                Color32 c = pixels[nidx];
                                r += c.r; g += c.g; b += c.b; a += c.a; n++;
                            }
                        }

                        // A gutter texel with no mapped neighbour in its 3x3 block keeps its
                        // current colour, which is the default transparent black from the pixel
                        // array. It may still be filled by a later pass.
                        if (n == 0) continue;
                        // Integer division truncates the average. For example, neighbours with red
                        // 10 and 11 give 21 / 2 = 10.
                        pixels[idx] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                        if (addedThisPass == null) addedThisPass = new bool[res * res];
                        addedThisPass[idx] = true;
                    }
                }

                if (addedThisPass == null) break; // no gutter left at all

                // Texels filled this pass only count as mapped once the pass is done, so each pass grows the fill by
                // exactly one texel.
                for (int i = 0; i < mapped.Length; i++)
                    if (addedThisPass[i]) mapped[i] = true;
            }
        }
    }
}
