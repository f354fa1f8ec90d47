/*
 * Builds and runs the paint canvases for a loaded model on top of XDPaint. AttachToModel plans a
 * graphics-memory cap and decides which renderer/submesh pairs get a PaintManager now and which
 * wait for ActivateRenderer or ActivateAllParts. It then resizes or creates the canvas textures
 * and calls Init on each manager, and OnPaintManagerInitialized pushes the shared brush state into
 * every manager as it becomes ready. The albedo managers in activePaintManagers define the
 * positional index that the six PBR channel lists, canvas sizes, display names and the saved part
 * order all share. Undo goes through the optional UndoJournal or, without it, through each
 * manager's own StatesController, and ClearPaint tears everything down before the next model is
 * attached.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Utils;
using Debug = UnityEngine.Debug;

/// <summary>
/// One instance drives every canvas of the current model. Its public lists are read and changed by
/// other components, so any change must keep them index-aligned with activePaintManagers.
/// </summary>
public class PaintEngine : MonoBehaviour
{
    /// <summary>
    /// The alpha stored here is not used for painting: ApplyBrushColor replaces it with
    /// brushOpacity, and colors coming back from a brush event are stored with alpha 1.
    /// </summary>
    [Header("Brush Settings")]

    public Color brushColor = new Color(0f, 1f, 0f, 1f);

    /// <summary>
    /// Pushed to every initialized brush by SetBrushSize and to each new manager in
    /// OnPaintManagerInitialized; SetBrushSize itself does not clamp to this range.
    /// </summary>
    [Range(0.001f, 5f)]
    public float brushSize = 0.1f;

    /// <summary>
    /// Follows the same path as brushSize, through SetBrushHardness and OnPaintManagerInitialized.
    /// </summary>
    [Range(0f, 1f)]
    public float brushHardness = 0.9f;

    /// <summary>
    /// Becomes the alpha of the color sent to each brush in ApplyBrushColor; SetBrushOpacity clamps
    /// it to 0..1.
    /// </summary>
    [Range(0f, 1f)]
    public float brushOpacity = 1f;

    [Header("State")]
    public bool isPainting;
    /// <summary>
    /// Read by OnPaintManagerInitialized, so managers created later, on-demand parts included, get
    /// the PBR display without another SetSmpPbrDisplay call.
    /// </summary>
    public bool useSmpPbrDisplay;

    [Tooltip("Shader used while the PBR display is on. Leave empty to look it up by name (SMP/PBR).")]
    public UnityEngine.Shader smpPbrShader;

    [Tooltip("On: PBR-display materials keep the source surface's own normal map. Off: the bump comes only from the painted normal channel.")]
    public bool smpPbrCarrySourceNormal;

    [Header("Paint Resolution")]

    [Tooltip("Forces every canvas to this size. Leave at 0 to give each surface the resolution of the texture it already has.")]
    public int paintResolutionOverride = 0;

    /// <summary>
    /// Copied from paintResolutionOverride at attach and lowered to the cap; ActivateRenderers uses
    /// it as the override so late parts match. Example: override 4096 with cap 2048 gives 2048, and
    /// override 0 stays 0.
    /// </summary>
    [Tooltip("The resolution the current model was built at, after the graphics-memory cap.")]
    public int builtPaintResolution;

    [Tooltip("The graphics-memory budget canvases are planned against.")]
    public VramCanvasBudget vramBudget;

    /// <summary>
    /// Written by PlanCanvasCap and passed again by ActivateRenderers, so parts made paintable
    /// later get the same cap as the first build.
    /// </summary>
    [Tooltip("The canvas size cap (per surface, px) the last model was built at - 0 when no cap applied.")]
    public int lastCanvasCap;

    [Tooltip("Controls which submeshes are visible and refuses paint on hidden ones.")]
    public SubmeshVisibilityController submeshVisibility;

    [Tooltip("Refuses every paint while a hidden layer is selected.")]
    public HiddenLayerPaintGate hiddenLayerGate;

    [Tooltip("Refuses every paint while a tool layer is selected.")]
    public ToolLayerPaintGate toolLayerGate;

    [Tooltip("The undo journal. When assigned, undo and redo go through it instead of each PaintManager's own history.")]
    public UndoJournal undoJournal;

    /// <summary>
    /// Set by AttachToModel and cleared by ClearPaint; on-demand activation only accepts renderers
    /// below its transform.
    /// </summary>
    private GameObject currentModel;
    /// <summary>
    /// True while this engine pushes a color into the brushes itself, so HandleBrushColorChanged
    /// ignores the echo instead of raising OnBrushColorChanged.
    /// </summary>
    private bool suppressColorEvent;
    /// <summary>
    /// One-shot: AttachToModel copies the name overrides before ClearPaint empties them, puts them
    /// back, and resets this flag.
    /// </summary>
    public bool keepNameOverridesOnNextAttach;

    /// <summary>
    /// Albedo managers in attach order. A manager's index here is its positional index, which
    /// nextCanvasSizes, the channel lists, submeshDisplayNameOverrides and the saved part order all
    /// use; loops skip null entries.
    /// </summary>
    public List<XDPaint.PaintManager> activePaintManagers = new();

    // PBR channel managers: hidden PaintManagers that share the albedo canvas's object and
    // submesh, keyed by positional index (lockstep with activePaintManagers; null = not yet created).
    public List<XDPaint.PaintManager> normalManagers = new();
    public List<XDPaint.PaintManager> metallicManagers = new();
    public List<XDPaint.PaintManager> roughManagers = new();
    public List<XDPaint.PaintManager> aoManagers = new();
    public List<XDPaint.PaintManager> heightManagers = new();
    public List<XDPaint.PaintManager> emissiveManagers = new();

    // Per-canvas size for the next build, consumed by index in attach order.
    // Non-positive entry = no explicit size for that submesh.
    public List<Vector2Int> nextCanvasSizes = new();

    [Header("Eraser Mode")]

    public bool useDecalEraser = true;

    [Header("Base Color / Material")]

    [Tooltip("Forces submesh materials to a white base color so painted colors are not multiplied by the material's own color.")]
    public bool forceWhiteBaseColor = true;

    /// <summary>
    /// Canvas textures AttachRenderers created (blank, upscaled or shrunk); the engine owns them
    /// and ClearPaint destroys them.
    /// </summary>
    private readonly List<Texture2D> upscaledTextures = new();

    [Header("Unmappable Surfaces")]

    [Tooltip("Flat color drawn on every surface that has no usable UVs, so a surface you can't paint is still seen.")]
    public Color unmappableColor = new Color(0.5f, 0.5f, 0.5f, 1f);

    // Stand-in materials this engine created for unmappable surfaces - destroyed in ClearPaint,
    // never reused across loads (a stand-in bakes in the color it was created with).
    private readonly List<Material> unmappableMaterials = new();

    [Header("Submesh Names")]

    [Tooltip("Display name per submesh slot (empty = no name).")]
    public List<string> submeshDisplayNameOverrides = new();

    /// <summary>
    /// Reused by MeshHasPaintableUVs so a list is not allocated per mesh.
    /// </summary>
    private readonly List<Vector2> uvScratch = new();

    /// <summary>
    /// Managers whose material had no texture in the canvas property at attach time; queried
    /// through HasNoSourceTexture.
    /// </summary>
    private readonly HashSet<XDPaint.PaintManager> noSourceTexturePMs = new();

    // Per PaintManager: the submesh's original base color, captured before the material is forced white.
    private readonly Dictionary<XDPaint.PaintManager, Color> capturedBaseColors = new();

    // Big models: only the biggest parts get a paint canvas at attach; the rest wait until activated.
    public bool onDemandEnabled = true;
    /// <summary>
    /// Part count above which a new model is attached on demand; it is also the target number of
    /// parts made paintable at first.
    /// </summary>
    public int onDemandThreshold = 10;
    /// <summary>
    /// Not reset by ClearPaint, which lets PlanOnDemandOrder recognise a re-attach of the same
    /// model.
    /// </summary>
    public bool onDemandActive;
    /// <summary>
    /// Parallel to onDemandSubmeshes: the renderer and submesh of each manager in attach order.
    /// PlanOnDemandOrder reads the old contents before AttachToModel clears them, which is how a
    /// re-attach replays the previous order.
    /// </summary>
    public List<Renderer> onDemandRenderers = new();
    public List<int> onDemandSubmeshes = new();
    public GameObject onDemandModel;

    // Part order handed over by the loader before AttachToModel.
    public List<int> pendingOnDemandOrder = new();
    /// <summary>
    /// Number of paintable parts on the model from ListPaintableParts; dormantPartCount is this
    /// minus the number of managers.
    /// </summary>
    public int onDemandTotalParts;
    public int dormantPartCount;
    /// <summary>
    /// True only while ActivateRenderers runs AttachRenderers; reset in a finally block.
    /// </summary>
    public bool activatingPart;

    /// <summary>
    /// Scratch lists for RendererHasDormantParts, reused across calls.
    /// </summary>
    private readonly List<Renderer> partScratchR = new();
    private readonly List<int> partScratchS = new();
    private readonly List<long> partScratchT = new();

    /// <summary>
    /// Summed by AttachRenderers over one attach and handed to LoadProfiler at the end of
    /// AttachToModel; attachTimed counts managers whose Init was timed.
    /// </summary>
    public long attachUpscaleMs;
    public long attachInitMs;
    public int attachTimed;

    /// <summary>
    /// When true, CanPaintLines is off on every manager's brush tool; new managers read it in
    /// OnPaintManagerInitialized.
    /// </summary>
    public bool stampMode;
    /// <summary>
    /// Taken from the first initialized manager's brush and used to put the brush back when
    /// SetBrushTexture gets null.
    /// </summary>
    private Texture2D defaultBrushTexture;
    private Texture2D activeBrushTexture;
    /// <summary>
    /// True only when a texture was set with preserveColor; ApplyBrushColor then sends white with
    /// the current opacity instead of brushColor.
    /// </summary>
    private bool preserveBrushTextureColor;

    /// <summary>
    /// True after an undo or redo done without a journal, when every manager stepped at once;
    /// UndoRedoTouched then reports every manager as touched.
    /// </summary>
    public bool lastStepWasLockstep;
    /// <summary>
    /// Running count of empty layers EstablishUndoBaseline did not save; nothing in this class
    /// resets it.
    /// </summary>
    public int baselinesSkipped;
    public bool skipEmptyUndoBaselines = true;
    /// <summary>
    /// Zero or less means the default from XDPaint's StatesSettings; SetUndoStepLimit stores at
    /// least 1.
    /// </summary>
    public int undoStepLimit;
    public UndoSettings undoSettings;

    /// <summary>
    /// Incremented on each DropPbrChannels call.
    /// </summary>
    public int pbrChannelDropCount;
    public bool logColorSpaceDiag;

    [Header("Channel display uniforms")]
    public float normalStrength = 1f;       // shader _NormalScale
    public float envReflections = 1f;       // shader _EnvReflections
    public bool threeIBL = true;            // shader _ThreeIBL
    public float displaceFraction = 0f;     // shader _DisplaceScale, fraction of the mesh size
    public float pomDepth = 0f;             // shader _POMDepth
    public float pomSteps = 32f;            // shader _POMSteps

    // Memory guard for the channel layers.
    public bool channelMemoryGuard = true;
    /// <summary>
    /// Example with the defaults: a 2048x2048 channel costs 2048*2048*4*6 = 100,663,296 bytes, and
    /// HasRoomForChannel wants more available commit than that plus the 1,610,612,736-byte reserve.
    /// </summary>
    public float channelCostMultiplier = 6f;     // cost = pixels * 4 bytes * multiplier
    public double channelReserveGb = 1.5;        // keep at least this much commit free
    /// <summary>
    /// Used by HasRoomForNewLayer as canvas pixels * 4 * this; one 1024x1024 canvas at 2 costs
    /// 8,388,608 bytes.
    /// </summary>
    public float layerCostMultiplier = 2f;
    /// <summary>
    /// Cost of the last channel asked about in HasRoomForChannel, set even when the guard is off;
    /// EnsureChannelManager reports and gates on it.
    /// </summary>
    public ulong lastChannelCostBytes;
    /// <summary>
    /// Counts refusals from HasRoomForChannel; never reset in this class.
    /// </summary>
    public int channelAllocationsRefused;
    /// <summary>
    /// Optional second check for channel and layer allocations; null means only the commit check
    /// applies.
    /// </summary>
    public GpuMemoryGate gpuGate;

    /// <summary>
    /// Indexed by (int)PaintChannel in BindChannelTexture, so the entries must follow the enum's
    /// order with albedo at 0; loops that start at 1 skip albedo.
    /// </summary>
    static readonly string[] ChannelTexProperty = new string[] { "_BaseMap", "_BumpMapTex", "_MetallicTex", "_RoughTex", "_AOTex", "_HeightTex", "_EmissiveTex" };
    /// <summary>
    /// Gate floats paired by index with ChannelTexProperty: set to 1 when a channel texture is
    /// bound and to 0 when channels are dropped.
    /// </summary>
    static readonly string[] ChannelGateProperty = new string[] { "_HasAlbedo", "_HasNormal", "_HasMetallic", "_HasRough", "_HasAO", "_HasHeight", "_HasEmissive" };
    /// <summary>
    /// Hidden source materials created for channel managers, destroyed with them in
    /// ClearChannelManagers.
    /// </summary>
    private readonly List<UnityEngine.Material> channelSourceMaterials = new();
    /// <summary>
    /// Channel source textures the engine owns, blanks and accepted or refused seeds alike;
    /// destroyed in ClearChannelManagers.
    /// </summary>
    private readonly List<UnityEngine.Texture2D> channelBlankTextures = new();

    /// <summary>
    /// Shader each material had before the PBR display replaced it. An existing record is kept on
    /// later enables, so toggling back and forth still restores the original shader.
    /// </summary>
    private readonly Dictionary<XDPaint.PaintManager, Shader> preSmpPbrShaders = new();
    /// <summary>
    /// Managers whose material had the specular setup on, and below, whose reflections were off,
    /// before the swap; both are read when restoring.
    /// </summary>
    private readonly HashSet<XDPaint.PaintManager> preSmpPbrSpecularSetup = new();
    private readonly HashSet<XDPaint.PaintManager> preSmpPbrEnvReflectionsOff = new();

    /// <summary>
    /// OnPaintReady is raised once per manager as it finishes Init, not once per model.
    /// </summary>
    public event Action OnPaintReady;
    public event Action OnPaintCleared;
    public event Action<Color> OnBrushColorChanged;
    public event Action<Color> OnBrushColorSet;
    public event Action AfterUndoRedo;
    public event Action BeforeUndoRedo;
    public event Action OnPbrChannelsDropped;
    public event Action OnSmpPbrDisplayChanged;

    /// <summary>
    /// ClearPaint runs first, so a caller that wants to keep submesh names must set
    /// keepNameOverridesOnNextAttach beforehand. nextCanvasSizes is cleared on every path,
    /// including the early return for a model without renderers; pendingOnDemandOrder only once
    /// renderers were found.
    /// </summary>
    public void AttachToModel(GameObject model)
    {
        // Names are copied before ClearPaint, which empties submeshDisplayNameOverrides.
        List<string> keptNames = null;
        if (keepNameOverridesOnNextAttach)
            keptNames = new List<string>(submeshDisplayNameOverrides);
        keepNameOverridesOnNextAttach = false;
        ClearPaint();
        if (keptNames != null)
            SetSubmeshDisplayNameOverrides(keptNames);

        currentModel = model;
        // Starts at the requested override and is lowered to the cap below; 0 stays 0, so each
        // surface keeps its own texture size.
        builtPaintResolution = paintResolutionOverride;
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            Debug.LogWarning("[PaintEngine] No renderers found on model.");
            nextCanvasSizes?.Clear();
            return;
        }

        // The cap is planned from the canvas size of every paintable part, dormant ones included,
        // and ActivateRenderers reuses it later.
        int canvasCap = PlanCanvasCap(renderers);
        if (canvasCap > 0 && builtPaintResolution > canvasCap)
            builtPaintResolution = canvasCap;

        var plannedRenderers = new List<Renderer>();
        var plannedSubmeshes = new List<int>();
        // PlanOnDemandOrder reads the previous onDemandRenderers for a re-attach, so it must run
        // before those lists are cleared just below.
        bool onDemand = PlanOnDemandOrder(model, renderers, plannedRenderers, plannedSubmeshes);
        onDemandModel = model;
        onDemandRenderers.Clear();
        onDemandSubmeshes.Clear();
        attachUpscaleMs = 0;
        attachInitMs = 0;
        attachTimed = 0;

        // Without on-demand all renderers are attached in one pass. With it, each planned
        // renderer/submesh pair is attached alone, so managers are created in the planned order
        // and positional indices follow it.
        if (!onDemand)
        {
            AttachRenderers(renderers, canvasCap, -1);
        }
        else
        {
            // One array is reused for every planned part.
            var single = new Renderer[1];
            for (int i = 0; i < plannedRenderers.Count; i++)
            {
                if (plannedRenderers[i] == null) continue;
                single[0] = plannedRenderers[i];
                AttachRenderers(single, canvasCap, plannedSubmeshes[i]);
            }
        }

        // Example: 40 paintable parts with 10 managers attached leaves 30 dormant.
        RefreshDormantCount();
        isPainting = true;
        nextCanvasSizes?.Clear();
        pendingOnDemandOrder.Clear();

        if (LoadProfiler.Instance != null)
        {
            LoadProfiler.Instance.submeshCount = attachTimed;
            LoadProfiler.Instance.paintUpscaleBlankMs = attachUpscaleMs;
            LoadProfiler.Instance.paintXDInitMs = attachInitMs;
        }
    }

    private void AttachRenderers(Renderer[] renderers, int canvasCap, int onlySubmesh)
    {
        var initWatch = new System.Diagnostics.Stopwatch();
        long upscaleMs = 0;
        long initMs = 0;
        int timed = 0;

        foreach (Renderer renderer in renderers)
        {
            if (renderer.GetComponent<PaintSurfaceExclude>() != null) continue;

            // The MeshFilter's mesh wins when both it and a SkinnedMeshRenderer are present.
            Mesh mesh = null;
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (meshFilter != null && meshFilter.sharedMesh != null)
                mesh = meshFilter.sharedMesh;
            else if (skinned != null && skinned.sharedMesh != null)
                mesh = skinned.sharedMesh;

            string objectName = renderer.gameObject.name;
            if (mesh == null)
            {
                Debug.Log("[PaintEngine] Skipping " + objectName + " - no mesh found.");
                continue;
            }
            if (!MeshHasPaintableUVs(mesh))
            {
                MarkRendererUnmappable(renderer);
                Debug.LogWarning("[PaintEngine] " + objectName + " (mesh: " + mesh.name + ") has no UVs in channel 0 - cannot paint; showing solid gray.");
                continue;
            }

            // A collider is added only when missing, so colliders already on the model stay as
            // they are; the new one gets ColliderBaker's paint-target options and the mesh
            // SkinnedMeshSnapshot.MeshFor returns for this renderer.
            if (renderer.GetComponent<MeshCollider>() == null)
            {
                MeshCollider collider = renderer.gameObject.AddComponent<MeshCollider>();
                ColliderBaker.ApplyPaintTargetOptions(collider);
                collider.sharedMesh = SkinnedMeshSnapshot.MeshFor(renderer);
            }

            // Slots sharing one material are split first, so each submesh gets its own material
            // and therefore its own canvas texture.
            Material[] mats = renderer.sharedMaterials;
            mats = EnsureUniqueMaterialPerSlot(renderer, mats);
            // Submeshes past the last material slot are not painted. Example: 5 submeshes and 3
            // materials give count 3 and a warning naming 2.
            int count = Mathf.Min(mesh.subMeshCount, mats.Length);
            if (mesh.subMeshCount > mats.Length)
            {
                Debug.LogWarning("[PaintEngine] " + objectName + " (mesh: " + mesh.name + ") has " + mesh.subMeshCount + " submeshes but only " + mats.Length + " materials - the last " + (mesh.subMeshCount - mats.Length) + " cannot be painted. Run Settings > HOVER INFO > Audit Model To Console.");
            }

            for (int sub = 0; sub < count; sub++)
            {
                // The live slot is taken: an earlier submesh's Init can give the renderer its own
                // copies of the later slots, and the canvas must go on the material Init reads.
                Material[] live = renderer.sharedMaterials;
                Material mat = sub < live.Length && live[sub] != null ? live[sub] : mats[sub];
                if (mat == null)
                {
                    Debug.LogWarning("[PaintEngine] Null material at index " + sub + " on " + objectName + ", skipping.");
                    continue;
                }
                if (mesh.GetSubMesh(sub).indexCount == 0)
                {
                    Debug.LogWarning("[PaintEngine] Submesh " + sub + " on " + objectName + " has no triangles - skipping.");
                    continue;
                }
                // Filtering by onlySubmesh comes after the null-material and empty-submesh checks,
                // so those warnings are still logged for the renderer's other submeshes in a
                // single-submesh pass.
                if (onlySubmesh >= 0 && sub != onlySubmesh) continue;
                // Keeps a second manager off the same object and submesh; this matters when
                // ActivateRenderers passes renderers that already have some parts attached.
                if (HasPaintManagerFor(renderer, sub)) continue;

                // The original color is read before ForceBaseColorWhite overwrites it and is kept
                // per manager for GetCapturedBaseColor.
                Color baseColor = ReadBaseColor(mat);
                if (forceWhiteBaseColor)
                    ForceBaseColorWhite(mat);

                // Each manager is a component on the renderer's own GameObject, so one object
                // carries one manager per painted submesh.
                var pm = renderer.gameObject.AddComponent<XDPaint.PaintManager>();
                pm.ObjectForPainting = renderer.gameObject;
                pm.CopySourceTextureToLayer = true;
                pm.SubMesh = sub;
                pm.Material.SourceMaterial = mat;
                capturedBaseColors[pm] = baseColor;

                // Materials with _BaseMap use it; any other material is taken to use _MainTex.
                string texProp = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                pm.Material.ShaderTextureName = texProp;
                if (mat.GetTexture(texProp) == null)
                    noSourceTexturePMs.Add(pm);

                var upscaleWatch = System.Diagnostics.Stopwatch.StartNew();
                // The positional index this manager is about to get, used to pick its entry in
                // nextCanvasSizes.
                int positional = activePaintManagers.Count;
                Vector2Int explicitSize = Vector2Int.zero;
                if (nextCanvasSizes != null && positional < nextCanvasSizes.Count)
                    explicitSize = nextCanvasSizes[positional];

                // Canvas size priority: an explicit size for this position (blank white, the
                // source is not copied); then paintResolutionOverride (square, capped, source
                // upscaled or blank); then the cap alone (only sources larger than it shrink,
                // aspect kept through FitInside). With none of these the material's own texture
                // stays the canvas source.
                if (explicitSize.x > 0 && explicitSize.y > 0)
                {
                    Texture2D blank = CreateBlankTexture(explicitSize.x, explicitSize.y);
                    mat.SetTexture(texProp, blank);
                    upscaledTextures.Add(blank);
                }
                else if (paintResolutionOverride > 0)
                {
                    // Example: override 4096 with cap 2048 gives a 2048x2048 canvas.
                    int size = paintResolutionOverride;
                    if (canvasCap > 0 && size > canvasCap)
                        size = canvasCap;
                    Texture source = mat.GetTexture(texProp);
                    Texture2D canvas = source != null ? UpscaleTexture(source, size) : CreateBlankTexture(size);
                    mat.SetTexture(texProp, canvas);
                    upscaledTextures.Add(canvas);
                }
                else if (canvasCap > 0)
                {
                    Texture source = mat.GetTexture(texProp);
                    // Textures at or below the cap are left as they are.
                    if (source != null && Mathf.Max(source.width, source.height) > canvasCap)
                    {
                        Vector2Int fitted = VramCanvasBudget.FitInside(source.width, source.height, canvasCap);
                        Texture2D resized = ResizeTexture(source, fitted.x, fitted.y);
                        mat.SetTexture(texProp, resized);
                        upscaledTextures.Add(resized);
                    }
                }
                upscaleWatch.Stop();
                upscaleMs += upscaleWatch.ElapsedMilliseconds;

                // Decal-eraser mode drops mesh raycast data only for non-skinned meshes; skinned
                // meshes keep it.
                pm.SkipMeshRaycastData = useDecalEraser && skinned == null;
                // Subscribed before Init is called, so the handler is in place when the manager
                // reports it is ready.
                pm.OnInitialized += OnPaintManagerInitialized;
                // These three lists grow together, which keeps onDemandRenderers and
                // onDemandSubmeshes index-aligned with activePaintManagers.
                activePaintManagers.Add(pm);
                onDemandRenderers.Add(renderer);
                onDemandSubmeshes.Add(sub);

                // Read once more right before Init, after the canvas texture was set, so the
                // manager's source is the material now on that slot.
                Material[] current = renderer.sharedMaterials;
                if (pm.SubMesh >= 0 && pm.SubMesh < current.Length && current[pm.SubMesh] != null)
                    pm.Material.SourceMaterial = current[pm.SubMesh];

                initWatch.Restart();
                pm.Init();
                initWatch.Stop();
                initMs += initWatch.ElapsedMilliseconds;
                timed++;
            }
        }

        attachUpscaleMs += upscaleMs;
        attachInitMs += initMs;
        attachTimed += timed;
    }

    /// <summary>
    /// Fills three parallel lists with each renderer/submesh pair that can take a canvas and that
    /// submesh's index count. Unlike AttachRenderers it neither splits shared materials nor marks
    /// unmappable renderers. Saved part orders are indices into this output (renderer order, then
    /// submesh index), so it must come out the same on repeated calls for one model.
    /// </summary>
    public void ListPaintableParts(Renderer[] renderers, List<Renderer> outRenderers, List<int> outSubmeshes, List<long> outIndexCounts)
    {
        outRenderers.Clear();
        outSubmeshes.Clear();
        outIndexCounts.Clear();
        if (renderers == null) return;

        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer renderer = renderers[r];
            if (renderer == null || renderer.GetComponent<PaintSurfaceExclude>() != null) continue;

            Mesh mesh = null;
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (meshFilter != null && meshFilter.sharedMesh != null)
                mesh = meshFilter.sharedMesh;
            else if (skinned != null && skinned.sharedMesh != null)
                mesh = skinned.sharedMesh;
            if (mesh == null || !MeshHasPaintableUVs(mesh)) continue;

            Material[] mats = renderer.sharedMaterials;
            int count = Mathf.Min(mesh.subMeshCount, mats.Length);
            for (int sub = 0; sub < count; sub++)
            {
                // Null checks run on the shared materials as they are, before any slot splitting.
                if (mats[sub] == null) continue;
                long indexCount = mesh.GetSubMesh(sub).indexCount;
                if (indexCount == 0) continue;
                outRenderers.Add(renderer);
                outSubmeshes.Add(sub);
                outIndexCounts.Add(indexCount);
            }
        }
    }

    /// <summary>
    /// Linear scan matching object and submesh index; it runs once per candidate submesh during
    /// attach.
    /// </summary>
    public bool HasPaintManagerFor(Renderer renderer, int subMesh)
    {
        if (renderer == null) return false;
        GameObject go = renderer.gameObject;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = activePaintManagers[i];
            if (pm != null && pm.SubMesh == subMesh && pm.ObjectForPainting == go)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lists the renderer's paintable parts and reports whether any lacks a manager; returns false
    /// early when on-demand is off or nothing is dormant.
    /// </summary>
    public bool RendererHasDormantParts(Renderer renderer)
    {
        if (renderer == null || !onDemandActive || dormantPartCount <= 0) return false;
        ListPaintableParts(new Renderer[] { renderer }, partScratchR, partScratchS, partScratchT);
        for (int i = 0; i < partScratchR.Count; i++)
        {
            if (!HasPaintManagerFor(partScratchR[i], partScratchS[i]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Clamped at 0 and forced to 0 when on-demand is off.
    /// </summary>
    private void RefreshDormantCount()
    {
        dormantPartCount = onDemandActive ? Mathf.Max(0, onDemandTotalParts - activePaintManagers.Count) : 0;
    }

    /// <summary>
    /// Decides whether this attach is on demand and, if so, fills the out lists with the parts to
    /// attach now, in order. Three cases are tried in turn: a saved part order from a project, a
    /// re-attach of the same model that replays the previous order, and a new model with more parts
    /// than onDemandThreshold. When none applies it clears onDemandActive and returns false.
    /// </summary>
    private bool PlanOnDemandOrder(GameObject model, Renderer[] renderers, List<Renderer> outRenderers, List<int> outSubmeshes)
    {
        var partRenderers = new List<Renderer>();
        var partSubmeshes = new List<int>();
        var partIndexCounts = new List<long>();
        ListPaintableParts(renderers, partRenderers, partSubmeshes, partIndexCounts);
        onDemandTotalParts = partRenderers.Count;
        bool hasExplicitSizes = nextCanvasSizes != null && nextCanvasSizes.Count > 0;

        // A saved order is accepted only with explicit sizes of the same count and every index
        // inside the part list; otherwise every part is built.
        if (pendingOnDemandOrder.Count > 0)
        {
            bool fits = hasExplicitSizes && nextCanvasSizes.Count == pendingOnDemandOrder.Count;
            for (int i = 0; fits && i < pendingOnDemandOrder.Count; i++)
            {
                if (pendingOnDemandOrder[i] < 0 || pendingOnDemandOrder[i] >= partRenderers.Count)
                    fits = false;
            }
            if (fits)
            {
                for (int i = 0; i < pendingOnDemandOrder.Count; i++)
                {
                    outRenderers.Add(partRenderers[pendingOnDemandOrder[i]]);
                    outSubmeshes.Add(partSubmeshes[pendingOnDemandOrder[i]]);
                }
                onDemandActive = true;
                Debug.Log("[PaintOnDemand] project: " + outRenderers.Count + " of " + partRenderers.Count + " parts paintable, the rest wait.");
                return true;
            }
            Debug.LogWarning("[PaintOnDemand] the project's part list does not fit this model (" + pendingOnDemandOrder.Count + " saved, " + partRenderers.Count + " on the model) - building every part.");
        }

        // Re-attach of the same model: the previous manager order is replayed, dropping parts that
        // are no longer paintable.
        if (onDemandActive && onDemandModel != null && onDemandModel == model && onDemandRenderers.Count > 0)
        {
            for (int i = 0; i < onDemandRenderers.Count; i++)
            {
                Renderer renderer = onDemandRenderers[i];
                if (renderer == null) continue;
                bool stillPaintable = false;
                for (int p = 0; p < partRenderers.Count; p++)
                {
                    if (partRenderers[p] == renderer && partSubmeshes[p] == onDemandSubmeshes[i])
                    {
                        stillPaintable = true;
                        break;
                    }
                }
                if (stillPaintable)
                {
                    outRenderers.Add(renderer);
                    outSubmeshes.Add(onDemandSubmeshes[i]);
                }
            }
            Debug.Log("[PaintOnDemand] re-attach: " + outRenderers.Count + " of " + partRenderers.Count + " parts paintable, same order as before.");
            return true;
        }

        // The size rule applies only to a model not seen before and only when no explicit canvas
        // sizes were given.
        bool newModel = onDemandModel == null || onDemandModel != model;
        if (onDemandEnabled && newModel && !hasExplicitSizes && onDemandThreshold > 0 && partRenderers.Count > onDemandThreshold)
        {
            // Parts are grouped by renderer, summing index counts and counting parts per renderer.
            var objects = new List<Renderer>();
            var objectIndices = new List<long>();
            var objectParts = new List<int>();
            for (int i = 0; i < partRenderers.Count; i++)
            {
                int slot = objects.IndexOf(partRenderers[i]);
                if (slot < 0)
                {
                    objects.Add(partRenderers[i]);
                    objectIndices.Add(0L);
                    objectParts.Add(0);
                    slot = objects.Count - 1;
                }
                objectIndices[slot] += partIndexCounts[i];
                objectParts[slot]++;
            }

            var order = new List<int>();
            for (int i = 0; i < objects.Count; i++)
                order.Add(i);
            // Renderers are sorted by total index count, biggest first; ties have no guaranteed
            // order.
            order.Sort((x, y) => objectIndices[y].CompareTo(objectIndices[x]));

            var chosen = new HashSet<Renderer>();
            int chosenParts = 0;
            // Greedy pick: the first renderer is always taken, later ones only if the part count
            // stays within the threshold, and the loop stops once it is reached. Example with
            // threshold 10 and part counts 4, 8, 3 in size order: 4 is taken, 8 would make 12 and
            // is skipped, 3 makes 7. A first renderer with 15 parts is taken alone and ends the
            // loop.
            for (int i = 0; i < order.Count; i++)
            {
                int obj = order[i];
                if (chosenParts > 0 && chosenParts + objectParts[obj] > onDemandThreshold) continue;
                chosen.Add(objects[obj]);
                chosenParts += objectParts[obj];
                if (chosenParts >= onDemandThreshold) break;
            }

            // Chosen parts are emitted in the model's part order, not in size order.
            for (int i = 0; i < partRenderers.Count; i++)
            {
                if (chosen.Contains(partRenderers[i]))
                {
                    outRenderers.Add(partRenderers[i]);
                    outSubmeshes.Add(partSubmeshes[i]);
                }
            }
            onDemandActive = true;
            Debug.Log("[PaintOnDemand] " + partRenderers.Count + " parts on this model (over " + onDemandThreshold + "): " + outRenderers.Count + " paintable now (the biggest objects), " + (partRenderers.Count - outRenderers.Count) + " wait until the pointer rests on them.");
            return true;
        }

        onDemandActive = false;
        return false;
    }

    /// <summary>
    /// Makes a dormant renderer's parts paintable and returns how many managers were added; 0 when
    /// painting is off, on-demand is off, nothing is dormant or the renderer is outside the current
    /// model.
    /// </summary>
    public int ActivateRenderer(Renderer renderer)
    {
        if (!isPainting || currentModel == null || renderer == null) return 0;
        if (!onDemandActive || dormantPartCount <= 0) return 0;
        if (!renderer.transform.IsChildOf(currentModel.transform)) return 0;
        return ActivateRenderers(new Renderer[] { renderer });
    }

    /// <summary>
    /// Passes every renderer of the model; parts that already have managers are skipped inside
    /// AttachRenderers.
    /// </summary>
    public int ActivateAllParts()
    {
        if (!isPainting || currentModel == null) return 0;
        if (!onDemandActive || dormantPartCount <= 0) return 0;
        return ActivateRenderers(currentModel.GetComponentsInChildren<Renderer>());
    }

    /// <summary>
    /// paintResolutionOverride is swapped for builtPaintResolution and lastCanvasCap is reused so
    /// late parts get the sizes the first build used; nextCanvasSizes was cleared after attach, so
    /// explicit sizes play no part here. The finally block restores the override even if attach
    /// throws.
    /// </summary>
    private int ActivateRenderers(Renderer[] renderers)
    {
        int before = activePaintManagers.Count;
        int savedOverride = paintResolutionOverride;
        paintResolutionOverride = builtPaintResolution;
        activatingPart = true;
        try
        {
            AttachRenderers(renderers, lastCanvasCap, -1);
        }
        finally
        {
            activatingPart = false;
            paintResolutionOverride = savedOverride;
        }
        RefreshDormantCount();
        int added = activePaintManagers.Count - before;
        if (added > 0)
            Debug.Log("[PaintOnDemand] " + added + " part(s) made paintable, " + dormantPartCount + " still waiting.");
        return added;
    }

    /// <summary>
    /// Maps each manager, in positional order, to its index in ListPaintableParts for the current
    /// model, the form PlanOnDemandOrder takes back through pendingOnDemandOrder. One manager that
    /// cannot be matched empties the whole list; an empty list is also returned when on-demand is
    /// off.
    /// </summary>
    public List<int> GetOnDemandOrderForSave()
    {
        var order = new List<int>();
        if (!onDemandActive || currentModel == null) return order;

        var partRenderers = new List<Renderer>();
        var partSubmeshes = new List<int>();
        var partIndexCounts = new List<long>();
        ListPaintableParts(currentModel.GetComponentsInChildren<Renderer>(), partRenderers, partSubmeshes, partIndexCounts);

        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = activePaintManagers[i];
            Renderer renderer = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
            int part = -1;
            for (int p = 0; renderer != null && p < partRenderers.Count; p++)
            {
                if (partRenderers[p] == renderer && partSubmeshes[p] == pm.SubMesh)
                {
                    part = p;
                    break;
                }
            }
            if (part < 0)
            {
                Debug.LogWarning("[PaintOnDemand] part " + i + " could not be placed on the model - the project is saved without a part list.");
                order.Clear();
                return order;
            }
            order.Add(part);
        }
        return order;
    }

    /// <summary>
    /// Gives each slot that repeats an earlier slot's material its own Instantiate copy. Example:
    /// [A, B, A] becomes [A, B, A'] and only slot 2 changes; [A, A, A] gets two copies. The
    /// renderer is written back only when something changed, and the returned array is the one to
    /// use afterwards.
    /// </summary>
    public Material[] EnsureUniqueMaterialPerSlot(Renderer renderer, Material[] mats)
    {
        if (renderer == null || mats == null) return mats;
        bool changed = false;
        for (int slot = 0; slot < mats.Length; slot++)
        {
            if (mats[slot] == null) continue;
            for (int earlier = 0; earlier < slot; earlier++)
            {
                if (mats[earlier] != mats[slot]) continue;
                // Instantiate adds " (Clone)" to the name; the original name is copied back so
                // display names stay the same.
                Material clone = Instantiate(mats[slot]);
                clone.name = mats[slot].name;
                Debug.Log("[PaintEngine] " + renderer.gameObject.name + ": material '" + mats[slot].name + "' was on slots " + earlier + " and " + slot + " - cloned for slot " + slot + " so both submeshes get their own paint canvas.");
                mats[slot] = clone;
                changed = true;
                break;
            }
        }
        if (changed)
            renderer.sharedMaterials = mats;
        return mats;
    }

    /// <summary>
    /// True when UV channel 0 has any coordinates; a null mesh counts as unpaintable.
    /// </summary>
    public bool MeshHasPaintableUVs(Mesh mesh)
    {
        if (mesh == null) return false;
        mesh.GetUVs(0, uvScratch);
        return uvScratch.Count > 0;
    }

    public void MarkRendererUnmappable(Renderer renderer)
    {
        if (renderer == null) return;
        Material[] mats = renderer.sharedMaterials;
        var standIns = new Material[mats.Length];
        for (int i = 0; i < mats.Length; i++)
        {
            Material standIn = CreateUnmappableMaterial(mats[i]);
            standIns[i] = standIn;
            unmappableMaterials.Add(standIn);
        }
        renderer.sharedMaterials = standIns;
    }

    /// <summary>
    /// Keeps the source shader when there is one and otherwise uses URP Lit, clears both common
    /// texture properties and sets both common color properties to unmappableColor, so the surface
    /// shows one flat color.
    /// </summary>
    private Material CreateUnmappableMaterial(Material source)
    {
        var mat = new Material(source != null && source.shader != null ? source.shader : Shader.Find("Universal Render Pipeline/Lit"));
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", null);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", null);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", unmappableColor);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", unmappableColor);
        return mat;
    }

    /// <summary>
    /// Sets the RGB of _BaseColor and _Color to white and keeps each alpha as it was.
    /// </summary>
    public void ForceBaseColorWhite(Material mat)
    {
        if (mat == null) return;
        if (mat.HasProperty("_BaseColor"))
        {
            Color c = mat.GetColor("_BaseColor");
            mat.SetColor("_BaseColor", new Color(1f, 1f, 1f, c.a));
        }
        if (mat.HasProperty("_Color"))
        {
            Color c = mat.GetColor("_Color");
            mat.SetColor("_Color", new Color(1f, 1f, 1f, c.a));
        }
    }

    /// <summary>
    /// _BaseColor wins over _Color; white when neither exists or mat is null.
    /// </summary>
    public Color ReadBaseColor(Material mat)
    {
        if (mat == null) return Color.white;
        if (mat.HasProperty("_BaseColor")) return mat.GetColor("_BaseColor");
        if (mat.HasProperty("_Color")) return mat.GetColor("_Color");
        return Color.white;
    }

    /// <summary>
    /// Alpha is forced to 1; managers without a captured color get white.
    /// </summary>
    public Color GetCapturedBaseColor(XDPaint.PaintManager pm)
    {
        if (pm != null && capturedBaseColors.TryGetValue(pm, out Color c))
            return new Color(c.r, c.g, c.b, 1f);
        return Color.white;
    }

    /// <summary>
    /// Stores color and pushes it, with the current opacity, into every initialized brush while
    /// brush echoes are muted, then raises OnBrushColorSet with alpha 1. Unlike
    /// SetBrushColorFromTool it does not raise OnBrushColorChanged.
    /// </summary>
    public void SetBrushColor(Color color)
    {
        brushColor = color;
        suppressColorEvent = true;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized)
                ApplyBrushColor(pm);
        }
        suppressColorEvent = false;
        OnBrushColorSet?.Invoke(new Color(color.r, color.g, color.b, 1f));
    }

    /// <summary>
    /// Ends the material brush and live gradient before taking the color, then raises
    /// OnBrushColorChanged itself because SetBrushColor mutes the brush echoes.
    /// </summary>
    public void SetBrushColorFromTool(Color color)
    {
        MaterialBrushRelease.UserChangedWhatIsDrawn("you picked a color");
        GradientManager.ReleaseLive("you picked a color");
        var opaque = new Color(color.r, color.g, color.b, 1f);
        SetBrushColor(opaque);
        OnBrushColorChanged?.Invoke(opaque);
    }

    /// <summary>
    /// Only the alpha sent to the brushes changes; brushColor stays as it is.
    /// </summary>
    public void SetBrushOpacity(float opacity)
    {
        brushOpacity = Mathf.Clamp01(opacity);
        suppressColorEvent = true;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized)
                ApplyBrushColor(pm);
        }
        suppressColorEvent = false;
    }

    /// <summary>
    /// Not clamped here; managers not yet initialized get the value later from
    /// OnPaintManagerInitialized.
    /// </summary>
    public void SetBrushSize(float size)
    {
        brushSize = size;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized)
                pm.Brush.Size = size;
        }
    }

    /// <summary>
    /// Same flow as SetBrushSize, for hardness.
    /// </summary>
    public void SetBrushHardness(float hardness)
    {
        brushHardness = hardness;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized)
                pm.Brush.Hardness = hardness;
        }
    }

    /// <summary>
    /// The tool is not stored on the engine, so a manager initialized afterwards keeps its own
    /// default tool.
    /// </summary>
    public void SetTool(PaintTool tool)
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized)
                pm.Tool = tool;
        }
    }

    public Texture2D GetActiveBrushTexture()
    {
        return activeBrushTexture != null ? activeBrushTexture : defaultBrushTexture;
    }

    public void SetBrushTexture(Texture2D texture)
    {
        SetBrushTexture(texture, false);
    }

    /// <summary>
    /// A null texture puts the default brush texture back; the color is applied again on each
    /// manager since preserveColor changes what ApplyBrushColor sends.
    /// </summary>
    public void SetBrushTexture(Texture2D texture, bool preserveColor)
    {
        activeBrushTexture = texture;
        preserveBrushTextureColor = texture != null && preserveColor;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (texture != null)
                pm.Brush.SetTexture(texture, true, true, true);
            else if (defaultBrushTexture != null)
                pm.Brush.SetTexture(defaultBrushTexture, true, true, true);
            ApplyBrushColor(pm);
        }
    }

    /// <summary>
    /// Stamp mode turns off line painting on each manager's brush tool; the flag is kept for
    /// managers initialized later.
    /// </summary>
    public void SetStampMode(bool enabled)
    {
        stampMode = enabled;
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            var brushTool = pm.ToolsManager.GetTool(PaintTool.Brush);
            if (brushTool != null)
                brushTool.BaseSettings.CanPaintLines = !enabled;
        }
    }

    /// <summary>
    /// True for every manager after a lockstep step or without a journal; otherwise the journal
    /// says whether its last step changed this manager.
    /// </summary>
    public bool UndoRedoTouched(XDPaint.PaintManager pm)
    {
        if (lastStepWasLockstep) return true;
        if (undoJournal == null) return true;
        return undoJournal.LastStepTouched(pm);
    }

    /// <summary>
    /// BeforeUndoRedo and AfterUndoRedo wrap the step on both paths. Without a journal every
    /// manager that can undo steps back once, which is why lastStepWasLockstep is set.
    /// </summary>
    public void Undo()
    {
        BeforeUndoRedo?.Invoke();
        lastStepWasLockstep = undoJournal == null;
        if (undoJournal != null)
        {
            undoJournal.UndoStep();
        }
        else
        {
            foreach (XDPaint.PaintManager pm in activePaintManagers)
            {
                if (pm != null && pm.Initialized && pm.StatesController != null && pm.StatesController.CanUndo())
                    pm.StatesController.Undo();
            }
        }
        AfterUndoRedo?.Invoke();
    }

    /// <summary>
    /// Mirrors Undo, stepping forward instead.
    /// </summary>
    public void Redo()
    {
        BeforeUndoRedo?.Invoke();
        lastStepWasLockstep = undoJournal == null;
        if (undoJournal != null)
        {
            undoJournal.RedoStep();
        }
        else
        {
            foreach (XDPaint.PaintManager pm in activePaintManagers)
            {
                if (pm != null && pm.Initialized && pm.StatesController != null && pm.StatesController.CanRedo())
                    pm.StatesController.Redo();
            }
        }
        AfterUndoRedo?.Invoke();
    }

    /// <summary>
    /// The journal, when set, is the only source; otherwise any initialized manager with undo
    /// history counts.
    /// </summary>
    public bool CanUndo()
    {
        if (undoJournal != null) return undoJournal.CanUndo();
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.StatesController != null && pm.StatesController.CanUndo())
                return true;
        }
        return false;
    }

    public bool CanRedo()
    {
        if (undoJournal != null) return undoJournal.CanRedo();
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.StatesController != null && pm.StatesController.CanRedo())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Albedo managers only; PauseUndoRecording also covers the channel managers.
    /// </summary>
    public void SetUndoRecordingEnabled(bool enabled)
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
            if (enabled)
                pm.StatesController.Enable();
            else
                pm.StatesController.Disable();
        }
    }

    /// <summary>
    /// Albedo managers only; each one's StatesController receives the same custom flag.
    /// </summary>
    public void BeginUndoGroup(bool custom = false)
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.StatesController != null)
                pm.StatesController.EnableGrouping(custom);
        }
    }

    public void EndUndoGroup(bool custom = false)
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.StatesController != null)
                pm.StatesController.DisableGrouping(custom);
        }
    }

    /// <summary>
    /// These coalesce calls do nothing without a journal.
    /// </summary>
    public void BeginUndoCoalesce()
    {
        if (undoJournal != null) undoJournal.BeginCoalesce();
    }

    public void BeginUndoCoalesce(string actionTag)
    {
        if (undoJournal != null) undoJournal.BeginCoalesce(actionTag);
    }

    /// <summary>
    /// Undoes only when the journal's top step carries actionTag; without a journal it returns
    /// false.
    /// </summary>
    public bool UndoIfTopAction(string actionTag)
    {
        if (undoJournal == null || !undoJournal.IsTopAction(actionTag)) return false;
        Undo();
        return true;
    }

    public void EndUndoCoalesce()
    {
        if (undoJournal != null) undoJournal.EndCoalesce();
    }

    /// <summary>
    /// Disposes each albedo manager's state history and lays a fresh baseline, so the current
    /// pixels become the new starting point, then clears the journal. Channel managers are not
    /// rebaselined here.
    /// </summary>
    public void ClearUndoHistory()
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.Initialized && pm.StatesController != null)
            {
                ((XDPaint.Core.IDisposable)pm.StatesController).DoDispose();
                EstablishUndoBaseline(pm);
            }
        }
        if (undoJournal != null) undoJournal.Clear();
    }

    /// <summary>
    /// Enables recording and saves a state for each layer, skipping layers TileHistory reports as
    /// empty when skipEmptyUndoBaselines is on. The resulting change count becomes the controller's
    /// minimum undo state count, and the step limit is applied on top of it.
    /// </summary>
    private void EstablishUndoBaseline(XDPaint.PaintManager pm)
    {
        XDPaint.States.IStatesController states = pm.StatesController;
        if (states == null) return;
        XDPaint.Core.Layers.ILayersController layers = pm.LayersController;
        if (layers == null || layers.Layers == null) return;

        states.Enable();
        int saved = 0;
        TileHistory tileHistory = TileHistory.Instance;
        for (int i = 0; i < layers.Layers.Count; i++)
        {
            XDPaint.Core.Layers.ILayer layer = layers.Layers[i];
            if (layer == null) continue;
            if (skipEmptyUndoBaselines && tileHistory != null && tileHistory.IsTextureEmpty(layer.RenderTexture))
            {
                baselinesSkipped++;
                continue;
            }
            layer.SaveState();
            saved++;
        }

        // When every layer was skipped as empty, the first non-null layer is saved anyway so at
        // least one baseline exists; the decrement takes back the skip counted for that layer.
        if (saved == 0)
        {
            for (int i = 0; i < layers.Layers.Count; i++)
            {
                if (layers.Layers[i] == null) continue;
                layers.Layers[i].SaveState();
                baselinesSkipped--;
                break;
            }
        }

        // The minimum and step limit can only be set on the concrete StatesController type.
        if (states is XDPaint.States.StatesController controller)
        {
            controller.SetMinUndoStatesCount(controller.ChangesCount);
            ApplyUndoLimitToController(controller);
        }
    }

    /// <summary>
    /// Falls back to the XDPaint settings asset when no limit of its own is set.
    /// </summary>
    public int GetUndoStepLimit()
    {
        if (undoStepLimit <= 0)
            return SingletonScriptableObject<XDPaint.States.StatesSettings>.Instance.UndoRedoMaxActionsCount;
        return undoStepLimit;
    }

    /// <summary>
    /// Stores at least 1 and applies it again to every initialized manager, albedo and channel
    /// alike.
    /// </summary>
    public void SetUndoStepLimit(int steps)
    {
        undoStepLimit = Mathf.Max(1, steps);
        ApplyUndoLimitTo(activePaintManagers);
        ApplyUndoLimitTo(normalManagers);
        ApplyUndoLimitTo(metallicManagers);
        ApplyUndoLimitTo(roughManagers);
        ApplyUndoLimitTo(aoManagers);
        ApplyUndoLimitTo(heightManagers);
        ApplyUndoLimitTo(emissiveManagers);
    }

    private void ApplyUndoLimitTo(List<XDPaint.PaintManager> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            XDPaint.PaintManager pm = list[i];
            if (pm == null || !pm.Initialized) continue;
            if (pm.StatesController is XDPaint.States.StatesController controller)
                ApplyUndoLimitToController(controller);
        }
    }

    /// <summary>
    /// The limit counts on top of the baseline states: limit 20 with 3 baseline states gives a
    /// maximum of 23. With textureOnlyStepCount on and smallChangeSteps 10 the light-action
    /// override is 33; otherwise it is 0.
    /// </summary>
    public void ApplyUndoLimitToController(XDPaint.States.StatesController c)
    {
        if (c == null) return;
        int max = GetUndoStepLimit() + c.MinUndoStatesCount;
        c.SetMaxActionsCountOverride(max);
        bool textureOnly = undoSettings != null && undoSettings.textureOnlyStepCount;
        int smallSteps = undoSettings != null ? undoSettings.smallChangeSteps : 0;
        c.SetLightActionsCountOverride(textureOnly && smallSteps > 0 ? max + smallSteps : 0);
    }

    public void ApplyUndoLimits()
    {
        SetUndoStepLimit(GetUndoStepLimit());
    }

    /// <summary>
    /// Disables only controllers that are enabled now, each once, and returns them;
    /// ResumeUndoRecording enables exactly that list again, so controllers that were already off
    /// stay off.
    /// </summary>
    public List<XDPaint.States.StatesController> PauseUndoRecording()
    {
        var paused = new List<XDPaint.States.StatesController>();
        PauseIn(activePaintManagers, paused);
        PauseIn(normalManagers, paused);
        PauseIn(metallicManagers, paused);
        PauseIn(roughManagers, paused);
        PauseIn(aoManagers, paused);
        PauseIn(heightManagers, paused);
        PauseIn(emissiveManagers, paused);
        return paused;
    }

    private void PauseIn(List<XDPaint.PaintManager> list, List<XDPaint.States.StatesController> paused)
    {
        for (int i = 0; i < list.Count; i++)
        {
            XDPaint.PaintManager pm = list[i];
            if (pm == null || !pm.Initialized) continue;
            if (pm.StatesController is XDPaint.States.StatesController controller && controller.IsEnabled && !paused.Contains(controller))
            {
                controller.Disable();
                paused.Add(controller);
            }
        }
    }

    public void ResumeUndoRecording(List<XDPaint.States.StatesController> paused)
    {
        if (paused == null) return;
        for (int i = 0; i < paused.Count; i++)
        {
            if (paused[i] != null)
                paused[i].Enable();
        }
    }

    public void MarkSavePoint()
    {
        if (undoJournal != null) undoJournal.MarkSavePoint();
    }

    /// <summary>
    /// Uses the journal's save point when one is set; otherwise any undoable step counts as
    /// unsaved.
    /// </summary>
    public bool HasUnsavedPaintEdits()
    {
        if (undoJournal != null && undoJournal.savePointSet)
            return undoJournal.MovedSinceSavePoint();
        return CanUndo();
    }

    /// <summary>
    /// Counts non-null channel managers across all six lists.
    /// </summary>
    public int AllocatedChannelCount()
    {
        return CountAllocated(normalManagers) + CountAllocated(metallicManagers) + CountAllocated(roughManagers)
             + CountAllocated(aoManagers) + CountAllocated(heightManagers) + CountAllocated(emissiveManagers);
    }

    /// <summary>
    /// Null entries are padding from EnsureChannelManager or channels never created at that index.
    /// </summary>
    private int CountAllocated(List<XDPaint.PaintManager> list)
    {
        int n = 0;
        for (int i = 0; i < list.Count; i++) if (list[i] != null) n++;
        return n;
    }

    /// <summary>
    /// Frees every channel manager and keeps albedo: each albedo material's channel gates go to 0
    /// and its channel textures are cleared before ClearChannelManagers disposes the canvases they
    /// pointed at. Returns how many channel managers existed.
    /// </summary>
    public int DropPbrChannels()
    {
        int freed = AllocatedChannelCount();
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = activePaintManagers[i];
            if (pm == null) continue;
            Material mat = GetRendererMaterial(pm);
            if (mat == null) continue;
            // Starts at 1 to leave albedo (_BaseMap and _HasAlbedo) bound.
            for (int ch = 1; ch < ChannelTexProperty.Length; ch++)
            {
                if (mat.HasProperty(ChannelGateProperty[ch]))
                    mat.SetFloat(ChannelGateProperty[ch], 0f);
                if (mat.HasProperty(ChannelTexProperty[ch]))
                    mat.SetTexture(ChannelTexProperty[ch], null);
            }
        }
        ClearChannelManagers();
        pbrChannelDropCount++;
        Debug.Log("[PaintEngine] DropPbrChannels: freed " + freed + " channel managers (albedo kept).");
        OnPbrChannelsDropped?.Invoke();
        return freed;
    }

    public void ClearPaint()
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm == null) continue;
            // Only initialized managers were subscribed to brush color events.
            if (pm.Initialized)
                pm.Brush.OnColorChanged -= HandleBrushColorChanged;
            if (undoJournal != null)
                undoJournal.Unregister(pm);
            pm.DoDispose();
            Destroy(pm);
        }
        activePaintManagers.Clear();
        ClearChannelManagers();
        if (undoJournal != null)
            undoJournal.Clear();
        noSourceTexturePMs.Clear();
        capturedBaseColors.Clear();
        // Names belong to positional indices of the model being cleared; AttachToModel puts them
        // back when keepNameOverridesOnNextAttach is set.
        submeshDisplayNameOverrides.Clear();

        foreach (Texture2D tex in upscaledTextures)
        {
            if (tex != null) Destroy(tex);
        }
        upscaledTextures.Clear();

        foreach (Material mat in unmappableMaterials)
        {
            if (mat != null) Destroy(mat);
        }
        unmappableMaterials.Clear();

        // Restore records are dropped, so materials of a cleared model are no longer switched back
        // through this engine.
        preSmpPbrShaders.Clear();
        preSmpPbrSpecularSetup.Clear();
        preSmpPbrEnvReflectionsOff.Clear();
        isPainting = false;
        currentModel = null;
        OnPaintCleared?.Invoke();
    }

    /// <summary>
    /// One result texture per initialized albedo manager; list indices match positional indices
    /// only when every manager is initialized.
    /// </summary>
    public List<Texture2D> GetPaintedTextures()
    {
        var result = new List<Texture2D>();
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            Texture2D tex = pm.GetResultTexture(true);
            if (tex != null) result.Add(tex);
        }
        return result;
    }

    /// <summary>
    /// Returns the first manager with that submesh index on any object, so on a model with several
    /// objects it finds only the earliest one.
    /// </summary>
    public XDPaint.PaintManager GetPaintManagerForSubmesh(int submeshIndex)
    {
        foreach (XDPaint.PaintManager pm in activePaintManagers)
        {
            if (pm != null && pm.SubMesh == submeshIndex) return pm;
        }
        return null;
    }

    public int GetSubmeshCount()
    {
        return activePaintManagers.Count;
    }

    /// <summary>
    /// Size of the manager's result render texture; zero when the index is out of range or the
    /// manager is not ready.
    /// </summary>
    public Vector2Int GetSubmeshResolution(int positionalIndex)
    {
        XDPaint.PaintManager pm = GetPaintManagerByIndex(positionalIndex);
        if (pm == null || !pm.Initialized) return Vector2Int.zero;
        RenderTexture rt = pm.GetResultRenderTexture();
        if (rt == null) return Vector2Int.zero;
        return new Vector2Int(rt.width, rt.height);
    }

    public RenderTexture GetResultRenderTexture(int positionalIndex)
    {
        XDPaint.PaintManager pm = GetPaintManagerByIndex(positionalIndex);
        if (pm == null || !pm.Initialized) return null;
        return pm.GetResultRenderTexture();
    }

    public XDPaint.PaintManager GetPaintManagerByIndex(int index)
    {
        if (index < 0 || index >= activePaintManagers.Count) return null;
        return activePaintManagers[index];
    }

    /// <summary>
    /// Checked in order: the submesh's visibility, then the hidden-layer gate, then the tool-layer
    /// gate; a null manager is never blocked.
    /// </summary>
    public bool IsPaintBlocked(XDPaint.PaintManager pm)
    {
        if (pm == null) return false;
        if (IsSubmeshPaintBlocked(pm)) return true;
        if (hiddenLayerGate != null && hiddenLayerGate.RefusePaint()) return true;
        return toolLayerGate != null && toolLayerGate.RefusePaint();
    }

    public bool IsSubmeshPaintBlocked(XDPaint.PaintManager pm)
    {
        return submeshVisibility != null && submeshVisibility.IsPaintManagerBlocked(pm);
    }

    /// <summary>
    /// The visibility controller's raycast is used when one is assigned; otherwise a plain physics
    /// raycast.
    /// </summary>
    public bool PaintRaycast(Ray ray, float maxDistance, int layerMask, out RaycastHit hit)
    {
        if (submeshVisibility != null)
            return submeshVisibility.RaycastVisible(ray, maxDistance, layerMask, out hit);
        return Physics.Raycast(ray, out hit, maxDistance, layerMask);
    }

    public void SetSubmeshDisplayNameOverrides(List<string> names)
    {
        submeshDisplayNameOverrides.Clear();
        if (names != null)
            submeshDisplayNameOverrides.AddRange(names);
    }

    /// <summary>
    /// Trims the name and refuses names IsGenericSubmeshName flags, but an empty name is allowed
    /// and clears the override. The list is padded with empty strings up to the index, so renaming
    /// index 3 on an empty list adds four entries.
    /// </summary>
    public bool RenameSubmesh(int positionalIndex, string newName)
    {
        if (positionalIndex < 0 || positionalIndex >= GetSubmeshCount()) return false;
        string name = newName != null ? newName.Trim() : "";
        if (name.Length > 0 && IsGenericSubmeshName(name)) return false;
        while (submeshDisplayNameOverrides.Count <= positionalIndex)
            submeshDisplayNameOverrides.Add("");
        submeshDisplayNameOverrides[positionalIndex] = name;
        return true;
    }

    /// <summary>
    /// Falls back to a 1-based label: index 0 becomes "Mesh 1".
    /// </summary>
    public string GetSubmeshDisplayName(int positionalIndex)
    {
        string name = GetProperSubmeshName(positionalIndex);
        if (!string.IsNullOrEmpty(name)) return name;
        return "Mesh " + (positionalIndex + 1);
    }

    /// <summary>
    /// Tries in order: a non-generic override, the material name when no other manager uses it, the
    /// object name (with " slot N" when the renderer has several slots), the material name even if
    /// shared, then the mesh name. Example: two submeshes both on "Metal" under object "Body" with
    /// two slots give "Body slot 1" and "Body slot 2". Returns null when all are generic.
    /// </summary>
    public string GetProperSubmeshName(int positionalIndex)
    {
        if (positionalIndex >= 0 && positionalIndex < submeshDisplayNameOverrides.Count)
        {
            string overrideName = CleanSubmeshName(submeshDisplayNameOverrides[positionalIndex]);
            if (!IsGenericSubmeshName(overrideName)) return overrideName;
        }

        XDPaint.PaintManager pm = GetPaintManagerByIndex(positionalIndex);
        if (pm == null) return null;

        string matName = RawMaterialName(pm);
        if (!IsGenericSubmeshName(matName) && !MaterialNameIsShared(pm, matName)) return matName;

        if (pm.ObjectForPainting != null)
        {
            string objectName = CleanSubmeshName(pm.ObjectForPainting.name);
            if (!IsGenericSubmeshName(objectName))
            {
                Renderer renderer = pm.ObjectForPainting.GetComponent<Renderer>();
                if (renderer != null && renderer.sharedMaterials.Length > 1)
                    return objectName + " slot " + (pm.SubMesh + 1);
                return objectName;
            }
            // Reached only when the object name is generic, so a shared material name is taken
            // over nothing.
            if (!IsGenericSubmeshName(matName)) return matName;

            Mesh mesh = GetPaintManagerMesh(pm);
            if (mesh != null)
            {
                string meshName = CleanSubmeshName(mesh.name);
                if (!IsGenericSubmeshName(meshName)) return meshName;
            }
        }
        return null;
    }

    /// <summary>
    /// Cleaned name of the manager's source material, or of the renderer's slot material when that
    /// one is generic; the result may still be generic.
    /// </summary>
    private string RawMaterialName(XDPaint.PaintManager pm)
    {
        if (pm == null) return null;
        Material source = pm.Material != null ? pm.Material.SourceMaterial : null;
        string name = CleanSubmeshName(source != null ? source.name : null);
        if (!IsGenericSubmeshName(name)) return name;

        if (pm.ObjectForPainting != null)
        {
            Renderer renderer = pm.ObjectForPainting.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material[] mats = renderer.sharedMaterials;
                if (pm.SubMesh >= 0 && pm.SubMesh < mats.Length && mats[pm.SubMesh] != null)
                {
                    string slotName = CleanSubmeshName(mats[pm.SubMesh].name);
                    if (!IsGenericSubmeshName(slotName)) return slotName;
                }
            }
        }
        return name;
    }

    /// <summary>
    /// Exact, case-sensitive comparison against every other manager's raw material name.
    /// </summary>
    private bool MaterialNameIsShared(XDPaint.PaintManager pm, string matName)
    {
        if (string.IsNullOrEmpty(matName)) return false;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager other = activePaintManagers[i];
            if (other == null || other == pm) continue;
            if (string.Equals(RawMaterialName(other), matName, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Cuts at the first " (Instance)" and at " (Clone)", trims, and drops a "FastOBJ_" prefix.
    /// Example: "Skin (Instance)" gives "Skin" and "FastOBJ_Arm" gives "Arm".
    /// </summary>
    private static string CleanSubmeshName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        string name = raw;
        int cut = name.IndexOf(" (Instance)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(" (Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        name = name.Trim();
        if (name.StartsWith("FastOBJ_", StringComparison.Ordinal))
            name = name.Substring("FastOBJ_".Length).Trim();
        return name;
    }

    /// <summary>
    /// Names that say nothing about the part: empty, fixed placeholder words, names containing '/',
    /// and the default names IsDccDefaultName knows; all comparisons ignore case.
    /// </summary>
    public static bool IsGenericSubmeshName(string n)
    {
        if (string.IsNullOrEmpty(n)) return true;
        string t = n.Trim();
        if (t.Length == 0) return true;
        if (string.Equals(t, "Default", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "Default-Material", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "No Name", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "RestoredModel", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "ImportedModel", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.StartsWith("FastOBJ", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.StartsWith("submesh", StringComparison.OrdinalIgnoreCase)) return true;
        if (t.IndexOf('/') >= 0) return true;
        if (t.StartsWith("Universal Render Pipeline", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "Standard", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "Lit", StringComparison.OrdinalIgnoreCase)) return true;
        if (IsDccDefaultName(t)) return true;
        return false;
    }

    /// <summary>
    /// Example: "Material.001" loses its three-digit suffix and matches "Material", while
    /// "Material.12" keeps it and is not generic. The prefix list needs a trailing number:
    /// "lambert2" is generic, plain "lambert" is not.
    /// </summary>
    private static bool IsDccDefaultName(string t)
    {
        if (string.Equals(t, "initialShadingGroup", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "defaultMat", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, "defaultMaterial", StringComparison.OrdinalIgnoreCase)) return true;
        if (IsMaxDefaultName(t)) return true;

        string stem = t;
        int dot = stem.LastIndexOf('.');
        if (dot > 0 && dot == stem.Length - 4 && AllDigits(stem, dot + 1))
            stem = stem.Substring(0, dot);
        if (string.Equals(stem, "Material", StringComparison.OrdinalIgnoreCase)) return true;

        int end = t.Length;
        while (end > 0 && t[end - 1] >= '0' && t[end - 1] <= '9')
            end--;
        if (end == t.Length) return false;

        string prefix = t.Substring(0, end);
        if (string.Equals(prefix, "lambert", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "blinn", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "phong", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "phongE", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "standardSurface", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "aiStandardSurface", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(prefix, "usdPreviewSurface", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Matches a number followed by " - Default", such as "01 - Default", and "Material #" followed
    /// only by digits, such as "Material #25".
    /// </summary>
    private static bool IsMaxDefaultName(string t)
    {
        if (t.EndsWith(" - Default", StringComparison.OrdinalIgnoreCase))
        {
            string number = t.Substring(0, t.Length - " - Default".Length).Trim();
            if (number.Length > 0 && AllDigits(number, 0)) return true;
        }
        if (t.StartsWith("Material #", StringComparison.OrdinalIgnoreCase) && AllDigits(t, "Material #".Length))
            return true;
        return false;
    }

    /// <summary>
    /// False when from is at or past the end, so an empty tail never counts as a number.
    /// </summary>
    private static bool AllDigits(string s, int from)
    {
        if (from >= s.Length) return false;
        for (int i = from; i < s.Length; i++)
        {
            if (s[i] < '0' || s[i] > '9') return false;
        }
        return true;
    }

    /// <summary>
    /// Uses MeshGhoster's dilated mesh when it gives a different mesh, otherwise the posed mesh.
    /// </summary>
    public static Mesh GetPaintManagerDilateMesh(XDPaint.PaintManager pm)
    {
        Mesh mesh = GetPaintManagerMesh(pm);
        if (mesh == null) return null;
        Mesh dilated = MeshGhoster.DilateMeshFor(mesh);
        if (dilated == null || dilated == mesh)
            return GetPaintManagerPosedMesh(pm);
        return dilated;
    }

    /// <summary>
    /// Prefers the mesh SkinnedMeshSnapshot.MeshFor returns for the renderer and falls back to the
    /// shared mesh.
    /// </summary>
    public static Mesh GetPaintManagerPosedMesh(XDPaint.PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer renderer = pm.ObjectForPainting.GetComponent<Renderer>();
        if (renderer == null) return GetPaintManagerMesh(pm);
        Mesh posed = SkinnedMeshSnapshot.MeshFor(renderer);
        return posed != null ? posed : GetPaintManagerMesh(pm);
    }

    /// <summary>
    /// MeshFilter first, then SkinnedMeshRenderer, the same order AttachRenderers uses.
    /// </summary>
    public static Mesh GetPaintManagerMesh(XDPaint.PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        MeshFilter meshFilter = pm.ObjectForPainting.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null) return meshFilter.sharedMesh;
        SkinnedMeshRenderer skinned = pm.ObjectForPainting.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null) return skinned.sharedMesh;
        return null;
    }

    private Texture2D UpscaleTexture(Texture source, int targetSize)
    {
        return ResizeTexture(source, targetSize, targetSize);
    }

    /// <summary>
    /// Scales any texture to width x height by blitting into a temporary ARGB32 render texture and
    /// reading it back; sizes below 1 become 1. The result has no mipmaps and, after Apply with
    /// makeNoLongerReadable, no CPU copy, so GetPixels cannot read it later.
    /// </summary>
    private Texture2D ResizeTexture(Texture source, int width, int height)
    {
        int w = Mathf.Max(1, width);
        int h = Mathf.Max(1, height);
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        // The previously active render target is read before the blit makes the temporary active,
        // and put back afterwards, so whoever was rendering before keeps its target.
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(source, rt);
        RenderTexture.active = rt;
        var result = new Texture2D(w, h, TextureFormat.ARGB32, false);
        result.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        result.Apply(false, true);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        return result;
    }

    /// <summary>
    /// Collects one planned size per paintable submesh, in renderer then submesh order: an explicit
    /// nextCanvasSizes entry, else a square of paintResolutionOverride, else the material's current
    /// texture size, else 512. VramCanvasBudget.PlanCap turns these into a cap, 0 meaning none.
    /// When any explicit size was used the cap is discarded, and lastCanvasCap, reset at the start,
    /// stays 0.
    /// </summary>
    public int PlanCanvasCap(Renderer[] renderers)
    {
        lastCanvasCap = 0;
        // The budget component is found or added on this GameObject the first time it is needed.
        if (vramBudget == null)
            vramBudget = GetComponent<VramCanvasBudget>();
        if (vramBudget == null)
            vramBudget = gameObject.AddComponent<VramCanvasBudget>();

        var sizes = new List<Vector2Int>();
        int planned = 0;
        bool usedExplicit = false;

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || renderer.GetComponent<PaintSurfaceExclude>() != null) continue;

            Mesh mesh = null;
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (meshFilter != null && meshFilter.sharedMesh != null)
                mesh = meshFilter.sharedMesh;
            else if (skinned != null && skinned.sharedMesh != null)
                mesh = skinned.sharedMesh;
            if (mesh == null || !MeshHasPaintableUVs(mesh)) continue;

            Material[] mats = renderer.sharedMaterials;
            int count = Mathf.Min(mesh.subMeshCount, mats.Length);
            for (int sub = 0; sub < count; sub++)
            {
                Material mat = mats[sub];
                if (mat == null) continue;
                if (mesh.GetSubMesh(sub).indexCount == 0) continue;

                Vector2Int size;
                if (nextCanvasSizes != null && planned < nextCanvasSizes.Count
                    && nextCanvasSizes[planned].x > 0 && nextCanvasSizes[planned].y > 0)
                {
                    size = nextCanvasSizes[planned];
                    usedExplicit = true;
                }
                else if (paintResolutionOverride > 0)
                {
                    size = new Vector2Int(paintResolutionOverride, paintResolutionOverride);
                }
                else
                {
                    Texture tex = null;
                    if (mat.HasProperty("_BaseMap"))
                        tex = mat.GetTexture("_BaseMap");
                    else if (mat.HasProperty("_MainTex"))
                        tex = mat.GetTexture("_MainTex");
                    const int fallbackSize = 512;
                    size = tex != null ? new Vector2Int(tex.width, tex.height) : new Vector2Int(fallbackSize, fallbackSize);
                }
                sizes.Add(size);
                planned++;
            }
        }

        int cap = vramBudget.PlanCap(sizes);
        if (usedExplicit && cap > 0)
        {
            Debug.LogWarning(vramBudget.lastReport + " - NOT applied: explicit canvas sizes are in use.");
            return 0;
        }
        lastCanvasCap = cap;

        // An applied cap is reported in the log, on the status bar and in a memory warning window
        // showing planned against budget bytes.
        if (cap > 0)
        {
            Debug.LogWarning(vramBudget.lastReport);
            StatusBarController statusBar = FindFirstObjectByType<StatusBarController>();
            if (statusBar != null)
                statusBar.SetWarning("Textures loaded at " + cap + "px to fit this graphics card's " + vramBudget.lastCardMb + " MB of memory.");

            bool upscaling = paintResolutionOverride > 0;
            string title = upscaling
                ? "Not enough graphics memory to upscale every surface to " + vramBudget.lastLargestSide + "px."
                : "Not enough graphics memory to load every surface at full size.";
            string detail = (upscaling ? "Did not upscale all of the surfaces: " : "Did not load all of the surfaces at full size: ")
                + "the ones over " + cap + "px were loaded at " + cap + "px instead of " + vramBudget.lastLargestSide + "px.";
            string have = "Have = " + Mathf.RoundToInt(vramBudget.budgetFractionOfCard * 100f) + "% of this " + vramBudget.lastCardMb + " MB graphics card.";
            MemoryWarningWindow.Report(title, detail, vramBudget.lastPlannedBytes, vramBudget.lastBudgetBytes, have);
        }
        else
        {
            Debug.Log(vramBudget.lastReport);
        }
        return cap;
    }

    public bool HasNoSourceTexture(XDPaint.PaintManager pm)
    {
        return pm != null && noSourceTexturePMs.Contains(pm);
    }

    private Texture2D CreateBlankTexture(int size)
    {
        return CreateBlankTexture(size, size);
    }

    /// <summary>
    /// Opaque white ARGB32 canvas without mipmaps, sealed after filling.
    /// </summary>
    private Texture2D CreateBlankTexture(int width, int height)
    {
        int w = Mathf.Max(1, width);
        int h = Mathf.Max(1, height);
        var tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
        FillAndSeal(tex, new Color32(255, 255, 255, 255));
        return tex;
    }

    /// <summary>
    /// Writes one packed 32-bit value into every pixel of mip 0. ARGB32 keeps alpha first in
    /// memory, so on little-endian hardware alpha goes in the low byte; the other format used here,
    /// RGBA32, has red there. Apply with makeNoLongerReadable uploads the pixels and drops the CPU
    /// copy.
    /// </summary>
    private static void FillAndSeal(Texture2D tex, Color32 c)
    {
        var pixels = tex.GetPixelData<uint>(0);
        uint packed;
        if (tex.format == TextureFormat.ARGB32)
            packed = (uint)c.a | (uint)c.r << 8 | (uint)c.g << 16 | (uint)c.b << 24;
        else
            packed = (uint)c.r | (uint)c.g << 8 | (uint)c.b << 16 | (uint)c.a << 24;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = packed;
        tex.Apply(false, true);
    }

    /// <summary>
    /// Runs once per manager when it is ready: registers it with the journal, pushes brush color,
    /// size, hardness, texture and stamp mode, subscribes to its color changes, applies the PBR
    /// display if it is on, and raises OnPaintReady.
    /// </summary>
    private void OnPaintManagerInitialized(XDPaint.PaintManager pm)
    {
        if (undoJournal != null)
            undoJournal.Register(pm);
        if (logColorSpaceDiag)
            LogColorSpaceDiag(pm);

        ApplyBrushColor(pm);
        pm.Brush.Size = brushSize;
        pm.Brush.Hardness = brushHardness;

        // The first manager's brush texture becomes the default used when a custom texture is
        // removed.
        if (defaultBrushTexture == null && pm.Brush.SourceTexture != null)
            defaultBrushTexture = pm.Brush.SourceTexture as Texture2D;
        if (activeBrushTexture != null)
            pm.Brush.SetTexture(activeBrushTexture, true, true, true);

        var brushTool = pm.ToolsManager.GetTool(PaintTool.Brush);
        if (brushTool != null)
            brushTool.BaseSettings.CanPaintLines = !stampMode;

        pm.Brush.OnColorChanged += HandleBrushColorChanged;
        if (useSmpPbrDisplay)
            ApplySmpPbrToPaintManager(pm, true);
        OnPaintReady?.Invoke();
    }

    private void LogColorSpaceDiag(XDPaint.PaintManager pm)
    {
        if (pm == null) return;
        RenderTexture rt = pm.GetResultRenderTexture();
        Texture source = pm.Material != null ? pm.Material.SourceTexture : null;
        string rtInfo = rt != null ? "sRGB=" + rt.sRGB + " format=" + rt.graphicsFormat : "null";
        string sourceInfo = source != null ? source.graphicsFormat + " (" + source.width + "x" + source.height + ")" : "null";
        Debug.Log("[ColorSpaceDiag] activeColorSpace=" + QualitySettings.activeColorSpace + " | Combined RT: " + rtInfo + " | SourceTexture: " + sourceInfo);
    }

    /// <summary>
    /// Keeps brushColor in step with colors changed on a brush and passes them on with alpha 1.
    /// </summary>
    private void HandleBrushColorChanged(Color color)
    {
        if (suppressColorEvent) return;
        brushColor = new Color(color.r, color.g, color.b, 1f);
        OnBrushColorChanged?.Invoke(brushColor);
    }

    /// <summary>
    /// Example: brushColor (0, 1, 0) with opacity 0.5 sends (0, 1, 0, 0.5); with a preserve-color
    /// brush texture it sends (1, 1, 1, 0.5).
    /// </summary>
    private void ApplyBrushColor(XDPaint.PaintManager pm)
    {
        Color color = preserveBrushTextureColor
            ? new Color(1f, 1f, 1f, brushOpacity)
            : new Color(brushColor.r, brushColor.g, brushColor.b, brushOpacity);
        pm.Brush.SetColor(color, true, false);
    }

    public List<XDPaint.PaintManager> ChannelManagers(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return activePaintManagers;
            case PaintChannel.Normal: return normalManagers;
            case PaintChannel.Metallic: return metallicManagers;
            case PaintChannel.Rough: return roughManagers;
            case PaintChannel.AO: return aoManagers;
            case PaintChannel.Height: return heightManagers;
            case PaintChannel.Emissive: return emissiveManagers;
            default: return null;
        }
    }

    /// <summary>
    /// Looks up the channel manager at the albedo manager's positional index; null when that
    /// channel has not been created there.
    /// </summary>
    public XDPaint.PaintManager ChannelManagerFor(XDPaint.PaintManager albedoPm, PaintChannel ch)
    {
        if (ch == PaintChannel.Albedo) return albedoPm;
        List<XDPaint.PaintManager> managers = ChannelManagers(ch);
        if (managers == null) return null;
        int index = activePaintManagers.IndexOf(albedoPm);
        if (index < 0 || index >= managers.Count) return null;
        return managers[index];
    }

    /// <summary>
    /// Channel managers share their albedo manager's index, so searching the channel lists gives
    /// the same positional index.
    /// </summary>
    public int PositionalIndexOf(XDPaint.PaintManager pm)
    {
        if (pm == null) return -1;
        int index = activePaintManagers.IndexOf(pm);
        if (index >= 0) return index;

        PaintChannel[] channels = { PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive };
        for (int i = 0; i < channels.Length; i++)
        {
            List<XDPaint.PaintManager> managers = ChannelManagers(channels[i]);
            if (managers == null) continue;
            index = managers.IndexOf(pm);
            if (index >= 0) return index;
        }
        return -1;
    }

    /// <summary>
    /// Neutral value per channel at alpha 0: a flat tangent-space normal (0.5, 0.5, 1), white AO,
    /// mid-gray height, and black for every other channel.
    /// </summary>
    private static Color ChannelBlankColor(PaintChannel ch)
    {
        if (ch == PaintChannel.Normal) return new Color(0.5f, 0.5f, 1f, 0f);
        if (ch == PaintChannel.AO) return new Color(1f, 1f, 1f, 0f);
        if (ch == PaintChannel.Height) return new Color(0.5f, 0.5f, 0.5f, 0f);
        return new Color(0f, 0f, 0f, 0f);
    }

    public static Color GetChannelNeutralColor(PaintChannel ch)
    {
        Color c = ChannelBlankColor(ch);
        return new Color(c.r, c.g, c.b, 1f);
    }

    public static Color GetChannelBlankColor(PaintChannel ch)
    {
        return ChannelBlankColor(ch);
    }

    public XDPaint.PaintManager EnsureChannelManager(XDPaint.PaintManager albedoPm, PaintChannel ch)
    {
        return EnsureChannelManager(albedoPm, ch, null);
    }

    /// <summary>
    /// Channel canvases match the albedo canvas texture, so this is the size a seed must have for
    /// EnsureChannelManager to accept it.
    /// </summary>
    public Vector2Int GetChannelCanvasSize(XDPaint.PaintManager albedoPm)
    {
        if (albedoPm == null || albedoPm.Material == null) return Vector2Int.zero;
        Texture source = albedoPm.Material.SourceTexture;
        if (source == null) return Vector2Int.zero;
        return new Vector2Int(source.width, source.height);
    }

    /// <summary>
    /// Returns the channel manager for albedoPm, creating it on first use as a hidden PaintManager
    /// on the same object and submesh. The channel list is padded with nulls to stay index-aligned
    /// with activePaintManagers. Returns null when the albedo manager is not ready, the memory
    /// checks refuse a blank canvas, or Init fails.
    /// </summary>
    public XDPaint.PaintManager EnsureChannelManager(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        // A seed passes to the engine as soon as it is given, before any check, so
        // ClearChannelManagers destroys it even if it ends up unused.
        if (seed != null)
            channelBlankTextures.Add(seed);
        if (ch == PaintChannel.Albedo) return albedoPm;
        if (albedoPm == null || !albedoPm.Initialized) return null;

        List<XDPaint.PaintManager> managers = ChannelManagers(ch);
        if (managers == null) return null;
        int index = activePaintManagers.IndexOf(albedoPm);
        if (index < 0) return null;
        while (managers.Count < activePaintManagers.Count)
            managers.Add(null);
        if (managers[index] != null) return managers[index];

        Renderer renderer = albedoPm.ObjectForPainting != null ? albedoPm.ObjectForPainting.GetComponent<Renderer>() : null;
        if (renderer == null) return null;
        Texture albedoCanvas = albedoPm.Material != null ? albedoPm.Material.SourceTexture : null;
        if (albedoCanvas == null) return null;

        // A seed must match the albedo canvas exactly; a 1024x1024 seed for a 2048x2048 canvas is
        // dropped for a blank one.
        if (seed != null && (seed.width != albedoCanvas.width || seed.height != albedoCanvas.height))
        {
            Debug.LogWarning("[PaintEngine] channel " + ch + " seed is " + seed.width + "x" + seed.height + " but the albedo canvas is " + albedoCanvas.width + "x" + albedoCanvas.height + " - refusing the seed and allocating blank.");
            seed = null;
        }

        Texture2D source;
        if (seed != null)
        {
            source = seed;
        }
        else
        {
            // Memory is checked only for blank canvases. The warning window covers the commit
            // check alone, and the GPU gate is asked only when that check passes.
            bool hasRoom = HasRoomForChannel(albedoCanvas.width, albedoCanvas.height);
            if (!hasRoom)
            {
                ulong reserve = (ulong)(channelReserveGb * 1024d * 1024d * 1024d);
                MemoryWarningWindow.Report(
                    "Not enough memory for the " + ch + " channel.",
                    "Did not add the " + ch + " channel to this part.",
                    (long)(lastChannelCostBytes + reserve),
                    (long)SystemMemoryInfo.availableCommitBytes,
                    "Need includes " + SystemMemoryInfo.Format(reserve) + " kept free so the app cannot crash. Close other programs or lower the canvas size.");
            }
            if (!hasRoom || (gpuGate != null && !gpuGate.HasRoomFor((long)lastChannelCostBytes, "the " + ch + " channel")))
            {
                Debug.LogWarning("[PaintEngine] skipping channel " + ch + " allocation (" + albedoCanvas.width + "x" + albedoCanvas.height + "): " + SystemMemoryInfo.Format(SystemMemoryInfo.availableCommitBytes) + " commit available, need " + SystemMemoryInfo.Format(lastChannelCostBytes) + " + reserve.");
                return null;
            }
            source = CreateChannelBlankTexture(albedoCanvas.width, albedoCanvas.height, ChannelBlankColor(ch));
            channelBlankTextures.Add(source);
        }

        // The channel's source material uses Unlit/Texture when available, otherwise a copy of the
        // albedo source material; it is hidden, not saved, and destroyed in ClearChannelManagers.
        Shader unlit = Shader.Find("Unlit/Texture");
        Material channelMaterial = unlit != null ? new Material(unlit) : new Material(albedoPm.Material.SourceMaterial);
        channelMaterial.name = "SMP_Channel_" + ch;
        channelMaterial.hideFlags = HideFlags.HideAndDontSave;
        string texProp = channelMaterial.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        channelMaterial.SetTexture(texProp, source);
        channelSourceMaterials.Add(channelMaterial);

        var channelPm = renderer.gameObject.AddComponent<XDPaint.PaintManager>();
        channelPm.ObjectForPainting = albedoPm.ObjectForPainting;
        channelPm.SubMesh = albedoPm.SubMesh;
        channelPm.CopySourceTextureToLayer = true;
        channelPm.Material.SourceMaterial = channelMaterial;
        channelPm.Material.ShaderTextureName = texProp;
        channelPm.SkipMeshRaycastData = albedoPm.SkipMeshRaycastData;

        // The renderer's material array is saved before Init and written back after, so the
        // visible slot keeps the albedo material while the channel manager paints in the
        // background.
        Material[] keptMaterials = renderer.sharedMaterials;
        channelPm.Init();
        renderer.sharedMaterials = keptMaterials;
        if (!channelPm.Initialized)
        {
            Destroy(channelPm);
            return null;
        }

        managers[index] = channelPm;
        // The base layer is named after where its pixels came from.
        if (channelPm.LayersController != null && channelPm.LayersController.Layers != null && channelPm.LayersController.Layers.Count > 0)
            channelPm.LayersController.Layers[0].Name = seed != null ? "Imported" : "Base";
        if (undoJournal != null)
            undoJournal.Register(channelPm);
        // The freshly filled canvas becomes the undo floor before its texture is bound to the
        // displayed material.
        EstablishUndoBaseline(channelPm);
        BindChannelTexture(albedoPm, ch);
        return channelPm;
    }

    /// <summary>
    /// Binds the channel's result render texture into the matching property of the displayed
    /// material and opens its gate. It fails when the material lacks either property, so it only
    /// succeeds on shaders that declare both.
    /// </summary>
    public bool BindChannelTexture(XDPaint.PaintManager albedoPm, PaintChannel ch)
    {
        if (ch == PaintChannel.Albedo) return false;
        XDPaint.PaintManager channelPm = ChannelManagerFor(albedoPm, ch);
        if (channelPm == null || !channelPm.Initialized) return false;
        Material mat = GetRendererMaterial(albedoPm);
        if (mat == null) return false;

        string texProp = ChannelTexProperty[(int)ch];
        string gateProp = ChannelGateProperty[(int)ch];
        if (!mat.HasProperty(texProp) || !mat.HasProperty(gateProp)) return false;

        ChannelRtMips.Ensure(channelPm);
        RenderTexture rt = channelPm.GetResultRenderTexture();
        if (rt == null) return false;
        mat.SetTexture(texProp, rt);
        mat.SetFloat(gateProp, 1f);
        return true;
    }

    /// <summary>
    /// Tries all six channels and returns how many were bound.
    /// </summary>
    public int RebindChannelTextures(XDPaint.PaintManager albedoPm)
    {
        int bound = 0;
        for (int ch = 1; ch < ChannelTexProperty.Length; ch++)
        {
            if (BindChannelTexture(albedoPm, (PaintChannel)ch))
                bound++;
        }
        return bound;
    }

    /// <summary>
    /// Clamped to 0..4 and stored, so materials switched to the PBR display later get the same
    /// value; returns how many materials have _NormalScale.
    /// </summary>
    public int SetNormalStrength(float value)
    {
        float v = Mathf.Clamp(value, 0f, 4f);
        normalStrength = v;
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            Material mat = GetRendererMaterial(activePaintManagers[i]);
            if (mat == null || !mat.HasProperty("_NormalScale")) continue;
            mat.SetFloat("_NormalScale", v);
            count++;
        }
        return count;
    }

    public int SetThreeIBL(bool on)
    {
        threeIBL = on;
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            Material mat = GetRendererMaterial(activePaintManagers[i]);
            if (mat == null || !mat.HasProperty("_ThreeIBL")) continue;
            mat.SetFloat("_ThreeIBL", on ? 1f : 0f);
            count++;
        }
        return count;
    }

    public int SetEnvReflections(float value)
    {
        float v = Mathf.Clamp01(value);
        envReflections = v;
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            Material mat = GetRendererMaterial(activePaintManagers[i]);
            if (mat == null || !mat.HasProperty("_EnvReflections")) continue;
            mat.SetFloat("_EnvReflections", v);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The fraction is clamped to 0..0.1 and scaled per part by its mesh's largest extent: fraction
    /// 0.05 on a mesh 2 units across gives _DisplaceScale 0.1.
    /// </summary>
    public int SetDisplacement(float fraction)
    {
        displaceFraction = Mathf.Clamp(fraction, 0f, 0.1f);
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = activePaintManagers[i];
            Material mat = GetRendererMaterial(pm);
            if (mat == null || !mat.HasProperty("_DisplaceScale")) continue;
            mat.SetFloat("_DisplaceScale", displaceFraction * LocalMeshSize(pm));
            count++;
        }
        return count;
    }

    /// <summary>
    /// Depth is clamped to 0..0.1 and the step count to 8..64 each time it is written.
    /// </summary>
    public int SetParallaxOcclusion(float depth)
    {
        pomDepth = Mathf.Clamp(depth, 0f, 0.1f);
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            Material mat = GetRendererMaterial(activePaintManagers[i]);
            if (mat == null || !mat.HasProperty("_POMDepth")) continue;
            mat.SetFloat("_POMDepth", pomDepth);
            mat.SetFloat("_POMSteps", Mathf.Clamp(pomSteps, 8f, 64f));
            count++;
        }
        return count;
    }

    /// <summary>
    /// Largest side of the mesh's local bounds, or 1 when there is no mesh or the bounds are nearly
    /// zero.
    /// </summary>
    private float LocalMeshSize(XDPaint.PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return 1f;
        Mesh mesh = null;
        MeshFilter meshFilter = pm.ObjectForPainting.GetComponent<MeshFilter>();
        if (meshFilter != null) mesh = meshFilter.sharedMesh;
        if (mesh == null)
        {
            SkinnedMeshRenderer skinned = pm.ObjectForPainting.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null) mesh = skinned.sharedMesh;
        }
        if (mesh == null) return 1f;
        Vector3 size = mesh.bounds.size;
        float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        return largest > 1e-06f ? largest : 1f;
    }

    /// <summary>
    /// Clamped to 0..8 and not stored, so only materials that already have the property change.
    /// </summary>
    public int SetBumpStrength(float value)
    {
        float v = Mathf.Clamp(value, 0f, 8f);
        int count = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            Material mat = GetRendererMaterial(activePaintManagers[i]);
            if (mat == null || !mat.HasProperty("_BumpStrength")) continue;
            mat.SetFloat("_BumpStrength", v);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Estimates width*height*4*channelCostMultiplier bytes and, when the guard is on and the
    /// platform reports a hard commit limit, wants available commit above cost plus reserve.
    /// Unsupported platforms and soft limits always pass.
    /// </summary>
    public bool HasRoomForChannel(int width, int height)
    {
        lastChannelCostBytes = (ulong)((double)width * height * 4d * channelCostMultiplier);
        if (!channelMemoryGuard) return true;
        SystemMemoryInfo.Refresh();
        if (!SystemMemoryInfo.supported || !SystemMemoryInfo.commitIsHardLimit) return true;
        ulong reserve = (ulong)(channelReserveGb * 1024d * 1024d * 1024d);
        bool hasRoom = SystemMemoryInfo.availableCommitBytes > lastChannelCostBytes + reserve;
        if (!hasRoom)
            channelAllocationsRefused++;
        return hasRoom;
    }

    /// <summary>
    /// Sum of source texture pixels over initialized albedo managers, or of just one when
    /// positional is 0 or more.
    /// </summary>
    public double CanvasPixels(int positional)
    {
        double pixels = 0d;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            if (positional >= 0 && i != positional) continue;
            XDPaint.PaintManager pm = activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.Material == null) continue;
            Texture source = pm.Material.SourceTexture;
            if (source != null)
                pixels += (double)source.width * source.height;
        }
        return pixels;
    }

    /// <summary>
    /// No gate means room; positional -1 prices a new layer on every canvas.
    /// </summary>
    public bool HasRoomForNewLayer(int positional, string what)
    {
        if (gpuGate == null) return true;
        long cost = (long)(CanvasPixels(positional) * 4d * layerCostMultiplier);
        return gpuGate.HasRoomFor(cost, what);
    }

    /// <summary>
    /// Linear (the last constructor argument), RGBA32, hidden and not saved; filled with the
    /// channel's blank color converted to bytes.
    /// </summary>
    private Texture2D CreateChannelBlankTexture(int width, int height, Color fill)
    {
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { hideFlags = HideFlags.HideAndDontSave };
        FillAndSeal(tex, fill);
        return tex;
    }

    /// <summary>
    /// Disposes every channel manager first, then destroys their source materials and textures.
    /// </summary>
    private void ClearChannelManagers()
    {
        DisposeManagerList(normalManagers);
        DisposeManagerList(metallicManagers);
        DisposeManagerList(roughManagers);
        DisposeManagerList(aoManagers);
        DisposeManagerList(heightManagers);
        DisposeManagerList(emissiveManagers);

        for (int i = 0; i < channelSourceMaterials.Count; i++)
        {
            if (channelSourceMaterials[i] != null) Destroy(channelSourceMaterials[i]);
        }
        channelSourceMaterials.Clear();

        for (int i = 0; i < channelBlankTextures.Count; i++)
        {
            if (channelBlankTextures[i] != null) Destroy(channelBlankTextures[i]);
        }
        channelBlankTextures.Clear();
    }

    /// <summary>
    /// Keeps the renderer's material array across DoDispose and writes it back, so disposing a
    /// hidden channel manager leaves the albedo display as it was.
    /// </summary>
    private void DisposeManagerList(List<XDPaint.PaintManager> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            XDPaint.PaintManager pm = list[i];
            if (pm == null) continue;
            if (undoJournal != null)
                undoJournal.Unregister(pm);
            Renderer renderer = pm.GetComponent<Renderer>();
            Material[] keptMaterials = renderer != null ? renderer.sharedMaterials : null;
            pm.DoDispose();
            if (renderer != null && keptMaterials != null)
                renderer.sharedMaterials = keptMaterials;
            Destroy(pm);
        }
        list.Clear();
    }

    /// <summary>
    /// The flag is stored before the shader check, and OnPaintManagerInitialized reads it for
    /// managers created later. On enable each albedo material is switched and its existing channel
    /// textures are bound again; returns how many materials changed shader.
    /// </summary>
    public int SetSmpPbrDisplay(bool enabled)
    {
        useSmpPbrDisplay = enabled;
        if (enabled && smpPbrShader == null && Shader.Find("SMP/PBR") == null)
        {
            Debug.LogWarning("[PaintEngine] SMP/PBR shader not found - the PBR display cannot be turned on.");
            return 0;
        }
        int changed = 0;
        for (int i = 0; i < activePaintManagers.Count; i++)
        {
            if (ApplySmpPbrToPaintManager(activePaintManagers[i], enabled))
                changed++;
            if (enabled)
                RebindChannelTextures(activePaintManagers[i]);
        }
        OnSmpPbrDisplayChanged?.Invoke();
        return changed;
    }

    /// <summary>
    /// Switches one displayed material between its own shader and the PBR display shader, carrying
    /// metallic and smoothness over as base values and back. Returns true only when the shader
    /// actually changed.
    /// </summary>
    public bool ApplySmpPbrToPaintManager(XDPaint.PaintManager pm, bool enabled)
    {
        Material mat = GetRendererMaterial(pm);
        if (mat == null) return false;

        if (enabled)
        {
            Shader pbr = smpPbrShader != null ? smpPbrShader : Shader.Find("SMP/PBR");
            if (pbr == null) return false;
            // Already on the PBR shader: nothing is swapped, and when no shader was recorded URP
            // Lit is recorded as the way back.
            if (mat.shader == pbr)
            {
                if (!preSmpPbrShaders.ContainsKey(pm))
                {
                    Shader lit = Shader.Find("Universal Render Pipeline/Lit");
                    if (lit != null) preSmpPbrShaders[pm] = lit;
                }
                return false;
            }

            // Values are read before the shader swap, while the material's own shader still
            // defines these properties.
            float metallic = mat.HasProperty("_Metallic") ? mat.GetFloat("_Metallic") : 0f;
            float smoothness = mat.HasProperty("_Smoothness") ? mat.GetFloat("_Smoothness") : 0f;
            Texture sourceNormal = smpPbrCarrySourceNormal && mat.HasProperty("_BumpMap") ? mat.GetTexture("_BumpMap") : null;

            // An existing record is kept, so repeated enables remember the shader from before the
            // first swap.
            if (!preSmpPbrShaders.ContainsKey(pm))
                preSmpPbrShaders[pm] = mat.shader;
            if (mat.IsKeywordEnabled("_SPECULAR_SETUP"))
                preSmpPbrSpecularSetup.Add(pm);
            else
                preSmpPbrSpecularSetup.Remove(pm);
            if (mat.IsKeywordEnabled("_ENVIRONMENTREFLECTIONS_OFF") || mat.IsKeywordEnabled("_GLOSSYREFLECTIONS_OFF"))
                preSmpPbrEnvReflectionsOff.Add(pm);
            else
                preSmpPbrEnvReflectionsOff.Remove(pm);

            // Base values example: smoothness 0.3 becomes _RoughBase 0.7, and metallic is clamped
            // to 0..1. AO base 1 and height base 0.5 match the channels' neutral colors.
            mat.shader = pbr;
            mat.SetFloat("_HasAlbedo", mat.GetTexture("_BaseMap") != null ? 1f : 0f);
            mat.SetColor("_AlbedoBase", new Color(0.5f, 0.5f, 0.5f, 1f));
            mat.SetFloat("_MetallicBase", Mathf.Clamp01(metallic));
            mat.SetFloat("_RoughBase", Mathf.Clamp01(1f - smoothness));
            mat.SetFloat("_AOBase", 1f);
            mat.SetFloat("_HeightBase", 0.5f);
            // Only a zero or negative bump strength is raised to 1; a positive value set earlier
            // is kept.
            if (mat.HasProperty("_BumpStrength") && mat.GetFloat("_BumpStrength") <= 0f)
                mat.SetFloat("_BumpStrength", 1f);
            if (mat.HasProperty("_NormalScale"))
                mat.SetFloat("_NormalScale", Mathf.Clamp(normalStrength, 0f, 4f));
            if (mat.HasProperty("_EnvReflections"))
                mat.SetFloat("_EnvReflections", Mathf.Clamp01(envReflections));
            if (mat.HasProperty("_ThreeIBL"))
                mat.SetFloat("_ThreeIBL", threeIBL ? 1f : 0f);
            if (mat.HasProperty("_DisplaceScale"))
                mat.SetFloat("_DisplaceScale", displaceFraction * LocalMeshSize(pm));
            if (mat.HasProperty("_POMDepth"))
            {
                mat.SetFloat("_POMDepth", pomDepth);
                mat.SetFloat("_POMSteps", Mathf.Clamp(pomSteps, 8f, 64f));
            }
            // Without a carried source normal the normal gate stays off until a painted normal
            // channel is bound.
            if (sourceNormal != null)
            {
                mat.SetTexture("_BumpMapTex", sourceNormal);
                mat.SetFloat("_HasNormal", 1f);
            }
            else
            {
                mat.SetFloat("_HasNormal", 0f);
            }
            return true;
        }

        // A recorded invisible-submesh shader is dropped rather than restored to.
        if (preSmpPbrShaders.TryGetValue(pm, out Shader recorded) && recorded != null && recorded.name == "JalnoNor/InvisibleSubmesh")
            preSmpPbrShaders.Remove(pm);

        // With no usable record, restoring happens only if the material is on the PBR shader now,
        // and it goes to URP Lit.
        if (!preSmpPbrShaders.TryGetValue(pm, out Shader restore) || restore == null)
        {
            Shader pbr = smpPbrShader != null ? smpPbrShader : Shader.Find("SMP/PBR");
            if (pbr == null || mat.shader != pbr) return false;
            restore = Shader.Find("Universal Render Pipeline/Lit");
            if (restore == null) return false;
            string partName = pm != null && pm.ObjectForPainting != null ? pm.ObjectForPainting.name : "submesh";
            Debug.LogWarning("[PaintEngine] " + partName + ": no pre-PBR shader on record, restoring URP Lit. The record was orphaned - something replaced this submesh's material after the swap.");
        }
        if (mat.shader == restore) return false;

        // Example: _RoughBase 0.7 restores _Smoothness 0.3; materials that used the specular setup
        // get 0 for metallic and smoothness instead.
        float metallicBase = mat.HasProperty("_MetallicBase") ? mat.GetFloat("_MetallicBase") : 0f;
        float roughBase = mat.HasProperty("_RoughBase") ? mat.GetFloat("_RoughBase") : 0.5f;
        bool specularSetup = preSmpPbrSpecularSetup.Contains(pm);
        mat.shader = restore;
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", specularSetup ? 0f : metallicBase);
        if (mat.HasProperty("_Smoothness"))
            mat.SetFloat("_Smoothness", specularSetup ? 0f : Mathf.Clamp01(1f - roughBase));

        // Reflections turned off before the swap are turned off again, for whichever of the two
        // reflection properties the restored shader has.
        if (preSmpPbrEnvReflectionsOff.Contains(pm))
        {
            if (mat.HasProperty("_EnvironmentReflections"))
            {
                mat.SetFloat("_EnvironmentReflections", 0f);
                mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            if (mat.HasProperty("_GlossyReflections"))
            {
                mat.SetFloat("_GlossyReflections", 0f);
                mat.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            }
        }
        // The specular workflow is put back with a black specular color.
        if (preSmpPbrSpecularSetup.Contains(pm) && mat.HasProperty("_WorkflowMode"))
        {
            mat.SetFloat("_WorkflowMode", 0f);
            mat.EnableKeyword("_SPECULAR_SETUP");
            if (mat.HasProperty("_SpecColor"))
                mat.SetColor("_SpecColor", Color.black);
        }
        return true;
    }

    public bool HasSmpPbrRestoreRecord(XDPaint.PaintManager pm)
    {
        if (pm == null) return false;
        return preSmpPbrShaders.TryGetValue(pm, out Shader shader) && shader != null;
    }

    /// <summary>
    /// When the visibility controller returns a material for the manager, that one is used instead
    /// of the renderer's slot; otherwise the slot at the manager's submesh index, or null when that
    /// index is out of range.
    /// </summary>
    public Material GetRendererMaterial(XDPaint.PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer renderer = pm.ObjectForPainting.GetComponent<Renderer>();
        if (renderer == null) return null;
        if (submeshVisibility != null)
        {
            Material real = submeshVisibility.RealMaterialFor(pm);
            if (real != null) return real;
        }
        Material[] mats = renderer.sharedMaterials;
        int sub = pm.SubMesh;
        if (sub < 0 || sub >= mats.Length) return null;
        return mats[sub];
    }

    /// <summary>
    /// Same lookup as GetRendererMaterial.
    /// </summary>
    public Material GetDisplayMaterial(XDPaint.PaintManager pm)
    {
        return GetRendererMaterial(pm);
    }
}
