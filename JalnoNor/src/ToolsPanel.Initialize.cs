/*
 * Builds the tool dock and rearranges parts of the toolbar for the UI Toolkit document that
 * Initialize receives. Initialize fills the "tool-seg" slot with a vertical segmented control
 * holding the full list of tool options, with their icons, tooltips and group separators. It then
 * ties the Ghost option's icon to ghoster's hidden-state event and applies the stored AI-tools
 * visibility to the AI Brush cell and its separator. Next it adds a run of dock window buttons,
 * moves the symmetry and center toolbar slots, and wires undo, redo and brush-color change
 * handlers. The toolSeg, ghostIcon, aiBrushCell, aiSeparator, undoBtn, redoBtn, paintEngine and
 * theme fields it sets are shared with the other parts of ToolsPanel, and SelectBrush runs last,
 * once all of this wiring is done.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public partial class ToolsPanel : MonoBehaviour
{
    /// <summary>
    /// Sets up the panel from the given document and engine in one pass, in a fixed order: dock,
    /// then toolbar moves, then buttons and events, then SelectBrush. The doc argument is
    /// dereferenced without a check, so a null doc throws before any field except paintEngine is
    /// set. A null engine is accepted: it is stored as null and only the brush-color subscription
    /// is skipped. Each named element that is missing from the document skips only the block that
    /// depends on it, so a partial layout still gets the parts that are there.
    /// </summary>
    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        // Stored first, before any lookup. The brush-color hookup near the end reads this field
        // rather than the parameter, so it sees the same value, null included.
        paintEngine = engine;
        // Every query below starts from this root. Q searches the whole subtree by element name
        // and returns the first match, or null when no element has that name. That null is what
        // each guard below tests.
        var root = doc.rootVisualElement;

        // A theme that is already assigned is kept. Only a null field triggers the scene search.
        // Passing true makes the search include inactive objects, so a controller on a disabled
        // GameObject is still found. When the scene has none, theme stays null, and that null is
        // what the SegmentedControl constructor receives.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The "tool-seg" slot gates the whole dock. Without it, no segmented control is built, the
        // ghost tint and AI cell are never looked up, and none of the dock window buttons are
        // added or arranged. The symmetry and center moves, undo/redo and the brush-color hook
        // after this block still run either way.
        var toolSegSlot = root.Q("tool-seg");
        // When this is false, toolSeg, ghostIcon, aiBrushCell and aiSeparator keep whatever values
        // they had before this call.
        if (toolSegSlot != null)
        {
            // A fresh control is created on every call to Initialize and given the theme found
            // above, which may be null.
            toolSeg = new SegmentedControl(theme);
            // Assigned as a method group before Build, so HandleToolChanged is in place before any
            // option button exists. This delegate is the route by which a change of tool in the
            // dock reaches this class.
            toolSeg.onChange = HandleToolChanged;
            // This flag and the brand-foreground flag are set on the control before Build, the
            // call that turns the option list into elements.
            toolSeg.vertical = true;
            toolSeg.useBrandForeground = true;
            // Options appear in list order. Each option carries its value, an icon and a tooltip
            // string, and some also set separatorBefore. Eight options set it (Brush, Eraser,
            // TextPath, Retopo, Focus, Light, Diagnostic and the AI Brush), which splits the list
            // into nine groups. Pointer stands alone at the top because Brush carries the first
            // separator, and the AI Brush is alone at the end. Where separatorBefore sits inside
            // an initializer does not matter: Retopo, Focus and Light set it after other fields.
            // Icons come from the local Icon helper, from dedicated methods of this class, or from
            // static methods of other classes. The second argument to Build is ToolBrush.
            VisualElement seg = toolSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = ToolPointer, icon = SurfacePointerOptionBar.PointerIcon(),
                    tooltip = "Pointer (the universal arrow. Click a part of the model and the Meshes section opens with that part picked at the top. Select and move the objects you have placed on the model - decals, tracks, vines, text paths and hair lines - all from one tool. Click one to select it, click again where they overlap to reach the one underneath, Shift+click to add, drag empty space to box-select. Drag to move, the ring to turn, a corner or edge to size; hold Alt while sizing to scale widths too. Double-click an object to edit it in its own tool, and Esc there brings you back here. Delete, Ctrl+D, Ctrl+C and Ctrl+V work on the selection)" },

                new SegmentedControl.Option { separatorBefore = true, value = ToolBrush, icon = Icon(ToolBrush),
                    tooltip = "Brush (the default painting tool - drag on the model to paint the current color onto the active layer. Size, Hardness and Opacity are in the top toolbar, and the brush tip comes from the brush library or one you draw yourself in the Brush Builder. Right-tap picks up the color under the cursor without leaving the tool (Alt is always navigation), and pressure from a stylus drives the stroke)" },
                new SegmentedControl.Option { value = ToolSelection, icon = Icon(ToolSelection),
                    tooltip = "Rectangle Select (drag one corner to the opposite and everything of the active layer inside the dashed rectangle is selected - it shrinks onto its edge as a thin green outline that stays on the model as you orbit. Ellipse is on the top bar; hold Shift for a circle. While a selection is up, paint only lands inside it. Drag inside it to pick its paint up (Shift+drag leaves a copy behind); it keeps floating until you click outside it, start a new selection or change tools. Right-click inside it for Copy, Paste and the mask options. Esc clears it. Line width is in Settings > SELECTION)" },
                new SegmentedControl.Option { value = ToolSelectionLasso, icon = SelectionToolIcons.LassoIcon(),
                    tooltip = "Lasso Select (drag a freeform loop around something - a letter, a bolt, a panel - and it shrinks onto its edge as a thin green outline. Works like Rectangle Select once it is drawn: paint only lands inside it, drag inside it to move its paint, right-click for Copy, Paste and the mask options, Esc clears it)" },
                new SegmentedControl.Option { value = ToolSelectionPoly, icon = SelectionToolIcons.PolyIcon(),
                    tooltip = "Poly Select (click corner by corner for straight edges. Click the first corner, double-click, right-click or press Enter to close; Shift snaps to 45 degrees, Backspace takes the last corner back, Esc cancels. Works like Rectangle Select once it is closed)" },
                new SegmentedControl.Option { value = ToolEyedropper, icon = Icon(ToolEyedropper),
                    tooltip = "Eyedropper (pick a color off the model and make it the current color. Right-tap works from inside any paint tool, so you rarely have to come here at all. It samples the COMPOSITE - what you can actually see, all layers and lighting flattened - not the active layer alone, and Average mode reads a 3 to 16 pixel patch instead of a single pixel, which is what you want on a photo texture or anything noisy)" },
                new SegmentedControl.Option { value = ToolLine, icon = Icon("line-segment"),
                    tooltip = "Line (drag from one point on the model to another and the stroke is laid down perfectly straight, wrapping onto the surface as it goes. Hold Shift while dragging to snap the angle to 45 degree steps. It uses the current brush tip and size, and it supports the gradient, so a single drag can run one color into another)" },
                new SegmentedControl.Option { value = ToolSeedFill, icon = Icon(ToolBucket),
                    tooltip = "Fill (the paint bucket - click and an area floods with the current color. COLOR is the screen-space magic wand: it spreads across pixels close enough to the one you clicked, with Tolerance deciding how close counts and Over letting it bleed a few pixels past the edge so no hairline is left behind. GEOMETRY fills the whole edge-connected piece you clicked and crosses UV seams to do it, so a part fills as a part. POLY turns it into a brush - drag and every triangle you touch fills whole. It fills with a solid color, a triplanar texture, or a radial or linear gradient)" },
                new SegmentedControl.Option { value = ToolBrushLasso, icon = RegionBrushIcons.LassoIcon(),
                    tooltip = "Lasso Brush (drag a freeform outline on screen and everything inside it is painted the moment you let go - nothing stays on screen. The fastest way to block in a shape with a stylus. Uses the brush color, texture, gradient and Opacity and paints only front-facing surfaces; the shape previews with what is about to land. Mode in the top bar switches between the Brush and its four shapes)" },
                new SegmentedControl.Option { value = ToolBrushPoly, icon = RegionBrushIcons.PolygonIcon(),
                    tooltip = "Polygon Brush (click corner by corner for a straight-edged shape - Shift snaps to 45 degrees; click the first corner or right-click to close it - and everything inside is painted at once. Mode in the top bar switches between the Brush and its four shapes)" },
                new SegmentedControl.Option { value = ToolBrushCircle, icon = RegionBrushIcons.CircleIcon(),
                    tooltip = "Circle Brush (click the center and drag out the radius - everything inside the circle is painted the moment you let go. Mode in the top bar switches between the Brush and its four shapes)" },
                new SegmentedControl.Option { value = ToolBrushRect, icon = RegionBrushIcons.RectangleIcon(),
                    tooltip = "Rectangle Brush (drag one corner to the opposite - everything inside the box is painted the moment you let go. Mode in the top bar switches between the Brush and its four shapes)" },
                new SegmentedControl.Option { value = ToolRegionFill, icon = Icon("polygon"),
                    tooltip = "Region fill (draw a shape on screen and fill what falls inside it. Lasso, Polygon, Circle or Rectangle - draw it, then move, resize or invert it before committing, so the edge is something you place rather than something you have to get right in one gesture. Each region has its own feather for a soft border, can paint through to hidden surfaces, and can be renamed, duplicated, saved to the library or turned into a reference image. The regions stay around as objects you can come back to, not one-shot selections)" },
                new SegmentedControl.Option { value = ToolStamp, icon = Icon(ToolStamp),
                    tooltip = "Clone stamp (copy pixels from one part of the model to another. The source is a snapshot of the current VIEW, so frame the area you want to copy first, then paint elsewhere and it comes across; right-click re-sources at any time. It is symmetry aware - with V.Align on it clones mirrored across the symmetry plane - and a reference image window can be used as the source instead of the model. Lock Axis pins the mirror to the MODEL rather than the screen, so you can zoom in on one side and keep going without the far side being visible)" },
                new SegmentedControl.Option { value = ToolQuickTexture, icon = QuickTextureOptionBar.QuickTextureIcon(),
                    tooltip = "CameraBrush (photograph the surface under the square and paint with it - one click adds it to your Textures and picks up the Brush; painted tinted by the current color, so white shows the capture as-is)" },
                new SegmentedControl.Option { value = ToolMirror, icon = Icon("symmetry"),
                    tooltip = "Mirror brush (brush over the model and whatever is painted on the far side of the symmetry plane is copied onto this side. The copy happens in texture space and is pixel exact, so it is a true duplicate rather than a repaint - the way to make an already-painted side match, when symmetry was off while you worked. Set which plane counts as symmetry in the symmetry controls before you start)" },
                new SegmentedControl.Option { value = ToolMultiverse, icon = MultiverseOptionBar.MultiverseIcon(),
                    tooltip = "Multiverse brush (pick another layer as the Source, then brush its pixels onto the active layer - hover to see through to it first; the source layer can be hidden)" },
                new SegmentedControl.Option { value = ToolBlur, icon = Icon(ToolBlur),
                    tooltip = "Blur Brush (four ways to push paint that is already there around, switched from the four segments in the top toolbar. BLUR softens what you brush over, SHARPEN does the opposite, SMUDGE drags the color along with the stroke, and STREAK is a gravity smudge - hold it and the paint runs DOWNHILL in world space, shedding drips that travel well past the brush, wander and die out, so orbiting the model does not change which way it runs. Amount, Strength and Falloff shape all of them; Momentum sets how long the drips keep going after you let go. One undo step per stroke, and none of them add color - they only move what you already painted)" },
                new SegmentedControl.Option { value = ToolGlow, icon = GlowIcon(),
                    tooltip = "Glow (fake bloom, baked into the paint. Swipe it over a line you have already painted and the middle of that line gets brighter while its color bleeds out into the empty texture around it, the way a lit filament blooms. It lays down no color of its own - everything it spreads it read from underneath the brush - so a swipe over bare texture does nothing. Spread sets how far the light travels, Glow how bright the core burns, Falloff the softness of the brush edge. There is no HDR or emission channel here yet; this is painted into the texture, and it exports with it)" },
                new SegmentedControl.Option { value = ToolDodgeBurn, icon = DodgeBurnIcon(),
                    tooltip = "Dodge / Burn (the darkroom pair. Swipe it over paint that is already there and that paint gets LIGHTER, or DARKER if you switch to Burn in the top toolbar - press Shift+X to swap between them. The push is weighted toward one tonal range, so Shadows opens up a crevice without moving the speculars on it, Highlights makes an edge catch the light, and Mids shapes the body of a surface and leaves both ends alone. It adds no color of its own - a swipe over bare texture does nothing - and it acts on whichever layer is active, so on the height channel the same stroke raises and lowers the surface instead. Exposure is the size of ONE pass and the effect builds while you dwell, so work up to what you want)" },
                new SegmentedControl.Option { value = ToolDirt, icon = DirtIcon(),
                    tooltip = "Dirt (grime that knows where to land. Brush anywhere and the dirt settles into the crevices and recesses under your stroke and stays off the raised faces, because it paints through a cavity mask baked from the geometry itself - so you get the look of years of use without having to find every seam by hand. Dirt All does the same pass over the whole model at once when you want a base coat of age to work back from. The mask rebakes itself shortly after the model changes, so it stays honest)" },
                new SegmentedControl.Option { value = ToolSnow, icon = SnowOptionBar.SnowIcon(),
                    tooltip = "Snow (weathering that lands on the tops. PAINT mode brushes the current color only where the surface faces up - flats and gentle slopes take it, walls and undersides under the same brush stay clean, by the same Angle and Soft rule as the Direction generator. PACK mode brushes real snow onto the model: a packed snow mesh that sits on the tops, rounds off at the edges and stays off the walls and out from under the eaves, with its own snow material (Tint, Rough, Sparkle). The packed snow goes out with the model when you export it, and saves with the project. Snow All does the whole model at once)" },
                new SegmentedControl.Option { value = ToolSandstorm, icon = SandstormOptionBar.SandstormIcon(),
                    tooltip = "Sandstorm (blown sand, the Snow tool's twin. DUST mode brushes the current color only where the surface faces up, the way sand dusts the top of anything. SPATTER mode throws a light speckle of the current color onto the SIDES of things, where grit has stuck to a wall - color only. PILE mode brushes real sand onto the model: it piles AGAINST things, filling a corner fast and deep in a curve from the wall out, and only dusting the open flats, with its own sand material (Tint, Rough, Ripple). The piled sand goes out with the model when you export it, and saves with the project. Sand All does the whole model at once)" },
                new SegmentedControl.Option { value = ToolText, icon = Icon("TextTool"),
                    tooltip = "Text Stamp (paint words onto the surface. Type the string and pick a font in the option bar, then click or drag on the model to stamp it - it lands as a transparent stamp that follows the surface, obeys the angle cutoff so it does not smear around corners, and can be mirrored by symmetry. Save one you like and it comes back as a reusable named text stamp)" },
                new SegmentedControl.Option { value = ToolGem, icon = GemIcon(),
                    tooltip = "Gem (click a polygon to fill the whole flat face it belongs to, fading out at the edges of that face - set how flat counts as flat with Angle)" },
                new SegmentedControl.Option { value = ToolFaceView, icon = FaceViewIcon(),
                    tooltip = "Flatten (paints the normals under the brush so they point straight at the camera, whatever the geometry underneath is doing - so a lumpy greeble shades like a flat plate. Use it to kill form in an area: calm a busy surface under a decal, fake a flat panel across something that is not flat. It is BAKED at the moment you paint, not live, so the patch keeps facing where the camera was standing - orbit away and it reads as a flat panel lit from an odd angle. Strength decides how far toward the camera the normals are pushed; a wide feather keeps the edge of the patch from reading as a lit seam. It writes the normal channel, so PBR Display has to be on to see it - the tool turns it on for you)" },
                new SegmentedControl.Option { value = ToolSpray, icon = Icon("Spraypaint"),
                    tooltip = "Spray Can (hold the button down and it keeps spraying, the way a real can does - a stream of scattered dabs that builds up the longer you dwell in one place and thins out as you move. It paints in the current color, or picks a random color along the gradient for each dab, which is how you get a speckled, mottled surface in one pass. Move slowly for solid coverage, quickly for grit)" },
                new SegmentedControl.Option { value = ToolAirbrush, icon = Airbrush2Icon(),
                    tooltip = "Airbrush (the Spray Can's opposite number, same gesture and a completely different character. Hold and it lays one smooth even coat that keeps building the longer you dwell - soft edges, no speckle, no grain, the way a real airbrush lays down a gradient. Reach for this for shading, panel fades and anything that has to blend into what is already there; reach for the Spray Can when you want texture)" },
                new SegmentedControl.Option { value = ToolBump, icon = BumpIcon(),
                    tooltip = "Bump (sculpt the surface with the brush - Raise pushes it out, Carve cuts it in. It draws to the height or normal map ONLY and never puts a single pixel of color on your paint layer, so the first stroke can look like nothing happened: turn Lighting > BASE MATERIAL > PBR Display ON and the relief appears. Depth sets how far it goes, Relief re-lights what you already carved without repainting it. The brush tip's gray levels are the shape, ZBrush-alpha style, so any brush or imported .abr works as a stamp; pick a TEXTURE as well and mid-gray means no change, so one stamp can emboss and engrave at once. Height is the richer one to work in, Normal is the one that exports)" },
                new SegmentedControl.Option { value = ToolEdgeNormal, icon = EdgeNormalIcon(),
                    tooltip = "Edge Normal (round off the model's hard edges by brushing over them. Paint across a corner and it starts catching light like a real chamfer - no geometry is added, and it draws to the NORMAL map ONLY, never a pixel of color on your paint layer. Like Bump, the first stroke can look like nothing happened: turn Lighting > BASE MATERIAL > PBR Display ON and the rounding appears. Two separate falloffs, on purpose: the BRUSH size and hardness fade the effect in and pick which edges get it, while BEVEL WIDTH sets how far the rounding spreads from each edge in world units - so a big brush covers more edges without making fatter chamfers. Any edge counts by default; raise Min Angle on a dense scan to leave the gently curved parts alone)" },
                new SegmentedControl.Option { separatorBefore = true, value = ToolEraser, icon = Icon(ToolEraser),
                    tooltip = "Eraser (rub paint off the active layer, in whatever brush tip is currently selected - it is the Brush in reverse, so Size, Hardness and Opacity all apply. Its option bar also has Clear This Layer, which empties the active layer across the whole model in one undoable step, and Clear Mesh, which wipes every layer on the SELECTED submesh - that one asks first and cannot be undone)" },
                new SegmentedControl.Option { value = ToolSmartDelete, icon = SmartDeleteOptionBar.SmartDeleteIcon(),
                    tooltip = "Smart Delete (brush over something you want gone - a logo, a scratch, a bolt, a seam - and when you let go it is filled with texture copied from the surface around it, matched so the grain and pattern carry on through. Visible copies what you see and lays the fill on the active layer, so an imported texture is never touched underneath; Layer cleans up the active layer alone. All Maps moves the normal, roughness and height with the color, so a deleted bolt loses its bump too. Brush a little past the edge of the thing; Patch sets how big the copied pieces are and Reach how far round it looks. One undo step per fill)" },
                new SegmentedControl.Option { value = ToolSand, icon = SandIcon(),
                    tooltip = "Sandpaper (a proximity wear brush. It cuts hardest directly under the middle of the brush, and the shape of the model decides how fast: corners go first, then edges, then flat panels and the insides of hollows, which are slow but not impossible - so you can distress a whole surface if you want to, it just takes the work. The wear builds the longer you stay on a spot, toward the CURRENT BRUSH COLOR, so you feel your way to the amount you want instead of undoing an overshoot. It writes color only, so it layers over a material or under the Wear tool's bare metal)" },
                new SegmentedControl.Option { value = ToolWear, icon = WearIcon(),
                    tooltip = "Wear (chip the paint off and reveal the bare metal underneath. Brush along an edge or a corner and the finish comes away where a real object would have taken the knocks - it paints through the same edge and cavity masks the Dirt tool uses, so it favors the exposed geometry instead of landing flat. It writes METALLIC and ROUGHNESS as well as color, which is why the exposed patches actually read as metal in the light rather than as gray paint. Expect it to look best used sparingly, on the parts a hand or a wall would reach)" },

                new SegmentedControl.Option { separatorBefore = true, value = ToolTextPath, icon = TextPathOptionBar.TextPathIcon(),
                    tooltip = "Text Path (lay words along a curve on the model. Click the model to place dots - or drag to draw them - and click the last dot or press Enter to finish. Type the words, pick the font and color in the top bar. Drag a dot to reshape the path, click the curve to add a dot, drag the end handles to size the text along the path (Stretch lit: stretch the letters instead) and the diamond to slide it. The text is painted live into its own layer, so it exports with your texture maps, and the path stays editable and saves with the project)" },
                new SegmentedControl.Option { value = ToolRibbonPath, icon = RibbonPathOptionBar.RibbonPathIcon(),
                    tooltip = "Track (bend a PBR brush strip along a curve on the model - welds, stitches, panel lines, cables, rivet rows, zippers. Click the model to place dots, click the last dot to finish, the first dot to close a loop. Click in empty space beside the model to start the track off the mesh, already running when it comes aboard. The track stays editable)" },
                new SegmentedControl.Option { value = ToolCircleTrack, icon = CircleTrackTool.CircleTrackIcon(),
                    tooltip = "Circle Track (a perfect circle Track in two clicks: click the model for the CENTER, move out - the preview shows where the track's edges will fall - and click again for the RADIUS. Right-click drops the center so you can place it again. Uses the Track's brush, width and settings, which stay in the bar and sidebar to edit the circle; it is an ordinary track afterwards)" },
                new SegmentedControl.Option { value = ToolMechaLine, icon = MechaLineOptionBar.MechaLineIcon(),
                    tooltip = "Mecha Line (turn a Track into mecha linework - one line or a bundle of parallel lines that follow the track, stepping sideways at 45 degrees here and there, with hex splits, pads and vias: the circuit-trace look of Gundam panel scribing. Draw the path with the Track tool, then click it here and press Generate; press again for another pattern. Cut into Height and Normal, optionally painted in the brush color, and still a track you can reshape)" },
                new SegmentedControl.Option { value = ToolVinePath, icon = VinePathOptionBar.VinePathIcon(),
                    tooltip = "Vine (grow a vine along a path on the model - stems, branches, leaves and tendrils in Color, Normal, Rough and Height, or the stems built as real geometry (More... > Output). Click the model to place dots; the vine follows them loosely and crawls over whatever it meets. It stays editable)" },
                new SegmentedControl.Option { value = ToolSpiderWeb, icon = SpiderWebOptionBar.SpiderWebIcon(),
                    tooltip = "Spider Web (spin silk between dots on the model as real geometry that exports with it. ORB: click 3 or more corners - or Ctrl+click in the air - and the wheel spins between them: frame, radii, capture spiral, droplets. COBWEB: one dot, the attic tangle round it with dusty sheets. STRAND: one dot, a loose thread hanging down. Drag dots to reshape, Respin for another, More... for age, tears, thickness and dust)" },
                new SegmentedControl.Option { value = ToolCablePipe, icon = CableOptionBar.CablePipeIcon(),
                    tooltip = "Cable & Pipe (run cables and pipes over the model as real geometry that exports with it, each as its own part with tiling pattern maps. CABLE: click the dots it hangs between - it sags, rests on the model, and plugs in at its ends. PIPE: straight runs that bend round each dot, with flanges. Click another pipe while placing to tee into it or cross it; Shift+click a pipe to branch off it. Drag dots to reshape, click the line to add a dot, More... for pattern, color, tiling, bundles and flanges)" },
                new SegmentedControl.Option { value = ToolDroplets, icon = DropletOptionBar.DropletsIcon(),
                    tooltip = "Droplets (a volumetric spray brush that fills the air with real geometry - snow in a snow globe, rain round a dancer, molten rain, dust. Hold the button and drops land at random points all through the brush sphere, thickest at its center; each drop is a few tiny two-sided quads that export with the model. Ctrl+hold erases. The bar sets the sphere Size, the Flow and the Drop size; More... has presets, shape, color, streaks for rain, Glow, Surface or Air placement, and Fill Inside to fill a closed shape at once)" },
                new SegmentedControl.Option { value = ToolPbrDecal, icon = PbrDecalOptionBar.PbrDecalIcon(),
                    tooltip = "Decal (place bolts, screws, rivets, vents, hatches, grills and ports on the model as editable objects that write Normal, Height, Metal, Rough, AO and Color at once - hard-surface detail with no geometry. Click the model to place one, drag it to move, the ring to turn, a corner to size. Your own decal folders load too)" },
                new SegmentedControl.Option { value = ToolSkeleton, icon = SkeletonOptionBar.SkeletonIcon(),
                    tooltip = "Biomech (cut a lightened frame into part of the model - a rim and crossbars of one width with pockets between them, some cut deep, some shallow, the machined and molded look of mecha armor. Drag over the faces to select them (Shift removes, double-click takes a whole flat panel), then press Generate; press it again for another pattern. Written into Normal and Height on the selection's average normal, as one undo step)" },
                new SegmentedControl.Option { value = ToolHairBrush, icon = HairBrushOptionBar.HairBrushIcon(),
                    tooltip = "Hair Brush (draw lines on the model the way the hair grows - root to tip - and the Fur Factory's Grow on Model combs the fur along them. Start at partings like the spine and draw outward and down; a handful of lines is enough for a whole animal. Click a line to select it: Size sets how far it steers, Lay sets flat or standing, Reverse flips it. Flow shows the direction the fur will take everywhere as white arrows. The lines save with the project)" },
                new SegmentedControl.Option { value = ToolRetopo, icon = RetopoOptionBar.RetopoIcon(), separatorBefore = true,
                    tooltip = "Retopo (build a new, clean mesh over the one you have by clicking its surface. Pick Tri or Quad in the top bar; two clicks lay an edge and the shape closes THROUGH YOUR CURSOR so you always see the face you are about to get. Finish one and the next grows straight out of whichever open edge your cursor is nearest, so a strip costs one click a face. The new mesh floats just off the surface along the normal of the polygon you clicked - the Lift in the top bar sets how far, live. Escape drops the face in progress and keeps the rest)" },
                new SegmentedControl.Option { value = ToolAtomicWeld, icon = AtomicWeldOptionBar.AtomicWeldIcon(),
                    tooltip = "Atomic Weld (a geometry brush, not a paint brush. Click and every point of the mesh inside the brush is pulled to the exact average of their positions - they all become ONE point. Drag to weld a run of points. Reach in the top bar: All takes every point in the brush sphere, through the model; Front only the near surface. [ and ] size the brush, and the orange ring is exactly what it reaches. Collapsed triangles stay in the mesh at zero area, so UVs and paint are untouched. One undo step per click or drag, and the welded mesh saves with the project)" },
                new SegmentedControl.Option { value = ToolDecimate, icon = DecimateOptionBar.DecimateIcon(),
                    tooltip = "PolyShave (a geometry brush that cleans up the model's own mesh where you brush it. While you drag, the blue trail shows where you have been and the wireframe of every polygon under the brush appears; let go and the area is rebuilt. BUILD QUADS (on) removes the extra diagonals so what is left is mostly quads - borders, creases and polygons you did not touch are kept, and a triangle that cannot pair stays a triangle. REDUCE (0% by default, up to 50%) also removes that share of the triangles under the brush first, flat areas before creases. The removed edges fall off the model and the new polygons are drawn in black. MORE... opens the right sidebar: Animate Poly Reduction, Hide wireframes after PolyShave, Front facing polygons only, and FINISH (rebuilds the UVs and bakes the ORIGINAL's paint and surface detail back on). One undo step per stroke; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolModelDecimate, icon = ModelDecimateOptionBar.DecimateModelIcon(),
                    tooltip = "Decimate (click a part of the model and it is thinned as far as it can go WITHOUT changing its shape: every quad edge loop that runs straight across a flat or straight area is removed, the quads on either side becoming one bigger quad, again and again until nothing more can go - a flat grid ends as one quad, a cylinder keeps only the rings it needs. Loops that stop at a pole or a triangle stay. FLAT WITHIN sets how much a loop may bend and still go; KEEP UVS also requires the texture to map exactly as before, so the paint never moves. Needs quads - on a triangle-only part run PolyShave > More... > Quad Everything first. One undo step per click; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolTexturize, icon = TexturizeOptionBar.TexturizeIcon(),
                    tooltip = "Texturize (a height map becomes REAL bumps on the model's surface - knurling, bricks, leather, or your own grayscale image - so they print and export as geometry. Pick the map in Height (Choose Image... or a built-in pattern) and click a part: it is subdivided until no edge is longer than DETAIL, then every point moves out along the surface by the map's gray x DEPTH (light = raised, dark = sunk). PROJECTION lays the map on: Triplanar works on any shape, UV follows the paint, Cylinder / Sphere wrap round. REPEATS sets the bump size; SYMMETRIC keeps 50% gray on the surface. Click the same part again to REPLACE the texture with new settings; Shift+click adds a second one on top. MORE... has Blur, Invert, Rotation, Offset, Keep Flat (a print's bed face stays flat) and Max Triangles. EXPORT STL... opens the Export window with STL picked - OBJ, FBX and GLB are right there too. Paint stays where it was. One undo step per click; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolPrintSlice, icon = PrintSliceOptionBar.PrintSliceIcon(),
                    tooltip = "Print Slice (gets a model ready for a 3D printer. SLICE cuts the whole model into pieces with flat cuts - Left | Right, Top | Bottom or Front | Back, as many Pieces as you ask for - and closes every cut with a flat face, so each piece is a solid your slicer accepts. Orange sheets show where the cuts will go before you press it. LAY FLAT turns every piece onto its cut face (or its largest flat face) and sets the pieces out in rows on the bed with a gap, to your bed size. Export STL... writes them in millimeters. Paint stays on the pieces. Ctrl+Z undoes a slice. More... has Spread, Face Down, Gap and the bed size)" },
                new SegmentedControl.Option { value = ToolLevelModel, icon = LevelModelOptionBar.LevelIcon(),
                    tooltip = "Level (turns the whole model so a plane you pick becomes the floor - for scans and imports that came in tilted, before you cut them down with Decimate, Corners or Flattener. Click 3 points that should lie on the floor (a scanned floor, the soles of the feet, a base plate); a yellow arrow marked DOWN then points at the floor side - move the pointer to the side that should be down and click (Enter takes the arrow as it is). PLANE ON FLOOR puts the picked plane at the floor (untick: the lowest point); CENTER moves it back over the grid; EDGE 1-2 ON X also turns the line from point 1 to point 2 onto the X axis so a room comes out square; FLIP turns it upside down. Esc drops the points, Backspace takes one back. Only the model's position and turn change, never its points: one undo step, MESH ORIENTATION > Reset returns to the import pose, and it saves with the project)" },
                new SegmentedControl.Option { value = ToolMoveParts, icon = PartTransformOptionBar.MovePartsIcon(),
                    tooltip = "Move Parts (move, turn or size one part of the model with a gizmo - a file brought in with Add Mesh, a wheel, an arm. Click a part to pick it, then drag an arrow to slide it, a ring to turn it, or the box to size it. Shift snaps. The top bar has Move / Turn / Size, Reset and Done. Dragging a handle never moves the camera; right drag still orbits. A part that is the whole model, or a skinned part, cannot be moved here. Moved parts save and export where they sit)" },
                new SegmentedControl.Option { value = ToolSmoothMesh, icon = MeshSmoothOptionBar.SmoothIcon(),
                    tooltip = "Smooth (a geometry brush that relaxes the model's own mesh where you brush it: lumps, jagged edges and scan noise even out as each point moves toward the average of its neighbours. Drag to smooth a run, hold still to keep smoothing one spot. STRENGTH sets how much each dab moves; REACH Front only touches the surface facing you, All goes through the model; KEEP BORDERS holds open edges and the seams between parts in place. Only positions and shading change - quads, UVs and paint are kept. One undo step per stroke; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolBuildUp, icon = MeshInflateOptionBar.BuildUpIcon(),
                    tooltip = "Build Up (a geometry brush that FATTENS the model where you brush it - a leg or strap photogrammetry made too thin. Every point in the brush moves out along its own normal, so with Reach All a whole limb grows all the way round; make the brush wider than the part. Hold still to keep building, drag for a run, CTRL shrinks instead. RELAX mixes in a little Smooth so scan noise does not spike. Quads, UVs and paint are kept. One undo step per stroke)" },
                new SegmentedControl.Option { value = ToolScalpel, icon = ScalpelOptionBar.ScalpelIcon(),
                    tooltip = "Scalpel (a lasso that cuts. Drag a loop round what you want gone - a spike, a fin, scan noise - and let go: the loop closes with a straight line back to where you started, the polygons are sliced along the loop's lines so the cut edge is the line you drew, the inside is removed and every hole is patched with new faces, paired into quads and painted from what was there. REACH Front takes what you see and what is joined to it inside the loop, All goes straight through the model, Selection cuts the current selection with the red Cut button; CUT Heal patches, Plain leaves the hole, Split makes it its own part. Esc drops the loop. One undo step per cut; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolFlattener, icon = FlattenerOptionBar.FlattenerIcon(),
                    tooltip = "Flattener (squares off scanned edges. A green box with one bright edge follows the pointer - line the bright edge up where the wall should be and click: everything in the box is pushed toward the bright edge until it lands on it, so lumps become one flat, straight wall. PUSH (Left / Right / Up / Down) picks the direction and which edge is bright. Drag to run along the same line, Shift+press reuses the last line, [ ] sizes the box. Only positions and shading change - quads, UVs and paint are kept. One undo step per stroke; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolCorners, icon = CornersOptionBar.CornersIcon(),
                    tooltip = "Corners (squares off the edge between two walls. Put the brush on the edge and drag along it: the polygons facing you are sorted into the two walls (and a floor, if the brush covers one), the walls are made flat, upright and exactly 90 degrees apart, and the points along the edge are lined up on ONE straight line. Works on outside (convex) and inside (concave) edges and tells which - the predicted edge shows before you press: orange = outside, cyan = inside. Assumes the camera's up is up and the floor is flat. EDGE GRAB sets how close to the edge a point must land to go onto the line; FLOOR also squares the corner where the walls meet the floor. [ ] sizes the brush. Only positions and shading change - quads, UVs and paint are kept. One undo step per stroke; the result saves with the project)" },
                new SegmentedControl.Option { value = ToolMeshPen, icon = MeshPenOptionBar.PenIcon(),
                    tooltip = "Mesh Pen (DRAWS geometry into the model - reins, straps, wires, rods a photogrammetry scan missed. Drag a line: it becomes a tube (Round) or a flat band (Strap - reins, belts) as wide as the brush ([ ] sizes it). It is drawn on a WORK PLANE: Focus > 3 Points or the bar's 3 Points - click 3 points and from then on the line lands ON their plane, whatever way you turn the camera; Facing draws on a plane facing you through the point you press on. Start or end ON the model and that end joins the surface there (Snap Ends); Shift = straight. Added when you let go, into the scan's own mesh with its own texels in the scan's colour, so it paints and exports with the model. One undo step each)" },
                new SegmentedControl.Option { value = ToolMeshPatch, icon = MeshPatchOptionBar.PatchIcon(),
                    tooltip = "Mesh Patch (PAINTS geometry into the model - fill the holes a photogrammetry scan left, like gaps in a hat brim. Paint over the hole (Ctrl erases, Backspace takes back a stroke) on a WORK PLANE: Focus > 3 Points or the bar's 3 Points - click 3 points round the hole and the brush paints ON their plane from any view; Facing paints on a plane facing you. Bend To Fit curves the patch to meet the scan round it; Thick 0 = a two-sided sheet, more = a slab (two lines at the brush's corner show it). Enter or Save joins it to the model, into the scan's own mesh with its own texels in the scan's colour. One undo step)" },
                new SegmentedControl.Option { value = ToolMeshDrag, icon = MeshDragOptionBar.DragIcon(),
                    tooltip = "Mesh Drag (PULLS the model's points: press on the model and drag - the points inside the brush follow, fully at the centre and softly toward the ring. They slide on a WORK PLANE: Facing = an invisible plane facing you (across the screen); 3 Points (Focus > 3 Points or the bar's) = on that plane from any view. SHIFT while dragging = along the plane's normal (in / out). Esc puts them back. Reach Front grabs only the surface facing you, All the whole sphere. One undo step per drag)" },
                new SegmentedControl.Option { value = ToolPolyLine, icon = PolyLineOptionBar.LineIcon(),
                    tooltip = "Poly Line (JOINS two points of the model with a NEW EDGE: click a point, then a second point on the same part. The faces under the line are removed and each side of it is filled with new triangles - two triangles sharing an edge FLIP to the other pair, a quad splits on that diagonal, a longer line cuts straight across every face it crosses (no new points). The pointer snaps to the nearest point. CHAIN On (the bar) = each line's end stays picked, so the next click carries on. Esc drops the picked point. One undo step per line)" },
                new SegmentedControl.Option { value = ToolUVSeamMark, icon = UVSeamMarkIcon.Icon(),
                    tooltip = "Mark Seams (tell Rebuild UVs where to cut. Click an edge and the whole RING through it is marked in green; shift-click any marked edge and the whole RUN it belongs to comes off again. Drag to trace a line of edges by hand, shift-drag to rub single edges out, and Ctrl+Z takes back a whole gesture. A seam only splits the UVs if it goes ALL THE WAY AROUND - after a rebuild, any mark that cut nothing turns red on the model so you can see which loop is unfinished. The marks are not a mode: leave them and every rebuild cuts along them, clear them and the rebuild chooses its own seams again. They save with the project, and are dropped if you change the model in your modeller. xatlas may still add seams of its own inside each region)" },

                new SegmentedControl.Option { value = ToolFocus, icon = Icon("crosshair"),
                    tooltip = "Focus (three ways to point the model or the camera at the part you want to work on, from a flyout under the toolbar. CAMERA, armed by default, swings the view around to look straight down at the face you click - the fast way to get square onto a panel before painting it. LAYERS shows only the mesh you click and hides the rest. PICK BOTTOM rotates the model so the polygon you click lies flat on the ground. Each one fires on your next click on the model and then disarms, so pick the mode, click the spot, and it is done; the flyout stays up so you can pick another. Clicks while this tool is up never paint)", separatorBefore = true },
                new SegmentedControl.Option { value = ToolGhost, icon = Icon(ToolGhost),
                    tooltip = "Ghosting (hide parts of the model so you can reach what is behind them. Brush over triangles to mark them and they disappear; hold Shift while brushing to bring them back. Hidden geometry is only hidden - nothing is deleted and nothing is painted - so unhiding it returns your artwork untouched. A set you use often can be saved as a NAMED ghost and recalled later; named ghosts are stored with the project. The dock icon turns cyan whenever anything is hidden, which is the reminder that part of the model is missing on purpose)" },
                new SegmentedControl.Option { value = ToolLight, icon = Icon("lightbulb"), separatorBefore = true,
                    tooltip = "Light (move the light instead of the model. Selecting it freezes the camera and hands the drag gesture to the lighting controls, so dragging in the viewport swings the light around the model and the Lighting sidebar opens for color, intensity and the rest. Nothing you do here paints or changes the textures - it changes how the surface is lit, which is how you check whether paint reads the way you meant it to. Pick any paint tool to give the camera back)" },
                new SegmentedControl.Option { value = ToolWireReveal, icon = WireRevealOptionBar.WireRevealIcon(),
                    tooltip = "Wire Reveal (paint the wireframe on where you want to see it. A full wireframe over a model of millions of polygons is too heavy to draw, and most of the time you only want to know how one spot is built - so brush over that spot and its edges appear, quads drawn as quads, while the rest of the model stays clean. Shift while brushing takes it away again; Clear in the top bar wipes it all. Reach Front only touches the surface facing you, All goes through the model. Show Always keeps the revealed wire on screen while you paint with other tools. Nothing is painted and nothing in the model changes)" },
                new SegmentedControl.Option { value = ToolDiagnostic, icon = Icon("info"), separatorBefore = true,
                    tooltip = "Info (read the mesh under the cursor: name, UVs, layers, and why it will or will not paint; click to pin)" },
                new SegmentedControl.Option { value = ToolIdealTexels, icon = IdealTexelOptionBar.RulerIcon(),
                    tooltip = "Ideal Texels (measure a meter on the model with the on-screen ruler, then paint how its texel density compares to your target: green on target, warm too stretched, cool too dense)" },
                new SegmentedControl.Option { value = ToolAuspex, icon = AuspexOptionBar.AuspexIcon(),
                    tooltip = "Auspex Trium (measure a known object in a photo - a coin, a card - mark the thing you are printing, pick the same two points on the model, then export a true-scale STL or GLB for 3D printing)" },
                new SegmentedControl.Option { value = ToolCalibrate, icon = MeasureOptionBar.MeasureIcon(),
                    tooltip = "Calibrate (lay the rule across a known span in the scene, save its real length, and set true-scale export)" },
                new SegmentedControl.Option { value = ToolMeasure, icon = MeasureOptionBar.LiveMeasureIcon(),
                    tooltip = "Measure (drag the ruler across anything in the scene; uses the saved calibration, or treats one model unit as 1.0 m until calibrated)" },
                new SegmentedControl.Option { value = ToolNotes, icon = NoteGlyphs.ToolIcon(),
                    tooltip = "Notes (leave written art direction and critique in the scene itself. A note is a title and a body you can resize and scroll, with an optional green arrow you drag onto the exact spot on the model it is about - the arrow is anchored in the model's own space, so it keeps pointing at the right place when the model is moved or rescaled. Notes save with the project and STAY VISIBLE while you use other tools, which is the point: you paint with the note still on screen. Minimize one and it folds down to a marker standing on the model over its spot; close it and it lives on in the List of Notes until you delete it there)" },
                new SegmentedControl.Option { value = ToolGuides, icon = GuideGlyphs.ToolIcon(),
                    tooltip = "Guides (straight highlight-colored lines laid across the viewport to line your work up against. +X drops a horizontal line (it lies ALONG X, so it runs the full width), Y+ drops a vertical one; drag one to move it. They are for the EYE - nothing snaps to them yet - and like Notes they stay on screen while you use every other tool, so you paint against them. The + button in the viewport shows and hides them without coming back here, and hiding is not deleting. To remove one: alt-click it, or drag it off the side; Clear All takes them all, and one press of +X puts a guide back)" },
                new SegmentedControl.Option { value = ToolPaletteMatch, icon = PaletteMatchOptionBar.PaletteMatchIcon(),
                    tooltip = "Palette Match (put the current layer onto ONLY the colors you have - the swatches under the color circle, the paint jars on the bench, or both - so everything on it can be painted by hand with real paint. Dither None gives flat posterized areas; Diffuse and Pattern fake the missing in-between colors with speckle or crosshatch. The result is live on the model; Apply keeps it as one Undo step, and leaving the tool without Apply puts the layer back)" },
                new SegmentedControl.Option { value = ToolLightMesh, icon = LightMeshOptionBar.LightMeshIcon(),
                    tooltip = "LightMesh (turn an image into a relief mesh - brightness is the height, no AI. Top bar: Height, Blur, and Type (Voxelize squares, Hexagon honeycomb, or smooth Blur). More... has invert, edges, texture, stair step and PBR height)" },
                new SegmentedControl.Option { value = ToolTerrain, icon = TerrainBuilderOptionBar.TerrainIcon(),
                    tooltip = "Terrain (a heightmap terrain you sculpt with a brush. New Terrain starts a big flat plate of gray, textured ground. Then drag: RAISE builds hills, LOWER digs valleys, SMOOTH relaxes them (or Shift+drag in any mode), FLATTEN makes plateaus and roads, NOISE adds natural bumps or ridges, ROAD lays roads with banks or gutters that cross level or bridge over each other on concrete overpasses. Height scales the whole terrain live. Paint it with the regular brushes; More... exports a 16-bit heightmap and a normal map)" },
                new SegmentedControl.Option { value = ToolStrata, icon = StrataOptionBar.StrataIcon(),
                    tooltip = "Strata (map mode for terrain: click around the terrain to draw areas as bezier loops - drag while clicking pulls a curve, double click a dot for a hard or soft corner, click the first dot to close the loop - give each a Level from 0 to 20, then press Generate and the terrain steps up into plains, mesas and terraces. A shape drawn inside another stands on top of it. Clicks land on the flat plate, not the hills; Top View lines the outlines up with the steps. More... has step height, edge softness and building on top of your sculpt)" },
                new SegmentedControl.Option { value = ToolTrimSheet, icon = TrimSheetOptionBar.TrimSheetIcon(),
                    tooltip = "Trim Sheet (the trim workflow inside out: instead of painting a texture onto a UV map, pick a PIECE of a trim sheet on the top bar and click or drag it onto the model's quads - each quad's UVs are written to show that piece. New Room starts a rectangular room with its walls facing inward and no ceiling, cut into 1 m quads. Stretch shows the whole piece on a quad; Tile runs one picture across neighbors. R turns the piece, X / Y mirror it, Ctrl+click picks a quad's settings. The regular brushes still paint over the pieces)" },
                new SegmentedControl.Option { value = ToolPhotoMaterial, icon = PhotoMaterialDockIcon.Get(),
                    tooltip = "PhotoPBR (turn ONE photo into a full material - color, normal, roughness, metallic, ambient occlusion and height - painted onto the model at once. Top bar: Choose Photo, Surface or Object, Apply. More... has every setting with a live preview on the model. Start one from New Project > PhotoPBR)" },
                new SegmentedControl.Option { separatorBefore = true, value = ToolNanoBanana, icon = NanoBananaOptionBar.NanoBananaIcon(),
                    tooltip = "AI Brush (aim the square at a patch of the model and click: the patch is photographed, sent to an image service with your prompt, and painted back onto the mesh in the same place. The photograph is free - you see it in a window beside the model and can send it, read the answer, edit the prompt and try again before anything is painted. Each SEND costs money, and the bar says how much. It is a RETOUCH brush: it takes the patch you gave it and hands the same patch back, better)" }
            }, ToolBrush);
            // Build returns the element detached from the document. Adding it to the slot is what
            // puts the tool buttons into root's hierarchy.
            toolSegSlot.Add(seg);
            // Called only after Build has produced the buttons and they sit under the slot, so
            // whatever ApplyGroupTints reads from toolSeg already exists.
            ApplyGroupTints();

            // The lookup is by option value, so it has to come after Build. It only finds
            // something because ToolGhost is one of the values in the option list above. The
            // resulting icon element is kept in ghostIcon for UpdateGhostIconTint.
            ghostIcon = toolSeg.GetOptionIcon(ToolGhost);
            // The subscription is made only when a ghoster is present. Without one, the icon tint
            // is set once by the call below and never refreshed by an event.
            if (ghoster != null) ghoster.OnHiddenChanged += UpdateGhostIconTint;
            // Called directly once, so the icon shows the current hidden state right away instead
            // of waiting for the first OnHiddenChanged event.
            UpdateGhostIconTint();

            // Keeps the button cell of the AI Brush option, the last option in the list, so its
            // visibility can be changed later.
            aiBrushCell = toolSeg.GetOptionButton(ToolNanoBanana);
            // The AI Brush option was built with separatorBefore = true, so a separator element
            // precedes its cell. SeparatorBefore takes the cell itself, so the cell must be
            // fetched first. Holding both references lets SetAiToolsVisible act on the cell and
            // its divider together.
            aiSeparator = toolSeg.SeparatorBefore(aiBrushCell);
            // Runs only after both aiBrushCell and aiSeparator are assigned. It applies the stored
            // aiToolsVisible flag to them, so the dock starts in the saved state rather than the
            // default built state.
            SetAiToolsVisible(aiToolsVisible);

            // Unlike the append calls below, this one receives a tool value instead of a flag. It
            // places "tape-btn" relative to the Ghost option, which exists only because Build ran
            // above.
            InsertDockWindowButtonAfterTool(root, "tape-btn", ToolGhost);
            // "mesh-tools-btn" is the only append call that passes true; every other
            // AppendDockWindowButton call here passes false. It also has no SetButtonIcon call in
            // this method.
            AppendDockWindowButton(root, "mesh-tools-btn", true);
            // Like the mesh tools button, the screenshot button gets no SetButtonIcon call here.
            // Only the buttons after it are looked up and given an icon first.
            AppendDockWindowButton(root, "screenshot-btn", false);

            // The typed query returns null both when no element has this name and when the element
            // with this name is not a Button. The pattern repeated below for each dock button is:
            // look up, set the icon, then append by name.
            var headJarBtn = root.Q<Button>("headjar-btn");
            // Here the icon is given by a string key. Further down, SetButtonIcon also receives
            // the results of static icon methods, so it accepts both forms.
            SetButtonIcon(headJarBtn, "headjar");
            // The element name is passed rather than the Button found above.
            // AppendDockWindowButton takes root and the name and finds the element for itself, so
            // the local variable serves only SetButtonIcon.
            AppendDockWindowButton(root, "headjar-btn", false);

            // Same three-step pattern; this button's icon key is "groups".
            var meshRebuildBtn = root.Q<Button>("meshrebuild-btn");
            // The key "groups" is handed to SetButtonIcon exactly as written; the element name and
            // the icon key need not match.
            SetButtonIcon(meshRebuildBtn, "groups");
            AppendDockWindowButton(root, "meshrebuild-btn", false);

            // Same pattern for the element named "online-materials-btn", using the "globe" key.
            var onlineMaterialsBtn = root.Q<Button>("online-materials-btn");
            SetButtonIcon(onlineMaterialsBtn, "globe");
            AppendDockWindowButton(root, "online-materials-btn", false);

            // Each of the next two buttons also uses the string-key form of SetButtonIcon before
            // being appended with false.
            var cs2WeaponsBtn = root.Q<Button>("cs2-weapons-btn");
            SetButtonIcon(cs2WeaponsBtn, "target");
            AppendDockWindowButton(root, "cs2-weapons-btn", false);

            // Same pattern; the icon key is "export".
            var cs2FinishBtn = root.Q<Button>("cs2-finish-btn");
            SetButtonIcon(cs2FinishBtn, "export");
            AppendDockWindowButton(root, "cs2-finish-btn", false);

            // Same pattern; the icon key is "palette".
            var paletteLabBtn = root.Q<Button>("palette-lab-btn");
            SetButtonIcon(paletteLabBtn, "palette");
            AppendDockWindowButton(root, "palette-lab-btn", false);

            // Same pattern; the icon key is "paintbottle".
            var paintPickerBtn = root.Q<Button>("paint-picker-btn");
            SetButtonIcon(paintPickerBtn, "paintbottle");
            AppendDockWindowButton(root, "paint-picker-btn", false);

            // Same pattern; "Library" is passed with a capital letter, as written.
            var libraryBtn = root.Q<Button>("library-dock-btn");
            SetButtonIcon(libraryBtn, "Library");
            AppendDockWindowButton(root, "library-dock-btn", false);

            // The last of the string-keyed icons in this run; the key is "eye".
            var artCriticBtn = root.Q<Button>("art-critic-btn");
            SetButtonIcon(artCriticBtn, "eye");
            AppendDockWindowButton(root, "art-critic-btn", false);

            // From here on, every icon comes from a static method call rather than a string key.
            // The method is evaluated at this point in the sequence, before the button is
            // appended.
            var glassBtn = root.Q<Button>("glass-btn");
            SetButtonIcon(glassBtn, GlassPresetIcons.DockIcon());
            AppendDockWindowButton(root, "glass-btn", false);

            // Icon produced by SampleLabSphere.DockIcon and handed straight to SetButtonIcon.
            var sampleLabBtn = root.Q<Button>("samplelab-btn");
            SetButtonIcon(sampleLabBtn, SampleLabSphere.DockIcon());
            AppendDockWindowButton(root, "samplelab-btn", false);

            // Icon produced by WebcamDockIcon.Get, the same Get form used by the photo-material
            // option in the tool list.
            var webcamBtn = root.Q<Button>("webcam-btn");
            SetButtonIcon(webcamBtn, WebcamDockIcon.Get());
            AppendDockWindowButton(root, "webcam-btn", false);

            // The icon class is named with its full JalnoNor.SpaceMetal namespace here, as it is
            // not reached through the file's using directives.
            var spaceMetalBtn = root.Q<Button>("spacemetal-btn");
            SetButtonIcon(spaceMetalBtn, JalnoNor.SpaceMetal.SpaceMetalDockIcon.Get());
            AppendDockWindowButton(root, "spacemetal-btn", false);

            // The next seven buttons all take their icons from FactoryDockIcons, one method per
            // button, each appended with false in the order written.
            var patternFactoryBtn = root.Q<Button>("patternfactory-dock-btn");
            SetButtonIcon(patternFactoryBtn, FactoryDockIcons.PatternFactoryIcon());
            AppendDockWindowButton(root, "patternfactory-dock-btn", false);

            var textureFactoryBtn = root.Q<Button>("texturefactory-dock-btn");
            SetButtonIcon(textureFactoryBtn, FactoryDockIcons.TextureFactoryIcon());
            AppendDockWindowButton(root, "texturefactory-dock-btn", false);

            // Same FactoryDockIcons pattern, for the fur factory button.
            var furFactoryBtn = root.Q<Button>("furfactory-dock-btn");
            SetButtonIcon(furFactoryBtn, FactoryDockIcons.FurFactoryIcon());
            AppendDockWindowButton(root, "furfactory-dock-btn", false);

            var scaleFactoryBtn = root.Q<Button>("scalefactory-dock-btn");
            SetButtonIcon(scaleFactoryBtn, FactoryDockIcons.ScaleFactoryIcon());
            AppendDockWindowButton(root, "scalefactory-dock-btn", false);

            // Same FactoryDockIcons pattern, for the rust factory button.
            var rustFactoryBtn = root.Q<Button>("rustfactory-dock-btn");
            SetButtonIcon(rustFactoryBtn, FactoryDockIcons.RustFactoryIcon());
            AppendDockWindowButton(root, "rustfactory-dock-btn", false);

            var featherFactoryBtn = root.Q<Button>("featherfactory-dock-btn");
            SetButtonIcon(featherFactoryBtn, FactoryDockIcons.FeatherFactoryIcon());
            AppendDockWindowButton(root, "featherfactory-dock-btn", false);

            // The last dock window button; its icon comes from ModularPbrFactoryIcon on the same
            // FactoryDockIcons class.
            var mpbrFactoryBtn = root.Q<Button>("mpbrfactory-dock-btn");
            SetButtonIcon(mpbrFactoryBtn, FactoryDockIcons.ModularPbrFactoryIcon());
            AppendDockWindowButton(root, "mpbrfactory-dock-btn", false);

            // Runs once, after every dock window button has been inserted or appended, so it sees
            // the complete set.
            ArrangeDockSections(root);
        }

        // The symmetry slot, the top bar and the mode group are looked up independently. The move
        // below needs only the first two; the mode group just chooses the position.
        var symSlot = root.Q("toolbar-symmetry");
        var topbar = root.Q("topbar");
        var modeGroup = root.Q("mode-group");
        // If either the slot or the top bar is missing, nothing is moved and the symmetry slot
        // stays wherever the document put it.
        if (symSlot != null && topbar != null)
        {
            // The slot is detached before the index is computed. If it already sits ahead of the
            // mode group in the top bar, the removal shifts the mode group down one place, and the
            // index read next accounts for that. For example, children [A, sym, mode] become [A,
            // mode], IndexOf(mode) gives 1, and the insert restores [A, sym, mode].
            if (symSlot.parent != null) symSlot.parent.Remove(symSlot);
            // With a mode group, the target is its current index, so the symmetry slot ends up
            // directly in front of it. Without one, childCount is used. With 3 children that gives
            // 3, which places the slot after the last child.
            int idx = modeGroup != null ? topbar.IndexOf(modeGroup) : topbar.childCount;
            // Insert at the index shifts the mode group and everything after it one place to the
            // right.
            topbar.Insert(idx, symSlot);
        }

        // The center toolbar slot and the body are looked up independently. Both must exist for
        // the move below.
        var centerSlot = root.Q("toolbar-center");
        var body = root.Q("body");
        // When either element is missing, the center slot keeps its original place and does not
        // receive the class.
        if (centerSlot != null && body != null)
        {
            // The slot is detached from its current parent before being inserted into body.
            if (centerSlot.parent != null) centerSlot.parent.Remove(centerSlot);
            // The "toolbar-dock" class is added to the slot before the insert, so the slot carries
            // it by the time it enters body.
            centerSlot.AddToClassList("toolbar-dock");
            // Index 0 makes the center slot the first child of body, ahead of everything body
            // already held.
            body.Insert(0, centerSlot);
        }

        // Undo and redo are looked up on every call, whether or not the tool dock was built, and
        // are stored in fields even when null.
        undoBtn = root.Q<Button>("undo-btn");
        redoBtn = root.Q<Button>("redo-btn");
        // The icons are set before the null checks below; the arrow keys differ only in direction,
        // counter-clockwise for undo and clockwise for redo.
        SetButtonIcon(undoBtn, "arrow-ccw");
        SetButtonIcon(redoBtn, "arrow-cw");
        // A click handler is attached only to a button that was found. A missing undo or redo
        // button leaves that action without a handler here.
        if (undoBtn != null) undoBtn.clicked += OnUndo;
        if (redoBtn != null) redoBtn.clicked += OnRedo;

        // Uses the field set at the start. With a null engine, HandleBrushColorChanged is never
        // subscribed, and brush-color changes do not reach this panel through this hookup.
        if (paintEngine != null) paintEngine.OnBrushColorChanged += HandleBrushColorChanged;

        // Called last, after the dock, the undo/redo buttons and the brush-color subscription have
        // been set up, so SelectBrush runs against a fully wired panel, even when the tool dock
        // itself was skipped.
        SelectBrush();
    }
}
