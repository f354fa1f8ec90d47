/*
 * Builds a grid of clickable tiles from the regions held in a LiveRegionsStore and rebuilds the
 * whole grid each time the store raises OnChanged. Each tile draws its region's polygon as a
 * thumbnail through generateVisualContent. Solid and gradient regions are filled with a colour,
 * and pattern regions with an overlay image use that image as the tile background. A plain click
 * selects the region fill tool and passes a clone of the region to RegionFillController, while
 * alt-click or the x button removes the region from the store. Initialize must run first, because
 * Rebuild does nothing until the grid element has been found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Library rail of LIVE FILL REGIONS. Tiles show the region outline + its fill; each click
/// DROPS that re-editable region onto the model as a new adjustable effect (RegionFillController.RestoreLiveRegion),
/// x (or alt-click) removes. Backed by LiveRegionsStore.</summary>
public class LiveRegionsPanel : MonoBehaviour
{
    public LiveRegionsStore store;
    public RegionFillController regionFill;
    public ToolsPanel toolsPanel;        // switch to the region fill tool on re-open
    public UIThemeController theme;

    private VisualElement grid;
    private Label emptyLabel;

    /// <summary>
    /// Finds the grid and the empty-note by name in the document; if no "live-regions-library"
    /// element exists, every Rebuild returns early.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var root = doc.rootVisualElement;
        grid = root.Q<VisualElement>("live-regions-library");
        emptyLabel = root.Q<Label>("live-regions-empty");
        if (store != null) store.OnChanged += Rebuild;
        Rebuild();
    }

    private void OnDestroy()
    {
        // Unsubscribes so the store stops calling Rebuild on this panel once it is destroyed.
        if (store != null) store.OnChanged -= Rebuild;
    }

    public void Rebuild()
    {
        if (grid == null) return;
        // Drops every tile and recreates one per stored region, so tiles always mirror the current
        // store contents and order.
        grid.Clear();
        int n = store != null ? store.Count : 0;
        // the empty-note is only shown when nothing has been saved
        if (emptyLabel != null) emptyLabel.style.display = (n == 0) ? DisplayStyle.Flex : DisplayStyle.None;
        if (store == null) return;

        foreach (var d in store.items)
        {
            if (d == null) continue;
            // Each click and draw closure holds its own region reference.
            var captured = d;
            var tile = new VisualElement();
            tile.AddToClassList("lib-tile");
            tile.tooltip = d.name + " - click to re-open";
            if (d.fillType == (int)RegionFillType.Pattern && d.overlayImage != null)
                tile.style.backgroundImage = new StyleBackground(d.overlayImage);

            var vec = new VisualElement { pickingMode = PickingMode.Ignore };
            vec.style.position = Position.Absolute;
            vec.style.left = 0; vec.style.top = 0; vec.style.right = 0; vec.style.bottom = 0;
            // The thumbnail is painted whenever this overlay element regenerates its visual
            // content, using the captured region.
            vec.generateVisualContent += (MeshGenerationContext ctx) => DrawThumb(ctx, captured);
            tile.Add(vec);

            var cap = new Label(d.name) { pickingMode = PickingMode.Ignore };
            cap.style.position = Position.Absolute;
            cap.style.left = 2; cap.style.right = 2; cap.style.bottom = 1;
            cap.style.fontSize = 8; cap.style.unityTextAlign = TextAnchor.LowerCenter;
            cap.style.color = new Color(1f, 1f, 1f, 0.9f);
            tile.Add(cap);

            tile.RegisterCallback((ClickEvent evt) =>
            {
                if (evt.altKey) { if (store != null) store.Remove(captured); return; }   // alt-click removes
                Restore(captured);
            });

            var rm = new Button { text = "x" };
            rm.AddToClassList("lib-tile-remove");
            // Stopping propagation keeps this click from also reaching the tile handler, which
            // would restore the region being removed.
            rm.RegisterCallback((ClickEvent evt) => { evt.StopPropagation(); if (store != null) store.Remove(captured); });
            tile.Add(rm);

            grid.Add(tile);
        }
    }

    void Restore(LiveRegionData d)
    {
        if (toolsPanel != null) toolsPanel.SelectRegionFill();
        if (regionFill != null) regionFill.RestoreLiveRegion(d.Clone());
    }

    private void DrawThumb(MeshGenerationContext ctx, LiveRegionData d)
    {
        // Polygons with fewer than three points have no area, and tiles under 4 px leave no room
        // after the margins.
        if (d == null || d.points == null || d.points.Count < 3) return;
        Rect r = ctx.visualElement.contentRect;
        if (r.width < 4 || r.height < 4) return;

        // bounds of the polygon in UV space -> fit it into the tile, keeping aspect
        float minX = 1e9f, minY = 1e9f, maxX = -1e9f, maxY = -1e9f;
        for (int i = 0; i < d.points.Count; i++)
        {
            minX = Mathf.Min(minX, d.points[i].x); maxX = Mathf.Max(maxX, d.points[i].x);
            minY = Mathf.Min(minY, d.points[i].y); maxY = Mathf.Max(maxY, d.points[i].y);
        }
        // The 0.001 floor avoids dividing by zero for flat polygons. Example: x spans 0.2–0.6 (pw
        // 0.4), y spans 0.1–0.3 (ph 0.2), and the tile is 64×48. Then aw=56, ah=40,
        // s=min(140,200)=140, the drawing is 56×28, and offY = r.y+4+6.
        float pw = Mathf.Max(0.001f, maxX - minX), ph = Mathf.Max(0.001f, maxY - minY);
        float margin = 4f;
        float aw = r.width - margin * 2f, ah = r.height - margin * 2f;
        float s = Mathf.Min(aw / pw, ah / ph);
        float offX = r.x + margin + (aw - pw * s) * 0.5f;
        float offY = r.y + margin + (ah - ph * s) * 0.5f;

        var p2 = ctx.painter2D;
        if (d.fillType != (int)RegionFillType.Pattern || d.overlayImage == null)  // pattern tile art comes from the CSS background
        {
            // A gradient is shown as its midpoint colour, and the alpha is forced to 0.85 whatever
            // the source colour's alpha is.
            Color fill = d.fillType == (int)RegionFillType.Gradient ? Color.Lerp(d.gradStart, d.gradEnd, 0.5f) : d.solidColor;
            fill.a = 0.85f;
            p2.fillColor = fill;
            p2.BeginPath();
            p2.MoveTo(MapPt(d.points[0], minX, maxY, s, offX, offY));
            for (int i = 1; i < d.points.Count; i++) p2.LineTo(MapPt(d.points[i], minX, maxY, s, offX, offY));
            p2.ClosePath();
            p2.Fill();
        }
        // The outline is always stroked, including over pattern backgrounds.
        p2.strokeColor = new Color(1f, 1f, 1f, 0.6f);
        p2.lineWidth = 1f;
        p2.BeginPath();
        p2.MoveTo(MapPt(d.points[0], minX, maxY, s, offX, offY));
        for (int i = 1; i < d.points.Count; i++) p2.LineTo(MapPt(d.points[i], minX, maxY, s, offX, offY));
        p2.ClosePath();
        p2.Stroke();
    }

    // UV -> tile pixels (V up, flipped to screen-down)
    static Vector2 MapPt(Vector2 q, float minX, float maxY, float s, float offX, float offY)
    {
        // The highest V lands on offY, the tile top. Example: q.y = maxY gives offY + 0.
        return new Vector2(offX + (q.x - minX) * s, offY + (maxY - q.y) * s);
    }
}
