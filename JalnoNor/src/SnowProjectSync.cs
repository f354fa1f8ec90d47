using UnityEngine;
using System;
using System.IO;
/// <summary>
/// Saves the painted snowfall and the icicles with the project and brings them
/// back when the project is opened. Both are written as extra files next to the
/// project: "Save" writes them, "Open" reads them, and a model swap or a new
/// project forgets them, so a snowfall never outlives the model that carried it.
/// </summary>
public class SnowProjectSync : MonoBehaviour
{
    public ProjectManager projectManager;
    public ModelImporter modelImporter;
    public SnowField field;
    public IcicleCoverage icicleCoverage;
    public DripEdgeFinder dripEdges;
    public SnowLook look;
    public const string SidecarExtension = ".snow";
    public const int FormatVersion = 2;
    // How often the snowfall was saved, loaded and wiped.
    public int saves, loads, wipes;
    public bool extrasWritten;
    GameObject seenModel;
    bool hooked;
    void Update()
    {
        if (projectManager == null) projectManager = FindObjectOfType<ProjectManager>();
        // Hooked once only; Update runs every frame and a second subscription would save and load
        // twice.
        if (!hooked && projectManager != null)
        {
            projectManager.OnResult += OnProjectResult;
            projectManager.OnWriteExtras += OnWriteExtras;
            hooked = true;
        }
        if (modelImporter == null || field == null) return;
        GameObject model = modelImporter.currentModel;
        // Only a change of model goes on; the same model every frame does nothing.
        if (model == seenModel) return;
        bool hadOne = seenModel != null;
        seenModel = model;
        // Only on an actual swap: the first model of a fresh start costs nothing.
        if (hadOne)
        {
            if (icicleCoverage != null) icicleCoverage.Clear();
            if (dripEdges != null) dripEdges.Forget();
        }
        // The field is dropped only when it hangs off a different model, or there is none, so a
        // field loaded for the current model survives.
        if (field.root != null && (model == null || field.root != model.transform))
        {
            field.Forget();
            wipes++;
        }
    }
    void OnDestroy()
    {
        if (hooked && projectManager != null)
        {
            projectManager.OnResult -= OnProjectResult;
            projectManager.OnWriteExtras -= OnWriteExtras;
        }
    }
    void OnProjectResult(bool ok, string message)
    {
        if (!ok || string.IsNullOrEmpty(message) || projectManager == null || field == null) return;
        string file = projectManager.currentProjectFilePath;
        if (string.IsNullOrEmpty(file)) return;
        // The project manager's result message is matched by its opening words; other results are
        // ignored.
        if (message.StartsWith("Saved"))
        {
            // Once the extras went into the project, an old sidecar beside it is removed.
            if (extrasWritten && projectManager.lastExtrasInstalled)
                ProjectExtraFiles.RemoveLegacy(file, SidecarExtension);
        }
        else if (message.StartsWith("Opened") || message.StartsWith("Project opened"))
        {
            Load(ProjectExtraFiles.ReadPath(projectManager, "snow.bin", SidecarExtension));
            LoadIcicles(ProjectExtraFiles.ReadPath(projectManager, "icicles.bin", null));
        }
    }
    void OnWriteExtras(string dir)
    {
        if (field == null) return;
        // Whether the snowfall made it into the project decides, on "Saved", whether the old
        // sidecar may be removed.
        extrasWritten = Save(Path.Combine(dir, "snow.bin"));
        SaveIcicles(Path.Combine(dir, "icicles.bin"));
    }
    public string lastSidecarPath = "", lastProblem = "";

    // ---- icicles ----

    public bool SaveIcicles(string file)
    {
        if (icicleCoverage == null || icicleCoverage.dabs.Count == 0) return true;
        try
        {
            using (BinaryWriter w = new BinaryWriter(File.Open(file, FileMode.Create)))
            {
                w.Write("MPICE");
                w.Write(2);
                w.Write(icicleCoverage.dabs.Count);
                for (int i = 0; i < icicleCoverage.dabs.Count; i++)
                {
                    Vector4 d = icicleCoverage.dabs[i];
                    w.Write(d.x); w.Write(d.y); w.Write(d.z); w.Write(d.w);
                    w.Write(icicleCoverage.PowerAt(i));
                }
            }
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Snow] Could not save the icicles: " + e.Message);
            return false;
        }
    }
    public bool LoadIcicles(string file)
    {
        if (icicleCoverage == null) return false;
        IcicleDabState state = new IcicleDabState();
        try
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file)
                && new FileInfo(file).Length > 0)
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
                {
                    // A file with a wrong tag gets version 0, which the range check below skips,
                    // so nothing is read and the restore clears the icicles.
                    int version = r.ReadString() == "MPICE" ? r.ReadInt32() : 0;
                    if (version >= 1 && version <= 2)
                    for (int n = r.ReadInt32(), i = 0; i < n && i < 1000000; i++)
                    {
                        state.dabs.Add(new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                        // Version 1 files carry no power, so every dab comes back at full power 1.
                        state.power.Add(version >= 2 ? r.ReadSingle() : 1f);
                    }
                }
            }
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Snow] Could not read the icicles: " + e.Message);
        }
        // Restored even when nothing was read: a project without icicles
        // clears whatever was standing.
        icicleCoverage.Restore(state);
        return true;
    }

    // ---- the file ----

    /// <summary>Writes the sidecar next to a project. If there is no snowfall
    /// to write, an existing file is emptied instead, so nothing carries the old
    /// one into a project that never had one.</summary>
    public bool Save(string sidecar)
    {
        lastProblem = "";
        try
        {
            if (field.root == null || field.depth == null || !field.HasSnow())
            {
                // The file is emptied rather than deleted; Load reads a zero-length file as "no
                // snowfall".
                if (File.Exists(sidecar)) File.WriteAllBytes(sidecar, new byte[0]);
                return true;
            }
            using (BinaryWriter w = new BinaryWriter(File.Open(sidecar, FileMode.Create)))
            {
                // The field order written here must match Load exactly: tag, version, four
                // vectors, cell, size, nx, ny, then per texel hit, surfH, nUp, depth, and finally
                // the cover.
                w.Write("MPSNOW");
                w.Write(FormatVersion);
                WriteV(w, field.origin); WriteV(w, field.axisU); WriteV(w, field.axisV); WriteV(w, field.axisUp);
                w.Write(field.cell);
                w.Write(field.modelSize);
                w.Write(field.nx);
                w.Write(field.ny);
                int nx = field.nx, ny = field.ny;
                for (int k = 0; k < nx * ny; k++)
                {
                    w.Write(field.hit[k]);
                    w.Write(field.surfH[k]);
                    w.Write(field.nUp[k]);
                    w.Write(field.depth[k]);
                }
                w.Write(look != null ? look.cover : 0);
            }
            lastSidecarPath = sidecar; saves++;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Snow] Could not save " + sidecar + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Reads a sidecar into the field. No file = no snowfall, which is
    /// what a fresh project asks for.</summary>
    public bool Load(string sidecar)
    {
        lastProblem = "";
        // Whatever was here is wrong for the project that called us: a project with
        // nothing in it must not keep the previous one's snowfall.
        field.Forget();
        // Taking the current model as seen here keeps Update from treating the load as a model
        // swap and forgetting the field that is about to be filled.
        if (modelImporter != null)
            seenModel = modelImporter.currentModel;   // ours now - Update mustn't wipe it
        try
        {
            // An empty file is what Save leaves when there was no snowfall, so it reads the same
            // as no file at all.
            if (!File.Exists(sidecar) || new FileInfo(sidecar).Length == 0)
            {
                return true;
            }
            Transform root = modelImporter != null && modelImporter.currentModel != null
                ? modelImporter.currentModel.transform : null;
            if (root == null)
            {
                lastProblem = "no model to put the snow on";
                return false;
            }
            using (BinaryReader r = new BinaryReader(File.OpenRead(sidecar)))
            {
                if (r.ReadString() != "MPSNOW") { lastProblem = "not a snow file"; return false; }
                int ver = r.ReadInt32();
                // Older versions are read on, newer ones refused, because a newer layout cannot be
                // parsed by this one.
                if (ver > FormatVersion) { lastProblem = "snow file version " + ver + " is newer than this build"; return false; }
                Vector3 o = ReadV(r), u = ReadV(r), v = ReadV(r), up = ReadV(r);
                float cell = r.ReadSingle(), size = r.ReadSingle();
                int nx = r.ReadInt32(), ny = r.ReadInt32();
                // The product is taken as long so two large counts cannot overflow int and slip
                // past the cap; the check also runs before any array is allocated from the file's
                // numbers.
                if (nx < 2 || ny < 2 || (long)nx * ny > 4000000) { lastProblem = "bad grid size"; return false; }
                bool[] hit = new bool[nx * ny];
                float[] h = new float[nx * ny], nupv = new float[nx * ny], depth = new float[nx * ny];
                for (int k = 0; k < nx * ny; k++)
                {
                    hit[k] = r.ReadBoolean();
                    h[k] = r.ReadSingle();
                    nupv[k] = r.ReadSingle();
                    depth[k] = r.ReadSingle();
                }
                // Version 1 files end after the texels, so they come back with cover 0.
                int savedCover = ver >= 2 ? r.ReadInt32() : 0;
                // Before the field lands, so what comes back up is built with
                // the cover the file was saved with and not the app's default.
                if (look != null && look.cover != savedCover) look.SetCover(savedCover);
                field.root = root;
                field.origin = o; field.axisU = u; field.axisV = v; field.axisUp = up;
                field.cell = cell;
                field.modelSize = size;
                field.nx = nx; field.ny = ny;
                field.hit = hit; field.surfH = h; field.nUp = nupv; field.depth = depth;
                field.hitCount = 0;
                // hitCount is recounted from the flags instead of being stored, so it always
                // matches the hit array that was read.
                for (int i = 0; i < nx * ny; i++) if (hit[i]) field.hitCount++;
                field.RecomputeCastRange();
                // Bumping builds makes SnowRim.Ensure rebuild its flags for the new grid.
                field.builds++; field.version++;
            }
            lastSidecarPath = sidecar; loads++;
            return true;
        }
        catch (Exception e)
        {
            lastProblem = e.Message;
            Debug.LogWarning("[Snow] Could not read " + sidecar + ": " + e.Message);
            field.Forget();
            return false;
        }
    }

    static void WriteV(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    static Vector3 ReadV(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
}
/// <summary>
/// Where a snow field's surface breaks off. Per texel and per direction: whether
/// the neighbour continues the same surface, whether the break is a lip (the
/// surface drops away or ends), and, measured on demand by bisecting downward
/// casts, how far out the rim lies and at what height.
/// </summary>
public class SnowRim : UnityEngine.MonoBehaviour
{
    /// <summary>The snowfall the rims are measured off. Null until one exists.</summary>
    public SnowField field;
    /// <summary>Texels that were hit and face up enough to hold snow.</summary>
    public bool[] valid;
    /// <summary>One bit per direction: the surface does not continue there.</summary>
    public byte[] breaks;
    /// <summary>One bit per direction: the surface ends or drops away there.</summary>
    public byte[] lips;
    public int edgePoints;
    public int lipPoints;
    public int rimRays;
    float[] rimDist;
    float[] rimH;
    public float wallFacing = 0.5f;
    public float cliffCells = 2.5f;
    public float rimToleranceCells = 1.25f;
    public int bisectSteps = 5;
    public int builtFor = -1;
    /// <summary>
    /// Direction d: 0 is +x, 1 is -x, 2 is +y, 3 is -y; bit d of breaks and lips follows this
    /// order.
    /// </summary>
    public static readonly int[] DI = { 1, -1, 0, 0 };
    public static readonly int[] DJ = { 0, 0, 1, -1 };

    /// <summary>Builds the flags if the field changed since the last build.</summary>
    public bool Ensure()
    {
        if (field == null || field.hit == null || field.nx < 2 || field.ny < 2) return false;
        int total = field.nx * field.ny;
        // Rebuilt only when the field's build count moved or the grid size changed.
        if (builtFor == field.builds && valid != null && valid.Length == total) return true;
        Build();
        return true;
    }

    void Build()
    {
        int nx = field.nx, ny = field.ny, total = nx * ny;
        bool[] hit = field.hit;
        float[] surfH = field.surfH;
        float[] nUp = field.nUp;
        // A height step of more than 2.5 cells, with the defaults, splits two neighbours into
        // different surfaces.
        float cliff = cliffCells * field.cell;
        valid = new bool[total];
        breaks = new byte[total];
        lips = new byte[total];
        rimDist = new float[total * 4];
        rimH = new float[total * 4];
        // -1 marks a rim that has not been measured yet; Measure fills slots lazily.
        for (int i = 0; i < rimDist.Length; i++) rimDist[i] = -1f;
        for (int k = 0; k < total; k++) valid[k] = hit[k] && nUp[k] >= wallFacing;
        edgePoints = 0;
        lipPoints = 0;
        rimRays = 0;
        for (int iy = 0; iy < ny; iy++)
        for (int ix = 0; ix < nx; ix++)
        {
            int k = iy * nx + ix;
            if (!valid[k]) continue;
            byte broken = 0, lip = 0;
            for (int d = 0; d < 4; d++)
            {
                int jx = ix + DI[d], jy = iy + DJ[d];
                // The grid border counts as both a break and a lip: the surface ends there.
                if (jx < 0 || jy < 0 || jx >= nx || jy >= ny)
                {
                    broken |= (byte)(1 << d);
                    lip |= (byte)(1 << d);
                    continue;
                }
                int kk = jy * nx + jx;
                // Written as !(x <= cliff) so a NaN height counts as a break rather than a join.
                if (!valid[kk] || !(Mathf.Abs(surfH[kk] - surfH[k]) <= cliff))
                {
                    broken |= (byte)(1 << d);
                    // A lip only where the neighbour is missing or lower.
                    if (!hit[kk] || surfH[kk] < surfH[k]) lip |= (byte)(1 << d);
                }
            }
            breaks[k] = broken;
            lips[k] = lip;
            if (broken != 0) edgePoints++;
            if (lip != 0) lipPoints++;
        }
        builtFor = field.builds;
    }

    /// <summary>Whether two texels belong to the same continuous surface.</summary>
    public bool Joined(int k, int kk)
    {
        if (!valid[k] || !valid[kk]) return false;
        return Mathf.Abs(field.surfH[kk] - field.surfH[k]) <= cliffCells * field.cell;
    }

    /// <summary>How far (in cells) the surface reaches out in direction d before the rim.</summary>
    public float RimDist(int k, int d)
    {
        Measure(k, d);
        return rimDist[k * 4 + d];
    }

    /// <summary>The surface height at the rim in direction d.</summary>
    public float RimHeight(int k, int d)
    {
        Measure(k, d);
        return rimH[k * 4 + d];
    }

    void Measure(int k, int d)
    {
        int slot = k * 4 + d;
        if (rimDist[slot] >= 0f) return;
        float h0 = field.surfH[k];
        // Where the surface continues in that direction, the rim is the texel itself.
        if ((breaks[k] & (1 << d)) == 0)
        {
            rimDist[slot] = 0f;
            rimH[slot] = h0;
            return;
        }
        int ix = k % field.nx, iy = k / field.nx;
        float tol = rimToleranceCells * field.cell;
        float lo = 0f, hi = 1f, lastH = h0;
        // Bisection between 0 and 1 cell out; with 5 steps the rim is found to 1/32 of a cell.
        for (int s = 0; s < bisectSteps; s++)
        {
            float mid = (lo + hi) * 0.5f;
            rimRays++;
            float h, up;
            if (field.CastDown(ix + DI[d] * mid, iy + DJ[d] * mid, out h, out up)
                && up >= wallFacing && Mathf.Abs(h - lastH) <= tol)
            {
                lo = mid;
                lastH = h;
            }
            else hi = mid;
        }
        rimDist[slot] = lo;
        rimH[slot] = lastH;
    }
}
/// <summary>
/// The bands of a snow side, top to bottom, and what each one looks like.
/// </summary>
public class SnowSideLayerStack
{
    /// <summary>How many bands there are; every array below is this long.</summary>
    public int count;
    /// <summary>count + 1 offsets from the top: [i]..[i+1] is band i.</summary>
    public float[] edge;
    public int[] kind;
    /// <summary>Each band's own colour offset, so two bands of the same kind
    /// still read as different ones.</summary>
    public float[] tone, grain, relief, gloss, crust, swell;
    public void Allocate(int n)
    {
        count = n;
        edge = new float[n + 1];
        kind = new int[n];
        tone = new float[n]; grain = new float[n]; relief = new float[n];
        gloss = new float[n]; crust = new float[n]; swell = new float[n];
    }
}

/// <summary>
/// Builds tileable layered patterns for the sides of the snow: a stack of bands
/// and, per texel, which band it shows, its crust line and its channels.
/// </summary>
public static class SnowSidePattern
{
    /// <summary>Which pattern a pass builds from.</summary>
    public const int Strata = 0, Drifted = 1, Crusted = 2, Folded = 3, Plain = 4, Count = 5;
    /// <summary>What a band is made of.</summary>
    public const int KindFresh = 0, KindSlab = 1, KindHoar = 2, KindIce = 3, KindDust = 4;
    public const float LineWidth = 0.006f;

    public static SnowSideLayerStack BuildStack(int pattern, int seed)
    {
        var st = new SnowSideLayerStack();
        // The crusted pattern uses 16 bands, so its alternate ice and dust bands stay thin among
        // the others.
        int n = pattern == Crusted ? 16 : 12;
        st.Allocate(n);
        float total = 0f;
        for (int l = 0; l < n; l++)
        {
            // Kind first, because thickness comes from it.
            int kind = PickKind(pattern, l, Hash01(l, 1, seed + 11));
            st.kind[l] = kind;
            st.edge[l] = total;
            // Thickness is summed unnormalised here; e.g. a fresh band adds 0.7 to 1.5 while ice
            // adds only 0.08 to 0.16.
            total += Thickness(kind, Hash01(l, 2, seed + 13));
            st.tone[l] = KindTone(kind) + (Hash01(l, 3, seed + 17) - 0.5f) * 0.03f;
            st.grain[l] = KindGrain(kind) * (0.8f + 0.4f * Hash01(l, 4, seed + 19));
            st.relief[l] = KindRelief(kind);
            st.gloss[l] = KindGloss(kind);
            float hc = Hash01(l, 5, seed + 23);
            st.crust[l] = pattern == Plain ? 0f
                : pattern == Crusted ? 0.7f + 0.3f * hc
                : hc < 0.45f ? 0.35f + 0.65f * Hash01(l, 6, seed + 29) : 0f;
            st.swell[l] = 0.5f + 0.9f * Hash01(l, 7, seed + 31);
            if (pattern == Plain) { st.tone[l] *= 0.3f; st.relief[l] *= 0.3f; }
        }
        // Normalised, so the edges run 0..1.
        for (int l = 0; l < n; l++) st.edge[l] /= total;
        // Set exactly to 1 so rounding in the division cannot leave a gap at the bottom.
        st.edge[n] = 1f;
        return st;
    }

    /// <summary>
    /// Fills an S x S tile: per texel the band it shows, the crust line near a
    /// band boundary, and (crusted pattern only) the channel mask.
    /// </summary>
    public static void Fill(SnowSideLayerStack st, int pattern, int S, int seed,
        int[] layerOf, float[] crustOf, float[] channelOf)
    {
        int n = st.count;
        float avg = 1f / n;
        var col = new float[n + 1];
        for (var ix = 0; ix < S; ix++)
        {
            float fx = ix / (float)S;
            if (pattern == Drifted) ColumnEdges(st, fx, seed, avg, col);
            else for (var l = 0; l <= n; l++) col[l] = st.edge[l];

            for (var iy = 0; iy < S; iy++)
            {
                float fy = iy / (float)S;
                float v = WarpV(pattern, fx, fy, seed);
                // Wraps v into [col[0], col[0] + 1), one period of the stack, so the tile repeats
                // vertically.
                v -= Mathf.Floor(v - col[0]);
                int l0 = 0;
                while (l0 < n - 1 && v >= col[l0 + 1]) l0++;
                // The boundary the pixel is nearest - above or below - for the crust.
                float dA = v - col[l0], dB = col[l0 + 1] - v;
                int above; float dist;
                // Nearest the upper edge, the crust belongs to the band above, wrapping from band
                // 0 to the last band.
                if (dA < dB) { above = (l0 + n - 1) % n; dist = dA; }
                else { above = l0; dist = dB; }
                // Full strength on the boundary, fading to zero LineWidth away; squaring sharpens
                // it, e.g. at 0.003 away 0.5 becomes 0.25.
                float line = Mathf.Clamp01(1f - dist / LineWidth);
                line *= line;

                int k = iy * S + ix;
                layerOf[k] = l0;
                crustOf[k] = line * st.crust[above];
                channelOf[k] = pattern == Crusted ? Channel(fx, fy, seed) : 0f;
            }
        }
    }

    /// <summary>
    /// Per-column edges for the drifted pattern: the same fractions, but each column
    /// gets its own. Kept monotonic and within one period.
    /// </summary>
    static void ColumnEdges(SnowSideLayerStack st, float fx, int seed, float avg, float[] col)
    {
        int n = st.count;
        for (var l = 0; l < n; l++)
        {
            float y = l * 0.137f;
            float a = (TileNoise(fx, y, 2, seed + 41 + l) - 0.5f) * 1.4f
                + (TileNoise(fx, y, 5, seed + 71 + l) - 0.5f) * 0.6f;
            float e = st.edge[l] + st.swell[l] * avg * a;
            // Each edge is kept at or below the next so bands never cross.
            col[l] = l == 0 ? e : Mathf.Max(e, col[l - 1]);
        }
        // The closing edge is one period below the first, so the column still tiles.
        col[n] = col[0] + 1f;
        // Edges are clamped under the closing edge so no band runs past the period.
        for (var l = n - 1; l > 0; l--) col[l] = Mathf.Min(col[l], col[n]);
    }

    /// <summary>The warped vertical position a texel reads its band at.</summary>
    static float WarpV(int pattern, float fx, float fy, int seed)
    {
        if (pattern == Drifted)
            return fy + (TileNoise(fx, fy, 9, seed + 103) - 0.5f) * LineWidth;
        if (pattern == Crusted)
        {
            float wave = (TileNoise(fx, fy, 3, seed + 101) - 0.5f) * 0.02f;
            return fy + wave + (TileNoise(fx, fy, 11, seed + 107) - 0.5f) * LineWidth;
        }
        if (pattern == Folded)
        {
            // Broad folds that wander along x, a finer ripple, and a little noise.
            float amp = 0.035f + 0.03f * TileNoise(fx, fy, 2, seed + 123);
            float phase = 2f * fx + 0.6f * TileNoise(fx, fy, 2, seed + 125);
            return fy + amp * Mathf.Sin(2f * Mathf.PI * phase)
                + 0.012f * Mathf.Sin(2f * Mathf.PI * (5f * fx + fy))
                + (TileNoise(fx, fy, 9, seed + 103) - 0.5f) * 0.008f;
        }
        return fy + (TileNoise(fx, fy, 3, seed + 101) - 0.5f) * 0.03f
            + (TileNoise(fx, fy, 9, seed + 103) - 0.5f) * 0.008f;
    }

    /// <summary>Thin wandering vertical channels, strongest mid-length.</summary>
    private static float Channel(float fx, float fy, int seed)
    {
        float m = 0f;
        for (var c = 0; c < 5; c++)
        {
            // One channel per fifth of the width, jittered within it, so channels do not bunch
            // together.
            float cx = (c + 0.2f + 0.6f * Hash01(c, 1, seed + 201)) / 5f;
            float cy = Hash01(c, 2, seed + 203);
            float len = 0.15f + 0.3f * Hash01(c, 3, seed + 205);
            float d = fy - cy;
            // Wrapping d into 0..1 lets a channel that starts near the bottom continue at the top
            // of the tile.
            d -= Mathf.Floor(d);
            if (d > len) continue;
            float along = Mathf.Sin(d / len * Mathf.PI);
            float wander = (TileNoise(cx, fy, 13, seed + 207 + c) - 0.5f) * 0.015f;
            // Distance across the stream, wrapped to the nearest tile.
            float r = fx - cx - wander;
            // Rounding wraps the horizontal distance to the nearest tile copy, so channels at the
            // side seams join.
            r -= Mathf.Round(r);
            float half = (0.003f + 0.004f * Hash01(c, 4, seed + 209)) * (0.4f + 0.6f * along);
            float v = Mathf.Clamp01(1f - Mathf.Abs(r) / half);
            // Smoothstep softens the channel's edge.
            v = v * v * (3 - 2 * v);
            m = Mathf.Max(m, v * (0.5f + 0.5f * along));
        }
        return m;
    }

    /// <summary>Which band a pattern gives each index.</summary>
    static int PickKind(int pattern, int l, float h)
    {
        if (pattern == Crusted)
            // Every second band is ice or dust.
            return (l & 1) == 1 ? (h < 0.8f ? KindIce : KindDust)
                : (h < 0.4f ? KindFresh : (h < 0.75f ? KindSlab : KindHoar));
        if (pattern == Drifted)
            return h < 0.5f ? KindSlab : (h < 0.8f ? KindFresh : (h < 0.95f ? KindHoar : KindIce));
        if (pattern == Plain) return h < 0.55f ? KindFresh : KindSlab;
        return h < 0.35f ? KindFresh : (h < 0.65f ? KindSlab : (h < 0.85f ? KindHoar : (h < 0.95f ? KindIce : KindDust)));
    }

    static float Thickness(int kind, float t)
    {
        if (kind == KindFresh) return 0.7f + 0.8f * t;
        if (kind == KindSlab) return 0.5f + 0.8f * t;
        if (kind == KindHoar) return 0.4f + 0.6f * t;
        if (kind == KindIce) return 0.08f + 0.08f * t;
        return 0.05f + 0.05f * t;
    }
    static float KindTone(int kind)
    {
        if (kind == KindFresh) return 0.025f;
        if (kind == KindSlab) return 0f;
        if (kind == KindHoar) return -0.03f;
        if (kind == KindIce) return -0.015f;
        return -0.04f;
    }
    /// <summary>How fine the band's grain is.</summary>
    static float KindGrain(int kind)
    {
        if (kind == KindFresh) return 0.7f;
        if (kind == KindSlab) return 0.35f;
        if (kind == KindHoar) return 1.5f;
        if (kind == KindIce) return 0.15f;
        return 0.5f;
    }
    /// <summary>Height the band's relief adds.</summary>
    static float KindRelief(int kind)
    {
        if (kind == KindFresh) return 0.03f;
        if (kind == KindSlab) return 0.1f;
        if (kind == KindHoar) return -0.05f;
        if (kind == KindIce) return 0.15f;
        return 0f;
    }
    /// <summary>How glossy the band is.</summary>
    static float KindGloss(int kind)
    {
        if (kind == KindIce) return 0.8f;
        if (kind == KindSlab) return 0.15f;
        return 0f;
    }
    /// <summary>
    /// Value noise that tiles with the given period.
    /// </summary>
    public static float TileNoise(float fx, float fy, int period, int seed)
    {
        float x = fx * period, y = fy * period;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float tx = x - x0, ty = y - y0;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        // The double modulo keeps negative cells in 0..period-1, and the wrap of x0 + 1 back to 0
        // makes the noise tile.
        int wx0 = ((x0 % period) + period) % period, wx1 = (wx0 + 1) % period;
        int wy0 = ((y0 % period) + period) % period, wy1 = (wy0 + 1) % period;
        float a = Hash01(wx0, wy0, seed), b = Hash01(wx1, wy0, seed);
        float c = Hash01(wx0, wy1, seed), d = Hash01(wx1, wy1, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    /// <summary>An integer hash mapped to 0..1.</summary>
    public static float Hash01(int x, int y, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 2147483647;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Masked to 24 bits, so dividing by 16777215 gives a value from 0 to 1 inclusive.
            h = (h ^ (int)((uint)h >> 16)) & 0x00FFFFFF;
            return h / 16777215f;
        }
    }
}
