using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using JalnoNor.PBR;

// ---------------------------------------------------------------
// Favorites = the Colors section of the icon sidebar repurposed into the user's
// quick palette. Four kinds of swatch live here: a plain color, a stamp (drawn tinted), a
// gradient (a little row of blended steps), and a PBR material (the set's albedo).
//
// Click a swatch to USE it   Alt+click removes it, Shift+click on a material swatch
// jumps to it in PBR Materials. No drag involved now, because the swatch is no longer a
// color you might want to drop, it reapplies the whole setup, so a single click does more.
// The + button after the swatches saves the current brush style, or the live gradient.
//
// The AutoSwatch tool follows a related rule, it only regenerates the swatches it made
// itself ("auto" ones) and never touches the ones you saved.
// ---------------------------------------------------------------
public class ColorFavoritesController : MonoBehaviour
{
    public PaintEngine      paintEngine;
    public StampManager     stampManager;
    public StampsPanel      stampsPanel;
    public GradientManager  gradientManager;
    public GradientPanel    gradientPanel;     // re-picked so the highlights stay honest in a grid
    public MaterialSwatchActions materialActions;

    public class Favorite
    {
        public Color        color;
        public int          stampIndex;
        public Texture2D    stamp;
        public bool         preserveColor;
        public bool         hasGradient;
        public Color        gradientStart, gradientEnd;
        public int          gradientFillMode;   // 0 linear, 1 radial
        public bool         isAuto;
        public bool         fromGradientWindow;   // saved from the Gradient window, kept out of the sorted part of the swatches
        public OnlineMaterialSet materialSet;   // non-null means this swatch is a material, not a color
        public OnlineAsset       materialAsset; // kept so "find it again" still works after the set is gone
        public VisualElement element;

        public bool IsMaterial { get { return materialSet != null; } }
        public string gradientStops = "";   // "" unless the chain has more than two stops
        public string materialName = "";    // so the tooltip can say the name even after the set is destroyed
    }

    public List<Favorite> favorites = new List<Favorite>();
    public VisualElement container;
    public Button addButton;

    // A gradient swatch is drawn as a fixed number of equal-width color steps.
    // Colour still comes from GradientRamp.EvaluateStops, which knows every stop.
    private const int GradientSwatchSteps = 48;

    private const float SwatchWidth = 30f;
    private const float RightInset  = 12f;  // where the row sits from the panel edge
    private const float CenterFromEdge = 27f; // gap between the row's center and the panel's right edge
    private const float FavSwatchWidth = 40f; // swatch width


    // Hook up the + button from UIDocument at start. Same Q pattern as the other .Q calls.
    public void Initialize(UIDocument uiDoc, PaintEngine engine, StampManager stamps, StampsPanel panel)
    {
        if (uiDoc == null) { Debug.LogWarning("[ColorFavoritesController] uiDoc is null."); return; }
        paintEngine  = engine;
        stampManager = stamps;
        stampsPanel  = panel;

        VisualElement root = uiDoc.rootVisualElement;
        container  = root.Q("color-favorites") as VisualElement;
        addButton = root.Q<Button>("color-fav-add");
        if (container == null || addButton == null)
        {
            Debug.LogWarning("[ColorFavoritesController] 'color-favorites' or 'color-fav-add' not found in UXML.");
            return;
        }
        addButton.clicked += AddCurrent;
        container.style.width = FavSwatchWidth;
        container.style.right = 7;
        container.style.alignItems = Align.Center;
        addButton.style.width    = SwatchWidth;
        addButton.style.minWidth = SwatchWidth;
        addButton.style.maxWidth = SwatchWidth;
    }

    // ---- Adding the swatch the PaintStudio is ready to paint with ----

    public void AddCurrent()
    {
        if (container == null) return;

        Favorite fav = new Favorite();
        // A live gradient wins over the brush color and stamp, so a gradient swatch never carries
        // a stamp.
        if (gradientManager != null && gradientManager.gradientOn)
        {
            fav.hasGradient = true;
            fav.gradientStart = gradientManager.startColor;
            fav.gradientEnd = gradientManager.endColor;
            fav.gradientFillMode = (int)gradientManager.fillMode;
            // Two stops are fully described by start and end, so only a chain of three or more is
            // kept as text; this also keeps HoldsGradient's string compare from splitting equal
            // two-stop gradients.
            fav.gradientStops = (gradientManager.StopCount > 2) ? gradientManager.StopsText() : ""; // Make it a chain only if at least 3 stops else it is ""
            // The first color doubles as the fallback fill if the gradient cannot be drawn.
            fav.color = gradientManager.startColor;   // still needed so the favourite has a solid thumbnail
            fav.stampIndex = -1;
        }
        else
        {
            fav.color = paintEngine != null ? paintEngine.brushColor : Color.white;
            fav.color.a = 1f; // the user color's alpha is always defaulted to 1
            // Both out values are reset to -1 and false before any lookup, so a missing stamp
            // manager still leaves a valid "no stamp" swatch.
            fav.stamp = GetCurrentStamp(out fav.stampIndex, out fav.preserveColor);
        }
        AddFavoriteElement(fav);
    }

    // The JSON restore hands the saved values back in one call, this just takes them apart.
    public void AddRestored(Color color, int stampIndex, bool preserveColor,
                            bool hasGradient, Color gradientStart, Color gradientEnd, int gradientFillMode,
                            bool isAuto, string gradientStops = "")
    {
        if (container == null) return;
        Favorite fav = new Favorite();
        fav.color          = color;
        fav.isAuto         = isAuto;
        fav.hasGradient    = hasGradient;
        if (hasGradient)
        {
            fav.gradientStart    = gradientStart;
            fav.gradientEnd      = gradientEnd;
            fav.gradientFillMode = gradientFillMode;
            // A null from older saves becomes "", which is the same value a two-stop gradient
            // carries.
            fav.gradientStops    = gradientStops ?? "";
            fav.stampIndex       = -1;            // a gradient pick itself takes no stamp
        }
        else
        {
            fav.stampIndex     = stampIndex;
            fav.preserveColor  = preserveColor;
            // An index that no longer exists gives a null stamp, and the swatch draws as a plain
            // color.
            fav.stamp          = ResolveStamp(stampIndex);   // a missing stamp falls back to the plain circle
        }
        AddFavoriteElement(fav);
    }

    // AutoSwatch puts one of its picks in. Stamp stays out, so applying it only recolors.
    public void AddAuto(Color c)
    {
        if (container == null) return;
        Favorite fav = new Favorite();
        // Alpha is forced to 1 here as well, so an auto swatch matches manual ones when applied.
        fav.color   = new Color(c.r, c.g, c.b, 1f);
        fav.stampIndex = -1;
        fav.stamp   = null;
        fav.isAuto  = true;
        AddFavoriteElement(fav);
    }

    // A material keeps the whole set alive long after the panel that loaded it is gone, so the
    // set is yours now and has to be given back when the swatch dies.
    public bool AddMaterial(OnlineMaterialSet set)
    {
        if (container == null || set == null) return false;
        // The same set object is compared by reference; a second load of that object must not add
        // a second owner, or DestroyAll would run twice on it.
        if (HoldsSet(set))
        {
            return false; // already in the row: loading the same material again leaves the existing swatch exactly as it was
        }
        Favorite fav = new Favorite();
        fav.materialSet   = set;
        fav.materialAsset = set.asset;
        // The name is copied now because the asset reference may outlive the set and the tooltip
        // is built once.
        fav.materialName  = set.asset != null ? set.asset.title : "an imported material";
        fav.stampIndex    = -1;
        fav.color         = Color.white;                               // untinted: tinting transparency would hide it
        AddFavoriteElement(fav);
        return true;
    }

    // Saves the live gradient from the Gradient window, unless an identical one is already in the row.
    public bool AddGradient(GradientManager g)
    {
        if (container == null || g == null || !g.gradientOn) return false;
        int fillMode = (int)g.fillMode;
        // Same stop rule as AddCurrent, so a saved gradient and a duplicate check agree on the
        // stops text.
        string stops = (g.StopCount > 2) ? g.StopsText() : "";
        if (HoldsGradient(g.startColor, g.endColor, fillMode, stops))
        {
            return false; // already in the row, adding another identical is pointless
        }
        Favorite fav = new Favorite();
        fav.hasGradient      = true;
        fav.fromGradientWindow = true; // the new location of this favourite is pinned next to the +
        fav.gradientStart    = g.startColor;
        fav.gradientEnd      = g.endColor;
        fav.gradientFillMode = fillMode;
        fav.gradientStops    = stops; // "" unless the live chain really has a middle, same reason as the manual-chain case in AddCurrent
        fav.color            = g.startColor;   // thumbnail color if the swatch ever fails to draw its gradient
        fav.stampIndex       = -1;
        AddFavoriteElement(fav);
        return true;
    }
    /// <summary>
    /// True when any gradient swatch matches fill mode, stops text and both end colors within
    /// SameColor's tolerance.
    /// </summary>
    public bool HoldsGradient(Color start, Color end, int fillMode, string stops)
    {
        string s = stops ?? "";
        for (int i = 0; i < favorites.Count; i++)
        {
            Favorite fav = favorites[i];
            if (fav == null || !fav.hasGradient) continue;
            if (fav.gradientFillMode != fillMode) continue;
            if ((fav.gradientStops ?? "") != s)   continue;
            if (!SameColor(fav.gradientStart, start)) continue;
            if (!SameColor(fav.gradientEnd,   end))   continue;
            return true;
        }
        return false;
    }
    private static bool SameColor(Color a, Color b)
    {
        // Per-channel tolerance of 0.002 is under half of one 8-bit step (1/255 is about 0.0039),
        // so colors that round to the same byte value compare equal.
        return Mathf.Abs(a.r - b.r) < 0.002f
            && Mathf.Abs(a.g - b.g) < 0.002f
            && Mathf.Abs(a.b - b.b) < 0.002f
            && Mathf.Abs(a.a - b.a) < 0.002f;
    }

    public bool HoldsSet(OnlineMaterialSet set)
    {
        if (set == null) return false;
        for (int i = 0; i < favorites.Count; i++)
        {
            if (favorites[i] != null && favorites[i].materialSet == set) return true;
        }
        return false;
    }

    // ---- AutoSwatch bookkeeping: autos are replaced by name, manual swatches are left alone ----
    // Only removes the ones the application generated  manual ones are kept
    public void ClearAuto()
    {
        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (int i = favorites.Count - 1; i >= 0; i--)
        {
            Favorite fav = favorites[i];
            // Auto swatches never hold a material, so no FreeMaterial is needed on this path.
            if (fav == null || !fav.isAuto) continue;
            if (fav.element != null) fav.element.RemoveFromHierarchy();
            favorites.RemoveAt(i);
        }
    }

    public int AutoCount()
    {
        int n = 0;
        for (int i = 0; i < favorites.Count; i++)
            if (favorites[i] != null && favorites[i].isAuto) n++;
        return n;
    }

    public void ClearAll()
    {
        for (int i = favorites.Count - 1; i >= 0; i--)
        {
            if (favorites[i] == null) continue;
            if (favorites[i].element != null) favorites[i].element.RemoveFromHierarchy();
            // Every material swatch returns its set here; the list is cleared only after all of
            // them are freed.
            FreeMaterial(favorites[i]);
        }
        favorites.Clear();
    }

    // ---- The swatch element: one factory for all flavors. ----

    private void AddFavoriteElement(Favorite fav)
    {
        VisualElement swatch = new VisualElement();
        swatch.AddToClassList("color-fav-swatch");
        // This class is what InsertIndexFor looks for, so only swatches with it count as part of
        // the manual group.
        if (!fav.isAuto && !fav.IsMaterial && !fav.fromGradientWindow) swatch.AddToClassList("color-fav-manual"); // manual swatches form the first group of the row

        swatch.tooltip = fav.IsMaterial
            ? "Click: paint with " + fav.materialName +
              "   Shift+click: find it in PBR Materials   Alt+click: remove"
            : (fav.hasGradient
                ? "Click: use this gradient   Alt+click: remove"
                : fav.isAuto
                    ? "Click: use this color   Alt+click: remove   (generated by AutoSwatch)"
                    : "Click: use this color   Alt+click: remove");

        swatch.style.width    = FavSwatchWidth;
        swatch.style.minWidth = FavSwatchWidth;
        swatch.style.maxWidth = FavSwatchWidth;
        PaintSwatch(swatch, fav);

        // The swatch itself is captured, so each handler acts on its own Favorite even after
        // others are removed.
        swatch.RegisterCallback<PointerDownEvent>(evt => { OnSwatchDown(evt, fav); }); // PointerDown not click --> clicks eat their own mouse-up
        fav.element = swatch;
        // The favorite is listed before the insert index is computed; the index comes from the
        // container, which does not hold the new swatch yet.
        favorites.Add(fav);

        int insertAt = InsertIndexFor(fav);
        // IndexOf returns -1 when the + button is not a child, and then the swatch is appended at
        // the end.
        if (insertAt < 0) container.Add(swatch);       // 0 is "first", not "full", so test for the index and never for truthiness
        else              container.Insert(insertAt, swatch);
    }

    // Where a new swatch lands among the existing ones. Autos, materials and gradients taken
    // from the Gradient window go right before the + button. Manual swatches go after the
    // last manual swatch, so they stay together at the start of the row.
    private int InsertIndexFor(Favorite fav)
    {
        // Can be -1 when the + button is not in the container; AddFavoriteElement handles that
        // case.
        int addIndex = container.IndexOf(addButton);
        if (fav != null && (fav.isAuto || fav.IsMaterial || fav.fromGradientWindow)) return addIndex;
        int insertAt = 0;
        for (int i = 0; i < container.childCount; i++)
        {
            VisualElement el = container.ElementAt(i);
            if (el == addButton) break;
            // Ends one past the last manual swatch; with no manual swatches the result is 0, the
            // start of the row.
            if (el.ClassListContains("color-fav-manual")) insertAt = i + 1;
        }
        return insertAt;
    }

    private void OnSwatchDown(PointerDownEvent evt, Favorite fav)
    {
        // Only the primary button acts; right and middle clicks fall through untouched.
        if (evt.button != 0) return;
        if (evt.altKey) Remove(fav);
        else if (evt.shiftKey) Reveal(fav);
        else Apply(fav);
        // Stops the press from reaching parents, so the click does not also act on the panel
        // behind the row.
        evt.StopPropagation();
    }

    // The whole point of the repurpose: reapply everything the swatch remembered
    public void Apply(Favorite fav)
    {
        if (fav == null) return;

        if (fav.IsMaterial)
        {
            if (materialActions != null)
                materialActions.Use(fav.materialSet);
            else
                Debug.LogWarning("[ColorFavoritesController] materialActions is not wired, so the material swatch did nothing.");
            // A material swatch ends here and never touches the gradient or the brush color.
            return;
        }
        if (fav.hasGradient && gradientManager != null)
        {
            GradientManager.FillMode mode = fav.gradientFillMode == 1 ? GradientManager.FillMode.Radial : GradientManager.FillMode.Drag;
            // Through the panel so its button highlights follow the new gradient.
            if (gradientPanel != null) gradientPanel.ApplyGradientPreset(fav.gradientStart, fav.gradientEnd, mode, fav.gradientStops);
            else
            {
                // no panel wired: at least push the saved style into the manager and turn it on
                gradientManager.SetGradient(fav.gradientStart, fav.gradientEnd, fav.gradientStops);
                gradientManager.SetFillMode(mode);
                gradientManager.SetGradientOn(true);
            }
        }
        else // a color swatch: turn off any gradient that is on, then set the color and any stamp
        {
            if (gradientManager != null && gradientManager.gradientOn)
            {
                // Gradient first, then color, so the new color is set while the brush is already
                // solid.
                if (gradientPanel != null) gradientPanel.TurnOffToSolid();   // updates the button highlights too
                else gradientManager.SetGradientOn(false);
            }
            if (paintEngine != null) paintEngine.SetBrushColorFromTool(fav.color);
            // A swatch saved with a stamp puts that stamp back on the brush, with its saved
            // preserve-color setting.
            if (fav.stamp != null && stampManager != null)
            {
                if (stampsPanel != null) stampsPanel.ApplyStampSelection(fav.stampIndex);
                else stampManager.SelectStamp(fav.stampIndex);
                if (paintEngine != null) paintEngine.SetBrushTexture(fav.stamp, fav.preserveColor);
            }
        }
    }

    // Shift+click: find the set in PBR Materials. Only material swatches answer this.
    public void Reveal(Favorite fav)
    {
        if (fav == null || !fav.IsMaterial) return;
        // Uses the stored asset, not the set, so a reveal still has something to look for.
        if (materialActions != null) materialActions.Reveal(fav.materialAsset);
    }

    public void Remove(Favorite fav)
    {
        if (fav == null) return;
        if (fav.element != null) fav.element.RemoveFromHierarchy();
        // The element is detached and the entry dropped before the set is freed, so nothing on
        // screen still points at a destroyed texture.
        favorites.Remove(fav);
        FreeMaterial(fav);
    }

    // The single exit that returns the memory the set was holding, wherever the swatch leaves.
    // The brush is disarmed only when it is holding this very set.
    private void FreeMaterial(Favorite fav)
    {
        if (fav == null || fav.materialSet == null) return;
        // The brush is disarmed first so it is not left holding a set that is about to be
        // destroyed.
        if (materialActions != null && materialActions.materialBrush != null &&
            materialActions.materialBrush.activeSet == fav.materialSet)
            materialActions.materialBrush.Disarm();
        fav.materialSet.DestroyAll();
        // Cleared so a second call on the same favorite does nothing; IsMaterial then reads false.
        fav.materialSet = null;
    }

    // ---- Drawing a swatch: background color is the reliable one, a stamp goes on top of it ----

    private void PaintSwatch(VisualElement el, Favorite fav)
    {
        // Drops any gradient steps from an earlier paint of this element.
        el.Clear(); // start clean, old layers are dropped

        if (fav.IsMaterial)
        {
            // The set's albedo map, on a dark background when there is none.
            Texture2D map = fav.materialSet.Map(JalnoNor.PBR.PaintChannel.Albedo);
            el.style.flexDirection  = FlexDirection.Column;
            // The dark fill shows when there is no albedo map, and around a map that does not
            // cover the swatch.
            el.style.backgroundColor = new Color(0.16f, 0.16f, 0.16f, 1f);
            el.style.unityBackgroundImageTintColor = Color.white;
            el.style.backgroundImage = map != null ? new StyleBackground(map) : new StyleBackground();
            return;
        }

        if (fav.hasGradient)
        {
            el.style.backgroundImage = StyleKeyword.None;
            el.style.unityBackgroundImageTintColor = Color.white;
            el.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
            el.style.flexDirection   = FlexDirection.Row;       // a chain lays its stops side by side
            el.style.overflow        = Overflow.Hidden;         // the pill's rounded corners have to cut through the fills
            bool hasChain = GradientRamp.TryParse(fav.gradientStops,
                                                  out Color[] stopColors, out float[] stopPos);
            for (int s = 0; s < GradientSwatchSteps; s++)
            {
                // With 48 steps, step 0 is at 0, step 47 at 1, and each step in between is about
                // 0.0213 further on.
                float f = s / (float)(GradientSwatchSteps - 1); // position on the swatch, 0 at the start, 1 at the end
                VisualElement step = new VisualElement();
                step.pickingMode = PickingMode.Ignore;
                step.style.flexGrow = 1f; // equal-width steps
                Color col = Color.Lerp(fav.gradientStart, fav.gradientEnd, f);
                if (hasChain)
                {
                    Color c = GradientRamp.EvaluateStops(stopColors, stopPos, f); // the chain gives the color, the two-stop blend keeps the alpha
                    // Only the alpha from the two-stop blend is kept; red, green and blue come
                    // from the chain.
                    col = new Color(c.r, c.g, c.b, col.a);
                }
                step.style.backgroundColor = col;
                el.Add(step);
            }
            return;
        }
        // Plain color, with the stamp on top when there is one.
        el.style.flexDirection  = FlexDirection.Column;
        el.style.backgroundColor = fav.color;
        if (fav.stamp != null)
        {
            el.style.backgroundImage = new StyleBackground(fav.stamp);
            // A preserve-color stamp shows its own colors; any other stamp is tinted with the
            // swatch color.
            el.style.unityBackgroundImageTintColor = fav.preserveColor ? Color.white : fav.color;
        }
        else
        {
            el.style.backgroundImage = StyleKeyword.None;  // plain circle, so stamp is not required To draw the swatch
            el.style.unityBackgroundImageTintColor = Color.white;
        }
    }

    // ---- Stamp lookup: nothing while the PaintStudio is not using a stamp ----
    private Texture2D GetCurrentStamp(out int index, out bool preserveColor)
    {
        index = -1;
        preserveColor = false;
        if (stampManager == null) return null;
        index = stampManager.currentStampIndex;
        // An index outside the texture list is treated as no stamp and reported as -1.
        if (index < 0 || index >= stampManager.stampTextures.Count) { index = -1; return null; }
        // The preserve list can be shorter than the texture list; a missing entry counts as false.
        if (index < stampManager.stampPreserveColor.Count) preserveColor = stampManager.stampPreserveColor[index];
        return stampManager.stampTextures[index];
    }

    // Same lookup by index only, for swatches restored from JSON. Null if the index is out of range
    private Texture2D ResolveStamp(int index)
    {
        if (stampManager == null || index < 0) return null;
        if (index >= stampManager.stampTextures.Count) return null;
        return stampManager.stampTextures[index];
    }
}
