/*
 * Builds the pinched-cells height and edge textures by running PinchedCellsField.Build on a worker
 * task. On the main thread, Update polls for completion, uploads the pixels into textures and
 * registers them with the texture library. Only one build is pending at a time, because both
 * starting paths return while pendingBuild is set and Update clears it before using the result.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class PinchedCellsBuilder : MonoBehaviour
{
    public TextureLibraryManager textureLibrary;

    public int size = 1024;
    public int cellsAcross = 5;
    public float jitter = 0.85f;
    public float pinch = 1.8f;
    public float lineWidthPixels = 2.2f;
    public float glowWidthPixels = 9f;
    public float glowAmount = 0.35f;

    public int seed = 1977;

    public Texture2D heightTexture;
    public Texture2D edgeTexture;

    public bool building;
    public long lastBuildMilliseconds;

    Task            pendingBuild;
    PinchedCellsField pendingField;
    Stopwatch       timer;

    public void EnsureBuilt()
    {
        // Does nothing while a build is pending or once both textures exist.
        if (pendingBuild != null) return;
        if (heightTexture != null && edgeTexture != null) return;
        StartBuild();
    }

    [ContextMenu("Rebuild Pinched Cells")]
    public void RebuildNow()
    {
        if (pendingBuild != null) return;
        StartBuild();
    }

    public void StartBuild()
    {
        // The job gets its own copies of the settings, so inspector edits during a build do not
        // reach the running worker.
        var job = new PinchedCellsField();
        // Rounded up to a power of two and clamped to 64–4096; e.g. 1000 becomes 1024 and 10
        // becomes 64.
        job.size         = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.Max(64, size)), 64, 4096);
        job.cellsAcross  = Mathf.Max(1, cellsAcross);
        job.jitter       = jitter;
        job.pinch        = pinch;
        job.lineWidthPixels = lineWidthPixels;
        job.glowWidthPixels = glowWidthPixels;
        job.glowAmount   = glowAmount;
        job.seed         = seed;

        pendingField = job;
        building     = true;
        timer        = Stopwatch.StartNew();
        // Only pixel arrays are filled off the main thread; textures are created later in Update.
        pendingBuild = Task.Run(() => job.Build());
    }

    void Update()
    {
        if (pendingBuild == null || !pendingBuild.IsCompleted) return;

        // The result is taken and the pending state cleared first, so even a failed build allows a
        // new one.
        Task            finished = pendingBuild;
        PinchedCellsField job      = pendingField;
        pendingBuild = null;
        pendingField = null;
        building     = false;

        // A faulted task or missing pixels only logs a warning and leaves the old textures in
        // place.
        if (finished.IsFaulted || job == null || job.heightPixels == null)
        {
            Debug.LogWarning("[PinchedCellsBuilder] Build failed: " +
                (finished.Exception != null ? finished.Exception.GetBaseException().Message : "no data"));
            return;
        }

        heightTexture = Fill(heightTexture, "Pinched Cells (Height)", job.size, job.heightPixels);
        edgeTexture   = Fill(edgeTexture,   "Pinched Cells (Edges)",  job.size, job.edgePixels);
        Publish();

        lastBuildMilliseconds = timer != null ? timer.ElapsedMilliseconds : 0;
        Debug.Log("[PinchedCellsBuilder] Built " + job.size + "x" + job.size + " in " +
                  lastBuildMilliseconds + " ms.");
    }

    Texture2D Fill(Texture2D tex, string texName, int texSize, Color32[] pixels)
    {
        // The existing texture is reused when its size matches, otherwise a new mipmapped RGBA32
        // texture is made.
        if (tex == null || tex.width != texSize)
            tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, true);

        tex.name       = texName;
        tex.wrapMode   = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        tex.SetPixels32(pixels);
        // Regenerates mipmaps and keeps the pixels readable.
        tex.Apply(true, false);
        return tex;
    }

    public void Publish()
    {
        if (textureLibrary == null) return;
        // The IsBuiltIn checks stop a reused texture from being registered again on rebuild.
        if (heightTexture != null && !textureLibrary.IsBuiltIn(heightTexture))
            textureLibrary.AddBuiltInTexture(heightTexture);
        if (edgeTexture != null && !textureLibrary.IsBuiltIn(edgeTexture))
            textureLibrary.AddBuiltInTexture(edgeTexture);
    }
}
