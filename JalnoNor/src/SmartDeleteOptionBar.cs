using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// ---------------------------------------------------------------------------------------------
// SmartDeleteOptionBar.cs - Smart Delete's black option panel.
// ---------------------------------------------------------------------------------------------
// Smart Delete needs more numbers than a soft eraser does - Size, Visible/Layer, All Maps/Color,
// Feather, the patch size and the reach - so they live in a panel of their own: built on FIRST
// USE, the instant SetVisible(true) is called, and shown only while the tool is active.
//
// Value changes call SmartDeleteController.SaveOptions, which persists the settings.
// ---------------------------------------------------------------------------------------------


/// <summary>
/// Smart Delete's black option panel: a row of chips and switches built on first use with a
/// PopupChipBar and two SegmentedControls.
/// </summary>
public class SmartDeleteOptionBar : MonoBehaviour
{
   public UIDocument uiDocument;
   public UIThemeController theme;
   public SmartDeleteController tool;
   public DecalSettings decalSettings;
   public PaintEngine paintEngine;

   VisualElement barRoot;      // the row that holds the panel
   VisualElement panel;        // the black rounded box
   PopupChipBar chipBar;
   SegmentedControl sampleSeg, mapsSeg;

   // The Size chip's range.
   public float sizeMin = 0.001f, sizeMax = 1f;

   const string SampleVisible = "visible", SampleLayer = "layer";
   const string MapsAll = "all", MapsColor = "color";

   /// <summary>Show or hide the panel; showing builds the bar first, so the very first show
   /// works.</summary>
   public void SetVisible(bool on)
   {
      // The bar is built lazily here, so the first show both builds and displays it.
      if (on) EnsureBar();
      if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
      if (!on)
      {
         // Hiding closes any open chip popup so it does not linger without its bar.
         if (chipBar != null) chipBar.ClosePopup();
         return;
      }
      // Switches may have changed on the tool while hidden, so they are re-read on every show.
      SyncFromTool();
      if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
   }

   /// <summary>Re-read the two switches from the tool. A still-unbuilt bar has nothing to sync;
   /// the first build reads the tool directly.</summary>
   public void SyncFromTool()
   {
      if (tool == null) return;
      if (sampleSeg != null) sampleSeg.SetValue(tool.sampleVisible ? SampleVisible : SampleLayer);
      if (mapsSeg != null) mapsSeg.SetValue(tool.fillChannels ? MapsAll : MapsColor);
   }

   // Tick the chip bar every frame while the bar is shown.
   void Update()
   {
      // Ticked only while displayed, so hidden chips do no work.
      if (chipBar != null && barRoot != null && barRoot.style.display == DisplayStyle.Flex) chipBar.Tick(barRoot);
   }

   void EnsureBar()
   {
      if (barRoot != null) return;
      if (uiDocument == null || uiDocument.rootVisualElement == null) return;
      if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

      VisualElement doc = uiDocument.rootVisualElement;

      // Falls back through the preferred containers to the document root, so the bar always has a
      // host.
      VisualElement host = doc.Q("central-tool-settings") ?? doc.Q("viewport-overlay") ?? doc.Q("app") ?? doc;

      barRoot = new VisualElement();
      barRoot.name = "smartdelete-options";
      // The full-width row ignores picking so its empty sides let clicks through to the viewport;
      // the panel inside stays pickable.
      barRoot.pickingMode = PickingMode.Ignore;
      barRoot.style.flexDirection = FlexDirection.Row;
      barRoot.style.justifyContent = Justify.Center;
      barRoot.style.alignItems = Align.Center;

      // The black rounded box with a faint white border; only the option row lives inside it.
      panel = new VisualElement();
      panel.style.paddingLeft = 8f; panel.style.paddingRight = 8f;
      panel.style.paddingTop = 5f; panel.style.paddingBottom = 5f;
      panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
      panel.style.borderTopLeftRadius = 10f; panel.style.borderTopRightRadius = 10f;
      panel.style.borderBottomLeftRadius = 10f; panel.style.borderBottomRightRadius = 10f;
      Color panelBorder = new Color(1f, 1f, 1f, 0.14f);
      panel.style.borderTopWidth = 1f; panel.style.borderBottomWidth = 1f;
      panel.style.borderLeftWidth = 1f; panel.style.borderRightWidth = 1f;
      panel.style.borderTopColor = panelBorder; panel.style.borderBottomColor = panelBorder;
      panel.style.borderLeftColor = panelBorder; panel.style.borderRightColor = panelBorder;

      panel.style.flexDirection = FlexDirection.Row;
      panel.style.alignItems = Align.Center;
      // A fixed height, so changing labels never resize the bar.
      panel.style.height = 48f;

      // Size first, then the Visible/Layer and All Maps switches, then Feather, Patch and Reach.
      chipBar = new PopupChipBar(uiDocument, theme);
      chipBar.chipWidth = 132f;
      chipBar.useValueBar = true;
      chipBar.compactChip = true;
      panel.Add(chipBar.BuildChip("Size", sizeMin, sizeMax,
                                    () => decalSettings != null ? decalSettings.radius : 0.25f,
                                    ApplySize, v => v.ToString("0.000"),
                                    "Size: the brush radius, in world units - the same Size the other brushes use. " +
                                    "Brush a little past the edge of what you want gone; the fill copies from outside " +
                                    "what you brushed."));

      panel.Add(MakeDivider());

      // Visible = what you SEE flattened (the original is untouched under the fill);
      // Layer = the ACTIVE layer alone - clean up a paint/decal layer over other art.
      sampleSeg = new SegmentedControl(theme);
      sampleSeg.autoWidth = true;
      sampleSeg.onChange = OnSampleChanged;
      // The initial choice is Visible unless the tool exists and has sampleVisible off, so a
      // missing tool defaults to Visible.
      panel.Add(sampleSeg.Build(new List<SegmentedControl.Option>
         {
            new SegmentedControl.Option { value = SampleVisible, label = "Visible",
                                               tooltip = "Copy what you SEE - every layer flattened - and lay the fill on the ACTIVE layer. " +
                                                         "Use this to remove something from an imported texture: the original is untouched underneath, " +
                                                         "and hiding the layer brings it back." },
            new SegmentedControl.Option { value = SampleLayer, label = "Layer",
                                               tooltip = "Copy from the ACTIVE layer only. Use this to clean up a paint or decal layer that sits " +
                                                         "over other art: where the surroundings are empty the fill is empty too, so it works as a " +
                                                         "clean erase." },
         }, tool != null && !tool.sampleVisible ? SampleLayer : SampleVisible));

      panel.Add(MakeDivider());

      // All Maps: a deleted bolt loses its normal-map bump and its metal too, not just its paint.
      mapsSeg = new SegmentedControl(theme);
      mapsSeg.autoWidth = true;
      mapsSeg.onChange = OnMapsChanged;
      panel.Add(mapsSeg.Build(new List<SegmentedControl.Option>
         {
            new SegmentedControl.Option { value = MapsAll, label = "All Maps",
                                               tooltip = "Fill the color AND every PBR map that has anything in it - normal, metal, rough, AO, " +
                                                         "height - with the same patch, so a deleted bolt loses its bump along with its paint." },
            new SegmentedControl.Option { value = MapsColor, label = "Color",
                                               tooltip = "Fill the color only and leave every PBR map alone." },
         }, tool != null && !tool.fillChannels ? MapsColor : MapsAll));

      panel.Add(MakeDivider());

      // Feather + Patch + Reach sit together.
      VisualElement feather = chipBar.BuildChip("Feather", 0f, 1f,
                                                      () => tool != null ? tool.feather : 0.2f,
                                                      v => { if (tool != null) { tool.feather = v; tool.SaveOptions(); } },
                                                      v => Mathf.RoundToInt(v * 100f) + "%",
                                                      "How soft the edge of the brushed area is. A little feather blends the fill into what is kept; " +
                                                      "0 is a hard cut.");
      chipBar.SetChipSnapStep(feather, 0.01f);
      panel.Add(feather);

      VisualElement patchChip = chipBar.BuildChip("Patch", 2f, 6f,
                                                        () => tool != null ? tool.patchRadius : 3f,
                                                        v => { if (tool != null) { tool.patchRadius = Mathf.RoundToInt(v); tool.SaveOptions(); } },
                                                        v => (Mathf.RoundToInt(v) * 2 + 1) + "px",
                                                        "The size of the pieces the fill is built from, in texels. Small follows fine noise and grain; " +
                                                        "large keeps bigger structure intact - panel lines, planks, a weave - and is slower.");
      chipBar.SetChipSnapStep(patchChip, 1f);
      patchChip.style.marginLeft = 8f;
      panel.Add(patchChip);

      VisualElement reachChip = chipBar.BuildChip("Reach", 0.5f, 4f,
                                                        () => tool != null ? tool.reach : 1.5f,
                                                        v => { if (tool != null) { tool.reach = v; tool.SaveOptions(); } },
                                                        v => v.ToString("0.0") + "x",
                                                        "How far around the brushed area it looks for texture to copy, as a multiple of the brushed " +
                                                        "area's own size. Lower keeps the fill to what is right next to it; higher finds more to " +
                                                        "choose from on a sparse surface.");
      chipBar.SetChipSnapStep(reachChip, 0.1f);
      reachChip.style.marginLeft = 8f;
      panel.Add(reachChip);

      // Build the popup element now, before any chip opens it.
      chipBar.EnsurePopup();

      barRoot.Add(panel);
      host.Add(barRoot);
      // Added hidden; SetVisible sets the display right after the first build.
      barRoot.style.display = DisplayStyle.None;
   }

   void ApplySize(float v)
   {
      // The brush's one size: the decal settings field, the paint engine and the saved preference.
      if (decalSettings != null) decalSettings.radius = v;
      if (paintEngine != null) paintEngine.SetBrushSize(v);
      UserPreferences.SaveBrushRadius(v);
   }

   void OnSampleChanged(string value)
   {
      if (tool == null) return;
      tool.sampleVisible = value != SampleLayer;
      tool.SaveOptions();
   }

   void OnMapsChanged(string value)
   {
      if (tool == null) return;
      tool.fillChannels = value != MapsColor;
      tool.SaveOptions();
   }

   static VisualElement MakeDivider()
   {
      return new VisualElement
      {
         pickingMode = PickingMode.Ignore,
         style = { width = 1f, height = 22f, marginLeft = 8f, marginRight = 8f,
                        backgroundColor = new Color(1f, 1f, 1f, 0.16f) }
      };
   }

   /// <summary>Restyle the bar's chips and refresh their values.</summary>
   public void RefreshTheme()
   {
      if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
   }

   // The fallback icon once drawn: a dashed square outline around a tapered cross.
   static Texture2D iconCache;

   /// <summary>The tool's icon: Resources "Icons/smartdelete", falling back to the drawn
   /// dashed square and cross if the asset is missing.</summary>
   public static Texture2D SmartDeleteIcon()
   {
      // A Resources asset always wins; the drawn icon is built once and cached only when it is
      // missing.
      Texture2D loaded = Resources.Load<Texture2D>("Icons/smartdelete");
      if (loaded != null) return loaded;
      if (iconCache != null) return iconCache;

      Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
      Color32[] px = new Color32[64 * 64];
      Color32 white = new Color32(255, 255, 255, 255);
      Action<int, int> set = (x, y) =>
      {
         if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
         // Texture rows run bottom-up, so the row is flipped to let x and y read top-down.
         px[(63 - y) * 64 + x] = white;   // texture rows run bottom-up: x, y are visual top-down
      };
      for (int t = 6; t <= 57; t++)
      {
         // Dashes along the square's edge: each 13-texel period draws 8 and skips 5, four texels
         // thick.
         if ((t - 6) % 13 < 8)
            for (int d = 0; d < 4; d++)
            {
               set(t, 6 + d); set(t, 57 - d);
               set(6 + d, t); set(57 - d, t);
            }
      }
      int cx = 32, cy = 32;
      for (int r = 0; r <= 16; r++)
      {
         // The cross arms taper from half-width 4 at the centre down to 0 at r 16.
         int w = Mathf.Max(0, 4 - r / 4);
         for (int d = -w; d <= w; d++)
         {
            set(cx + r, cy + d); set(cx - r, cy + d);
            set(cx + d, cy + r); set(cx + d, cy - r);
         }
      }
      icon.SetPixels32(px);
      icon.Apply();
      iconCache = icon;
      return icon;
   }

   void OnDestroy()
   {
      // The bar lives in the shared UIDocument, not under this object, so it must be removed
      // explicitly or it would outlive the component.
      if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
   }
}
