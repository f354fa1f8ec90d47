/*
 * Builds a one-line-per-section diagnostic report on stroke, channel and memory state each time
 * Space is pressed, then logs it and keeps it in lastReport. Update filters the key press, Run
 * resets the shared builder and wraps Body so an exception still yields a logged report, and Body
 * appends sections in a fixed order. Body stops early when the engine is missing, when there is no
 * camera or mouse, or when the cursor hits nothing. Otherwise it resolves the paint manager under
 * the cursor and reports its channels. When tryAllocation is set, it ends with a real
 * EnsureChannelManager call for Metallic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class PbrStrokeGateProbe : MonoBehaviour
{
    public PaintEngine paintEngine;
    public DecalBrushController brush;
    public PlainStrokeChannels plainStroke;
    public ChannelWriteMask writeMask;
    public PbrPaintMode pbrMode;
    public SubmeshSelectionController submeshSelection;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public RibbonPathTool trackTool;

    public bool probeEnabled = true;
    public bool tryAllocation = true;

    public string lastReport = "";

    /// <summary>
    /// One builder is shared by every run; Run empties it by setting Length to zero, so each report
    /// starts clean without a new allocation.
    /// </summary>
    private readonly StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Reused across runs as the output list for FanOutChannels; the report prints whatever it
    /// holds after that call returns.
    /// </summary>
    private readonly List<PaintChannel> scratch = new List<PaintChannel>();

    private void Update()
    {
        if (!probeEnabled)
            return;

        var kb = Keyboard.current;
        if (kb == null || !kb.spaceKey.wasPressedThisFrame)
            return;
        // A Space typed into a text field belongs to the field, so the probe stays quiet while one
        // has focus.
        if (IsTextInputFocused())
            return;

        // The lookup repeats on each press while nothing is found. While the ribbon tool is
        // active, Space is left to it.
        if (trackTool == null)
            trackTool = FindObjectOfType<RibbonPathTool>();
        if (trackTool != null && trackTool.active)
            return;

        Run();
    }

    public void Run()
    {
        sb.Length = 0;
        sb.Append("[PbrGate] ");
        // Catching here keeps everything appended before the failure, so the logged report shows
        // how far Body got, followed by the exception and its stack.
        try
        {
            Body();
        }
        catch (Exception ex)
        {
            sb.Append("\nEXCEPTION " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }

        lastReport = sb.ToString();
        Debug.Log(lastReport);
    }

    private void Body()
    {
        // Only null fields are filled, so references assigned in the inspector win over scene
        // lookups.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (brush == null) brush = FindObjectOfType<DecalBrushController>();
        if (plainStroke == null) plainStroke = FindObjectOfType<PlainStrokeChannels>();
        if (writeMask == null) writeMask = FindObjectOfType<ChannelWriteMask>();
        if (pbrMode == null) pbrMode = FindObjectOfType<PbrPaintMode>();
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>();
        if (viewCamera == null) viewCamera = Camera.main;

        sb.Append("pbrMode.on=" + (pbrMode != null ? pbrMode.on.ToString() : "null"));
        sb.Append(" colorOnly=" + (plainStroke != null ? plainStroke.colorOnly.ToString() : "null"));
        sb.Append(" plainStroke.writeMask=" + (plainStroke != null && plainStroke.writeMask != null ? "set" : "NULL"));
        sb.Append(" plainStroke.pbrMode=" + (plainStroke != null && plainStroke.pbrMode != null ? "set" : "NULL"));
        sb.Append(" plainStroke.engine=" + (plainStroke != null && plainStroke.paintEngine != null ? "set" : "NULL"));

        if (writeMask != null)
        {
            sb.Append("\n chips:");
            // A fixed order keeps the chip line comparable between reports.
            var order = new[]
            {
                PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
                PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
            };
            for (int i = 0; i < order.Length; i++)
                sb.Append(" " + order[i] + "=" + (writeMask.IsWriting(order[i]) ? "1" : "0"));
            sb.Append(" albedoSuppressed=" + writeMask.AlbedoSuppressed());
        }
        else
        {
            sb.Append("\n chips: writeMask null");
        }

        if (plainStroke != null)
        {
            sb.Append(" willFanOut=" + plainStroke.WillFanOut());
        }

        if (brush != null)
        {
            sb.Append("\n brush: enabled=" + brush.enabled
                + " erase=" + brush.eraseMode
                + " plainStrokeWired=" + (brush.plainStroke != null)
                + " sameplainStroke=" + (brush.plainStroke == plainStroke)
                + " material=" + (brush.materialBrush != null && brush.materialBrush.IsActive)
                + " wear=" + (brush.wearTool != null && brush.wearTool.IsActive)
                + " bump=" + (brush.bumpTool != null && brush.bumpTool.IsActive)
                + " edgeNormal=" + (brush.edgeNormalTool != null && brush.edgeNormalTool.IsActive)
                + " maskEdit=" + (brush.paintMask != null && brush.paintMask.maskEditMode)
                + " stickToSurface=" + brush.stickToSurface
                + " strokeBuffer=" + brush.useStrokeBuffer);
            sb.Append("\n since start: fanOutEntered=" + brush.fanOutPlainEntered
                + " fanOutAsked=" + brush.fanOutPlainAsked
                + " lastChannelCount=" + brush.lastFanOutPlainCount
                + " allocFailed=" + brush.fanOutPlainAllocFailed);
        }
        else
        {
            sb.Append("\n brush: DecalBrushController not found");
        }

        // Every later section reads from the engine, so the report ends here without it.
        if (paintEngine == null)
        {
            sb.Append("\n paintEngine null");
            return;
        }

        SystemMemoryInfo.Refresh();
        sb.Append("\n memory: guard=" + paintEngine.channelMemoryGuard
            + " supported=" + SystemMemoryInfo.supported
            + " hardLimit=" + SystemMemoryInfo.commitIsHardLimit
            + " commitAvail=" + SystemMemoryInfo.Format(SystemMemoryInfo.availableCommitBytes)
            + " reserveGb=" + paintEngine.channelReserveGb
            + " refusedSoFar=" + paintEngine.channelAllocationsRefused);

        int count = paintEngine.activePaintManagers.Count;

        // Counts parts for which PartCarriesPbr is true; with no plainStroke the count stays 0.
        int withPbr = 0;
        for (int i = 0; i < count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm != null && plainStroke != null && plainStroke.PartCarriesPbr(pm))
                withPbr++;
        }

        sb.Append("\n model: paintableParts=" + count
            + " partsWithAnyChannel=" + withPbr
            + " onDemand=" + paintEngine.onDemandEnabled
            + " selectedIndex=" + (submeshSelection != null ? submeshSelection.SelectedIndex.ToString() : "null"));

        ListLens();

        if (viewCamera == null || Mouse.current == null)
        {
            sb.Append("\n no camera / mouse");
            return;
        }

        // The ray follows the cursor at the moment of the press, so the hit section describes
        // whatever part lies under the mouse.
        Ray ray = viewCamera.ScreenPointToRay(Mouse.current.position.ReadValue());
        RaycastHit hit;
        bool did = paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit);
        if (!did || hit.collider == null)
        {
            sb.Append("\n HIT none (keep the mouse on the part you painted when you press SPACE)");
            return;
        }

        Mesh mesh = PaintGate.HitMesh(hit);
        // The triangle index is turned into a submesh index; when no mesh is found it falls back
        // to submesh 0.
        int sub = mesh != null ? PaintGate.SubmeshOf(mesh, hit.triangleIndex) : 0;

        XDPaint.PaintManager pm2 = null;
        // Prefers the manager on the hit object whose SubMesh matches the hit; failing that, it
        // keeps the first manager found on that object. Example: managers for sub 0 and sub 2 with
        // a hit on sub 1 give the sub 0 manager.
        for (int i = 0; i < count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || pm.gameObject != hit.collider.gameObject)
                continue;
            if (pm.SubMesh == sub)
            {
                pm2 = pm;
                break;
            }
            if (pm2 == null)
                pm2 = pm;
        }

        sb.Append("\n HIT go='" + hit.collider.gameObject.name + "' sub=" + sub);
        if (pm2 == null)
        {
            sb.Append(" NO PAINT MANAGER");
            return;
        }

        int pmIdx = paintEngine.activePaintManagers.IndexOf(pm2);
        sb.Append(" pmIndex=" + pmIdx + " pmSub=" + pm2.SubMesh + " initialized=" + pm2.Initialized);

        Texture tex = pm2.Material != null ? pm2.Material.SourceTexture : null;
        sb.Append(" sourceTex=" + (tex != null ? tex.width + "x" + tex.height : "NULL"));

        Renderer rend = (pm2.ObjectForPainting != null) ? pm2.ObjectForPainting.GetComponent<Renderer>() : null;
        sb.Append(" renderer=" + (rend != null ? "ok" : "NULL"));

        if (tex != null)
        {
            // The room check needs the source texture's dimensions, so it runs only when a texture
            // exists.
            bool fits = paintEngine.HasRoomForChannel(tex.width, tex.height);
            sb.Append(" hasRoom=" + fits + " cost=" + SystemMemoryInfo.Format(paintEngine.lastChannelCostBytes));
        }

        if (plainStroke != null)
        {
            sb.Append("\n   partCarriesPbr=" + plainStroke.PartCarriesPbr(pm2));
            plainStroke.FanOutChannels(pm2, scratch);
            sb.Append(" fanOutWouldAsk=[");
            for (int i = 0; i < scratch.Count; i++)
                sb.Append((i > 0 ? "," : "") + scratch[i]);
            sb.Append("]");
        }

        sb.Append("\n   allocated:");
        // In each entry, "-" means the engine has no manager for that channel, and "uninit" means
        // a manager exists but reports Initialized false.
        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
        {
            var ch = PlainStrokeChannels.CoverChannels[i];
            var m = paintEngine.ChannelManagerFor(pm2, ch);
            sb.Append(" " + ch + "=" + (m == null ? "-" : (m.Initialized ? "Y" : "uninit")));
        }

        if (tryAllocation)
        {
            // Both values are taken before the call so the line can show whether a Metallic
            // manager already existed, and whether the engine's refusal counter rose during this
            // call.
            var before = paintEngine.ChannelManagerFor(pm2, PaintChannel.Metallic);
            int refBefore = paintEngine.channelAllocationsRefused;
            var after = paintEngine.EnsureChannelManager(pm2, PaintChannel.Metallic);
            sb.Append("\n   TRY EnsureChannelManager(Metallic): hadBefore=" + (before != null)
                + " result=" + (after == null ? "NULL" : (after.Initialized ? "OK" : "uninit"))
                + " memRefused=" + (paintEngine.channelAllocationsRefused > refBefore));
        }
    }

    private void ListLens()
    {
        // The albedo figure is the active paint manager count, given as the baseline each channel
        // list is compared with.
        sb.Append("\n listLens: albedo=" + paintEngine.activePaintManagers.Count);
        for (int i = 0; i < PlainStrokeChannels.CoverChannels.Length; i++)
        {
            var ch = PlainStrokeChannels.CoverChannels[i];
            var list = paintEngine.ChannelManagers(ch);
            int live = 0;
            if (list != null)
            {
                // Null slots count toward the list length but not toward live, so "5(3 live)"
                // means two of the five entries are empty.
                for (int j = 0; j < list.Count; j++)
                    if (list[j] != null)
                        live++;
            }
            sb.Append(" " + ch + "=" + (list != null ? list.Count + "(" + live + " live)" : "null"));
        }
    }

    private bool IsTextInputFocused()
    {
        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        var focus = uiDocument.rootVisualElement.focusController;
        if (focus == null)
            return false;

        // Walks from the focused element up through its parents, so focus on an inner element of a
        // TextField still counts as text input.
        for (var ve = focus.focusedElement as VisualElement; ve != null; ve = ve.parent)
        {
            if (ve is TextField)
                return true;
        }
        return false;
    }
}
