/*
 * Persists the application's per-user settings in Unity's PlayerPrefs under keys beginning "smp.",
 * with one private key constant per setting. Getters take a caller fallback, which PlayerPrefs
 * returns when the key is absent. Setters write the value and then call PlayerPrefs.Save, so it
 * reaches disk at once. Booleans are stored as the integers 1 and 0, colors as "#RRGGBBAA" text
 * through ReadColor and WriteColor, and a few numbers are clamped on both read and write.
 * Last-used folders are chosen by a purpose index through LastUsedKey, and cloud-folder notices
 * are keyed by a hash of the folder path.
 */
using System;
using UnityEngine;

/// <summary>
/// The class holds no fields besides key constants, so its reads go straight to PlayerPrefs and
/// reflect the latest write from any caller. Nothing needs to be set up before the first call, and
/// any two windows that use the same getter see the same stored value.
/// </summary>
public static class UserPreferences {
    /// <summary>
    /// A getter and its setter must name the same constant. Changing one of these strings leaves
    /// whatever was stored under the old string unread, and the getter then returns its caller's
    /// fallback as if nothing had ever been saved.
    /// </summary>
    private const string KeyUIScale = "smp.ui.scale";
    /// <summary>
    /// This key is separate from the scale itself, even though its string begins the same way.
    /// HasUIScale checks only KeyUIScale, so a stored generation number on its own does not count
    /// as a chosen scale.
    /// </summary>
    private const string KeyUIScaleAutoFitGen = "smp.ui.scale.autofitgen";
    /// <summary>
    /// The width is stored as a float with no clamping here. Any minimum or maximum is applied by
    /// the caller after reading, so a value saved out of range comes back unchanged.
    /// </summary>
    private const string KeySidebarWidth = "smp.ui.sidebarwidth";
    /// <summary>
    /// SaveStartWindowSize writes this key and KeyStartWindowH in one call with a single flush, so
    /// a width saved through it always has a height saved beside it. The two are read back by
    /// separate getters, each with its own fallback.
    /// </summary>
    private const string KeyStartWindowW = "smp.startwindow.w";
    private const string KeyStartWindowH = "smp.startwindow.h";
    /// <summary>
    /// The page is stored as text. SaveStartWindowPage turns null into "", and an empty stored
    /// string still counts as a present key, so a cleared page reads back as "" rather than as the
    /// caller's fallback.
    /// </summary>
    private const string KeyStartWindowPage = "smp.startwindow.page";
    /// <summary>
    /// Booleans like this one are written as 1 or 0 with SetInt. The getter also passes the
    /// fallback to GetInt as 1 or 0, so an absent key yields the fallback and a present key is
    /// tested against zero, or against one in the few getters that use == 1.
    /// </summary>
    private const string KeyTutorialSeen = "smp.tutorial.seen";
    private const string KeyAutosaveEnabled = "smp.autosave.enabled";
    private const string KeyUpdateCheckOnStartup = "smp.update.auto";
    private const string KeyModelWatch = "smp.modelwatch.auto";
    /// <summary>
    /// Hue, saturation and value are written together only by SaveInterfaceColor. HasInterfaceColor
    /// looks at the hue key alone to decide whether a custom interface color has been stored.
    /// </summary>
    private const string KeyTintHue = "smp.tint.hue";
    private const string KeyTintSat = "smp.tint.sat";
    private const string KeyTintVal = "smp.tint.val";
    /// <summary>
    /// HasPaintResolution lets a caller tell a resolution that was never chosen from one that
    /// happens to equal the fallback. GetPaintResolution alone cannot tell them apart, because both
    /// cases return the same number.
    /// </summary>
    private const string KeyPaintResolution = "smp.paint.resolution";
    /// <summary>
    /// Line density follows the same Has/Get/Save pattern as the paint resolution, with the value
    /// stored as a float rather than an integer.
    /// </summary>
    private const string KeyLineDensity = "smp.line.density";
    /// <summary>
    /// This setting also has a Has check. SaveClickDragThreshold names its parameter pixels, and
    /// the float is stored exactly as passed, with no unit conversion or clamping.
    /// </summary>
    private const string KeyClickDragThreshold = "smp.gizmo.clickthreshold";
    private const string KeyAutoTransparent = "smp.autotransparent";
    private const string KeyDockLabels = "smp.ui.docklabels";
    private const string KeyAiTools = "smp.ai.enabled";
    /// <summary>
    /// Grass settings are stored as four floats, two integer indices for layout and export engine,
    /// a 1/0 alpha flag and an integer maps choice. The integers get no range checks, so an index
    /// means something only to the code that wrote it.
    /// </summary>
    private const string KeyGrassDensity = "smp.grass.density";
    private const string KeyGrassHeightVar = "smp.grass.heightvar";
    private const string KeyGrassWidthVar = "smp.grass.widthvar";
    private const string KeyGrassWind = "smp.grass.wind";
    private const string KeyGrassLayout = "smp.grass.layout";
    private const string KeyGrassExportEngine = "smp.grass.exportengine";
    private const string KeyGrassExportAlphaHard = "smp.grass.exportalphahard";
    private const string KeyGrassExportMaps = "smp.grass.exportmaps";
    /// <summary>
    /// Gradient settings use several storage forms: the on flag as 1/0, fill mode and preset as
    /// plain integers, brush length as a float, stops as caller-formatted text, and the two end
    /// colors as hex strings.
    /// </summary>
    private const string KeyGradientOn = "smp.grad.on";
    /// <summary>
    /// This key holds text such as "#FF0000FF" written by WriteColor rather than four floats, so it
    /// is read back through ReadColor and not through a numeric getter.
    /// </summary>
    private const string KeyGradientStart = "smp.grad.start";
    private const string KeyGradientEnd = "smp.grad.end";
    private const string KeyGradientFillMode = "smp.grad.fillmode";
    /// <summary>
    /// The format of the stops string belongs to its caller. This class only stores and returns the
    /// text, turning null into "" on save.
    /// </summary>
    private const string KeyGradientStops = "smp.grad.stops";
    private const string KeyGradientPreset = "smp.grad.preset";
    private const string KeyGradientBrushLength = "smp.grad.brushlen";
    /// <summary>
    /// The brush keys from here down are plain floats, ints and 1/0 flags stored exactly as passed.
    /// Of the brush getters, only the image brush mode reader maps bad values, so other
    /// out-of-range numbers come back unchanged.
    /// </summary>
    private const string KeyBrushRadius = "smp.brush.radius";
    private const string KeyBrushOpacity = "smp.brush.opacity";
    private const string KeyBrushHardness = "smp.brush.hardness";
    private const string KeyBrushWrapping = "smp.brush.wrapping";
    private const string KeyBrushRotation = "smp.brush.rotation";
    private const string KeyBrushRotationJitter = "smp.brush.rotjitter";
    /// <summary>
    /// These five brush breakup floats each have their own getter but only one setter between them:
    /// SaveBreakup writes all five together. Purity and per-stroke have their own setters.
    /// </summary>
    private const string KeyBreakupHue = "smp.brush.breakup.hue";
    private const string KeyBreakupSat = "smp.brush.breakup.sat";
    private const string KeyBreakupValue = "smp.brush.breakup.value";
    private const string KeyBreakupWarmCool = "smp.brush.breakup.warm";
    private const string KeyBreakupWander = "smp.brush.breakup.wander";
    /// <summary>
    /// GetBreakupPerStroke compares the stored integer with == 1 rather than != 0. Its setter
    /// writes only 1 or 0, so both tests give the same answer for any value saved through this
    /// class.
    /// </summary>
    private const string KeyBreakupPerStroke = "smp.brush.breakup.perstroke";
    private const string KeyBreakupPurity = "smp.brush.breakup.purity";
    /// <summary>
    /// The ideal texel target is stored as a float and returned unmodified; any rounding to whole
    /// texels is left to the caller.
    /// </summary>
    private const string KeyIdealTexelTarget = "smp.idealtexels.target";
    private const string KeyBrushSpacing = "smp.brush.spacing";
    /// <summary>
    /// GetBrushFollowStroke and GetBrushStickToSurface also test with == 1. This matches the 1/0
    /// their setters write.
    /// </summary>
    private const string KeyBrushFollowStroke = "smp.brush.followstroke";
    private const string KeyBrushStickToSurface = "smp.brush.sticktosurface";
    /// <summary>
    /// This key holds the enum's integer value. LoadImageBrushMode maps anything outside 0..2 back
    /// to Auto, so renumbering the enum changes how numbers that were saved earlier are
    /// interpreted.
    /// </summary>
    private const string KeyImageBrushMode = "smp.brush.imagemode";
    private const string KeyBrushOrientation = "smp.brush.orientation";
    private const string KeyBrushTiling = "smp.brush.tiling";
    private const string KeyBrushTileSize = "smp.brush.tilesize";
    private const string KeyBrushRandomOffset = "smp.brush.randomoffset";
    private const string KeyBrushTileAnchorToModel = "smp.brush.tileanchormodel";
    private const string KeyTextureAutoWhite = "smp.texture.autowhite";
    /// <summary>
    /// The brush preset is stored as text. The fallback is used only when the key is absent, so a
    /// preset saved from null reads back as "".
    /// </summary>
    private const string KeyBrushPreset = "smp.brush.preset";
    private const string KeyPhotoMaterialTiles = "smp.photomat.tiles";
    private const string KeyPhotoMeshCutStretched = "smp.photomesh.cutstretched";
    /// <summary>
    /// The auto seam-fix flag is stored as 1/0. The chart size on the next key is independent, so
    /// switching the flag off keeps the size as it was.
    /// </summary>
    private const string KeyAutoSeamFix = "smp.seamfix.auto";
    /// <summary>
    /// This integer is clamped to 0..128 by both GetSeamFixSize and SaveSeamFixSize. Its absent
    /// value is 0 rather than a caller fallback.
    /// </summary>
    private const string KeySeamFixSize = "smp.seamfix.size";
    /// <summary>
    /// The mirror sample-all flag is read against zero, so any nonzero stored integer counts as on.
    /// </summary>
    private const string KeyMirrorSampleAll = "smp.mirror.sampleall";
    private const string KeyBlurAmount = "smp.blur.amount";
    private const string KeyBlurFalloff = "smp.blur.falloff";

    /// <summary>
    /// The dodge/burn mode is a boolean in which 1 means burn. Exposure and falloff are floats and
    /// range is an integer, and none of them is clamped.
    /// </summary>
    private const string KeyDodgeBurnIsBurn = "smp.dodgeburn.isburn";
    private const string KeyDodgeBurnExposure = "smp.dodgeburn.exposure";
    private const string KeyDodgeBurnFalloff = "smp.dodgeburn.falloff";
    private const string KeyDodgeBurnRange = "smp.dodgeburn.range";
    private const string KeyGlowAmount = "smp.glow.amount";
    private const string KeyGlowIntensity = "smp.glow.intensity";
    private const string KeyGlowFalloff = "smp.glow.falloff";
    private const string KeySharpenAmount = "smp.sharpen.amount";
    private const string KeySharpenFalloff = "smp.sharpen.falloff";
    private const string KeyThinAmount = "smp.thin.amount";
    private const string KeyThinFalloff = "smp.thin.falloff";
    /// <summary>
    /// The edge mode is clamped to 0..2 on read and on write, so only three distinct modes can be
    /// stored or returned.
    /// </summary>
    private const string KeyThinEdgeMode = "smp.thin.edgemode";

    // ---- Smudge ------------------------------------------------------------
    private const string KeySmudgeStrength = "smp.smudge.strength";
    private const string KeySmudgeFalloff = "smp.smudge.falloff";

    // ---- Streak ------------------------------------------------------------
    private const string KeyStreakAmount = "smp.streak.amount.v2";
    /// <summary>
    /// The streak settings are thirteen floats, one integer smoothing count and one 1/0 deposit
    /// flag. None is clamped here, and each key string is read exactly as spelled.
    /// </summary>
    private const string KeyStreakFalloff = "smp.streak.falloff.v2";
    private const string KeyStreakMomentum = "smp.streak.momentum.v2";
    private const string KeyStreakRunLife = "smp.streak.runlife";
    private const string KeyStreakRunSpeed = "smp.streak.runspeed";
    private const string KeyStreakDripMin = "smp.streak.dripmin";
    private const string KeyStreakDripMax = "smp.streak.dripmax";
    private const string KeyStreakSpawnRate = "smp.streak.spawnrate";
    private const string KeyStreakWander = "smp.streak.wander";
    private const string KeyStreakSourceFade = "smp.streak.sourcefade";
    private const string KeyStreakSourceMin = "smp.streak.sourcemin";
    private const string KeyStreakSmooth = "smp.streak.smooth";
    private const string KeyStreakDeposit = "smp.streak.deposit";
    private const string KeyStreakGloss = "smp.streak.gloss";
    private const string KeyStreakBead = "smp.streak.bead";
    /// <summary>
    /// Seed fill keeps a float tolerance and two integers, mode and over. The meaning of each
    /// integer lives in the caller, and no range check is made here.
    /// </summary>
    private const string KeySeedFillTolerance = "smp.seedfill.tolerance";
    private const string KeySeedFillMode = "smp.seedfill.mode";
    private const string KeySeedFillOver = "smp.seedfill.over";
    /// <summary>
    /// The region apply and shape modes are plain integers. The selection tracer's line width and
    /// shape mode, further down, use literal key strings in their methods instead of constants
    /// here.
    /// </summary>
    private const string KeyRegionApplyMode = "smp.regionfill.applymode";
    private const string KeyRegionShapeMode = "smp.regionfill.shapemode";
    private const string KeyEraserLassoMode = "smp.eraser.lassomode";
    private const string KeyEyedropperAverage = "smp.eyedropper.average";
    private const string KeyEyedropperAvgRadius = "smp.eyedropper.avgradius";
    /// <summary>
    /// This is only a prefix: GetSectionOpen and SaveSectionOpen append the section name to it
    /// unchanged. A section called Brush is therefore stored under "smp.section.Brush", and each
    /// distinct name gets its own flag.
    /// </summary>
    private const string KeySectionOpenPrefix = "smp.section.";
    /// <summary>
    /// The brush angle flag and the angle in degrees are separate keys. Turning the flag off keeps
    /// the saved angle for the next time it is turned on.
    /// </summary>
    private const string KeyBrushAngleEnabled = "smp.brushangle.enabled";
    private const string KeyBrushAngleDegrees = "smp.brushangle.degrees";
    /// <summary>
    /// The depth-paint flag is independent of the radii float further down, so either one can be
    /// saved without changing the other.
    /// </summary>
    private const string KeyDepthPaintEnabled = "smp.depthpaint.enabled";
    /// <summary>
    /// These export flags are each stored as 1/0 and read against zero. How they change the written
    /// files is decided by whatever reads them, not here.
    /// </summary>
    private const string KeyFbxExportSceneRig = "smp.fbx.scenerig";
    private const string KeyExportOriginalScale = "smp.export.originalscale";
    private const string KeyExportOriginalOrientation = "smp.export.originalorientation";
    private const string KeyExportEmbedTextures = "smp.export.embedtextures";
    private const string KeyExportWeldPoints = "smp.export.weldpoints";
    /// <summary>
    /// The two UV atlas options are independent booleans, each with its own fallback when unset.
    /// </summary>
    private const string KeyUVQuadsOnly = "smp.uvatlas.quadsonly";
    private const string KeyUVKeepStructure = "smp.uvatlas.keepstructure";
    private const string KeyDepthPaintRadii = "smp.depthpaint.radii";
    /// <summary>
    /// The overlay flag is a 1/0 integer, while its color on the next key is hex text handled by
    /// ReadColor and WriteColor.
    /// </summary>
    private const string KeyWireframeOverlay = "smp.wireframe.overlay";
    private const string KeyWireframeColor = "smp.wireframe.color";
    private const string KeyClayTrueBlack = "smp.clay.trueblack";
    private const string KeyPbrDisplay = "smp.pbr.display";
    private const string KeyImportPbrMaps = "smp.import.pbrmaps";
    private const string KeyNormalStrength = "smp.pbr.normalstrength";
    /// <summary>
    /// The online resolution is stored as a string, not a number, and returned as given. The
    /// fallback applies only while the key has never been set.
    /// </summary>
    private const string KeyOnlineRes = "smp.online.res";
    private const string KeyGradientPreviewShown = "smp.grad.previewshown";
    private const string KeyOnlineAllParts = "smp.online.allparts";
    private const string KeyOnlineProvider = "smp.online.provider";
    private const string KeyOnlineCredits = "smp.online.credits";
    private const string KeyOnlineEnabled = "smp.online.enabled";
    /// <summary>
    /// No getter or setter reads this key. ClearLegacyOnlineTiles is the only member that refers to
    /// it, and that method deletes it and flushes.
    /// </summary>
    private const string KeyOnlineTilesLegacy = "smp.online.tiles";
    /// <summary>
    /// The tile size is a float. The auto flag on the next key is a separate key, so saving a size
    /// does not switch automatic sizing off.
    /// </summary>
    private const string KeyOnlineTileSize = "smp.online.tilesize";
    private const string KeyOnlineAutoTileSize = "smp.online.autotile";
    private const string KeyGradientBackdrop = "smp.bg.gradient";
    private const string KeyUVSeamOverlay = "smp.uvseams.overlay";
    private const string KeyOriginGrid = "smp.grid.overlay";
    private const string KeyOriginAxes = "smp.origin.overlay";
    /// <summary>
    /// The unit choice is a 1/0 flag; measurements themselves are not stored or converted here.
    /// </summary>
    private const string KeyImperialUnits = "smp.units.imperial";
    private const string KeyImportSilhouette = "smp.import.silhouette";
    private const string KeyVisibleBoundsInfo = "smp.view.boundsinfo";
    private const string KeyCollisionGuides = "smp.view.collisionguides";
    private const string KeyAutoScaleOnImport = "smp.import.autoscale";
    /// <summary>
    /// This is an integer color-space choice for EXR output, kept apart from the general texture
    /// export format on the texture-format key below.
    /// </summary>
    private const string KeyExrColorSpace = "smp.export.exrSpace";
    private const string KeyTextureExportFormat = "smp.export.format";
    /// <summary>
    /// The plain-scroll zoom flag and the wheel speed float are stored separately, so the speed is
    /// kept whichever way the flag is set.
    /// </summary>
    private const string KeyPlainScrollZooms = "smp.scroll.plainzoom";
    private const string KeyWheelSpeed = "smp.scroll.speed";
    private const string KeyTrackballRotate = "smp.view.trackball";
    /// <summary>
    /// The pen settings are 1/0 flags for pressure, device, pressure debug and stylus reticle, plus
    /// six floats: full-at, gamma, min size, smoothing, threshold and drag dead zone. None of them
    /// is clamped here.
    /// </summary>
    private const string KeyPenPressure = "smp.pen.pressure";
    private const string KeyPenDevice = "smp.pen.device";
    private const string KeyPenPressureDebug = "smp.pen.pressuredebug";
    private const string KeyPenFullAt = "smp.pen.fullat";
    private const string KeyPenGamma = "smp.pen.gamma";
    private const string KeyPenMinSize = "smp.pen.minsize";
    private const string KeyPenSmoothing = "smp.pen.smoothing";
    private const string KeyPenThreshold = "smp.pen.threshold";
    private const string KeyPenDragDeadZone = "smp.pen.dragdeadzone";
    private const string KeyPenStylusReticle = "smp.pen.stylusreticle";
    private const string KeyOrthographic = "smp.view.orthographic";
    /// <summary>
    /// The symmetry flag and the axis integer are separate keys. The axis is stored with no range
    /// check, so its meaning is set by the caller.
    /// </summary>
    private const string KeySymmetryEnabled = "smp.symmetry.enabled";
    private const string KeySymmetryAxis = "smp.symmetry.axis";
    /// <summary>
    /// The side is stored as a signed integer with no clamp, so values other than the two
    /// documented ones pass through unchanged.
    /// </summary>
    private const string KeyBrushSlidersSide = "smp.brush.sliderside";
    private const string KeyBrushReticle = "smp.brush.reticle";
    private const string KeyQuickTexTile = "smp.quicktex.tile";
    private const string KeyQuickTexDetail = "smp.quicktex.detail";
    private const string KeyQuickTexMatchScale = "smp.quicktex.matchscale";
    /// <summary>
    /// The follow flag, distance and ease are three separate keys: one 1/0 integer and two
    /// unclamped floats.
    /// </summary>
    private const string KeyBrushFollow = "smp.brush.follow";
    private const string KeyBrushFollowDist = "smp.brush.followdist";
    private const string KeyBrushFollowEase = "smp.brush.followease";

    /// <summary>
    /// The presentation flag is plain 1/0. The size and hold settings that follow are among the few
    /// values in this class clamped on both read and write.
    /// </summary>
    private const string KeyPresentationMode = "smp.presentation.on";
    /// <summary>
    /// Size is clamped to 0..2 and hold to 0.05..10 by their getters and setters. The clamp also
    /// applies to a caller's fallback, so GetPresentationHold(0f) on an empty store returns 0.05.
    /// </summary>
    private const string KeyPresentationSize = "smp.presentation.size";
    private const string KeyPresentationHold = "smp.presentation.hold";
    private const string KeyAutoSelectSubmesh = "smp.submesh.autoselect";
    private const string KeyHoverInfo = "smp.hover.info";
    private const string KeyHoverInfoVerbose = "smp.hover.verbose";
    /// <summary>
    /// Ambient-occlusion reach, strength and falloff are floats. Supersample is an integer, and
    /// none is range-checked here.
    /// </summary>
    private const string KeyAOReach = "smp.ao.reach";
    private const string KeyAOStrength = "smp.ao.strength";
    private const string KeyAOFalloff = "smp.ao.falloff";
    private const string KeyAOSupersample = "smp.ao.supersample";
    /// <summary>
    /// The dirt settings are floats except the color, which is hex text handled by ReadColor and
    /// WriteColor, and the normal-map flag, which is 1/0.
    /// </summary>
    private const string KeyDirtReach = "smp.dirt.reach";
    private const string KeyDirtAmount = "smp.dirt.amount";
    private const string KeyDirtTightness = "smp.dirt.tight";
    private const string KeyDirtGrunge = "smp.dirt.grunge";
    private const string KeyDirtGrain = "smp.dirt.grain";
    private const string KeyDirtColor = "smp.dirt.color";
    private const string KeyDirtEdgeAngle = "smp.dirt.edgeangle";
    /// <summary>
    /// The sand settings are floats stored as given, apart from the two map flags further down.
    /// Each key is read only by the getter whose name matches its constant.
    /// </summary>
    private const string KeySandEdgeRate = "smp.sand.edgerate";
    private const string KeySandFlats = "smp.sand.flats";
    private const string KeySandCornerMul = "smp.sand.cornermul";
    private const string KeySandEdgeAngle = "smp.sand.edgeangledeg";
    private const string KeySandAngleRange = "smp.sand.anglerangedeg";
    private const string KeySandThickness = "smp.sand.bandwidth";
    private const string KeySandBlobbiness = "smp.sand.blobbiness";
    private const string KeySandBlobCorner = "smp.sand.blobcorner";
    private const string KeySandChipping = "smp.sand.chipping";
    private const string KeySandChipSize = "smp.sand.chipsize";
    private const string KeySandChipStreak = "smp.sand.chipstreak";
    private const string KeySandFineLine = "smp.sand.fineline";
    private const string KeySandLineFeature = "smp.sand.linefeaturepx";
    private const string KeySandLineMinLength = "smp.sand.lineminlenpx";
    private const string KeySandSpeed = "smp.sand.speed";
    private const string KeySandFocus = "smp.sand.focus";
    private const string KeySandGrain = "smp.sand.scuffdensity";
    private const string KeySandBite = "smp.sand.bite";
    private const string KeySandScratch = "smp.sand.scratch";
    private const string KeyDirtUseNormalMap = "smp.dirt.usenormalmap";
    private const string KeyDirtNormalFlats = "smp.dirt.normalflats";
    private const string KeyDirtNormalStrength = "smp.dirt.normalstrength";
    private const string KeySandUseNormalMap = "smp.sand.usenormalmap";
    private const string KeySandUseHeightMap = "smp.sand.useheightmap";
    private const string KeySandMapStrength = "smp.sand.mapstrength";
    /// <summary>
    /// The edge-angle settings are three floats and a dot size, plus two 1/0 flags for fill and
    /// dots.
    /// </summary>
    private const string KeyEdgeAngleDeadband = "smp.edgeangle.deadband";
    private const string KeyEdgeAngleWidth = "smp.edgeangle.width";
    private const string KeyEdgeAngleStrength = "smp.edgeangle.strength";
    private const string KeyEdgeAngleFill = "smp.edgeangle.fill";
    private const string KeyEdgeAngleDots = "smp.edgeangle.dots";
    private const string KeyEdgeAngleDotSize = "smp.edgeangle.dotsize";
    /// <summary>
    /// All four edge-wear values, including weld, are stored as floats.
    /// </summary>
    private const string KeyEdgeWearAngle = "smp.edgewear.angle";
    private const string KeyEdgeWearStrength = "smp.edgewear.strength";
    private const string KeyEdgeWearWidth = "smp.edgewear.width";
    private const string KeyEdgeWearWeld = "smp.edgewear.weld";
    /// <summary>
    /// The smart wear settings are floats apart from resolution, which is an integer. None is
    /// clamped.
    /// </summary>
    private const string KeySmartWearAmount = "smp.smartwear.amount";
    private const string KeySmartWearSharpness = "smp.smartwear.sharpness";
    private const string KeySmartWearSoftness = "smp.smartwear.softness";
    private const string KeySmartWearResolution = "smp.smartwear.res";
    private const string KeySmartWearExposure = "smp.smartwear.exposure";
    private const string KeySmartWearCorners = "smp.smartwear.corners";
    private const string KeySmartWearModelHeight = "smp.smartwear.modelheight";
    /// <summary>
    /// The generator preview mode and resolution are integers returned as stored, falling back to
    /// the caller's value when absent.
    /// </summary>
    private const string KeyGeneratorPreviewMode = "smp.generator.preview";
    private const string KeyGeneratorResolution = "smp.generator.res";
    /// <summary>
    /// The high-poly bake resolution is an integer, the cage is a float and flip-green is a 1/0
    /// flag.
    /// </summary>
    private const string KeyHPBakeResolution = "smp.hpbake.res";
    private const string KeyHPBakeCage = "smp.hpbake.cage";
    private const string KeyHPBakeFlipGreen = "smp.hpbake.flipgreen";
    /// <summary>
    /// The grime amount, sharpness and softness are three unclamped floats.
    /// </summary>
    private const string KeyGrimeAmount = "smp.grime.amount";
    private const string KeyGrimeSharpness = "smp.grime.sharpness";
    private const string KeyGrimeSoftness = "smp.grime.softness";
    /// <summary>
    /// These generator breakup keys sit under "smp.breakup." rather than the "smp.brush.breakup."
    /// used by the brush breakup keys above, so the two sets never overwrite each other.
    /// </summary>
    private const string KeyBreakupEnable = "smp.breakup.enable";
    private const string KeyBreakupAmount = "smp.breakup.amount";
    private const string KeyBreakupGrain = "smp.breakup.grain";
    private const string KeyBreakupContrast = "smp.breakup.contrast";
    /// <summary>
    /// The seed is stored with SetFloat, not SetInt, so it comes back as a float and is subject to
    /// float precision.
    /// </summary>
    private const string KeyBreakupSeed = "smp.breakup.seed";
    /// <summary>
    /// The screenshot width, aspect, background and mode are integers. The spin-top tilt is the one
    /// float in this group.
    /// </summary>
    private const string KeyScreenshotWidth = "smp.screenshot.width";
    private const string KeyScreenshotAspect = "smp.screenshot.aspect";
    private const string KeyScreenshotBg = "smp.screenshot.bg";
    private const string KeyScreenshotMode = "smp.screenshot.mode";
    private const string KeyScreenshotSpinTop = "smp.screenshot.spintop";
    /// <summary>
    /// The diagnosis key and art critic window positions are two floats each, written as a pair
    /// with one flush by their save methods.
    /// </summary>
    private const string KeyDiagnosisKeyX = "smp.diagnosis.key.x";
    private const string KeyDiagnosisKeyY = "smp.diagnosis.key.y";
    private const string KeyArtCriticX = "smp.artcritic.x";
    private const string KeyArtCriticY = "smp.artcritic.y";

    // Model export window — last selected format target, so it comes up on the format the user
    // last exported with.
    private const string KeyExportTarget = "smp.export.target";
    // LightWave subdivision level — 0 = Raw writes the plain cage.
    private const string KeyLwoSubpatchLevel = "smp.lwo.subpatchLevel";
    // Opt-in LightWave Tab hotkey for live subdiv toggling.
    private const string KeyLwoSubpatchTabKey = "smp.lwo.subpatchTabKey";
    // What the exported file is called.
    private const string KeyExportNaming = "smp.export.naming";
    // One shared base-color map on every part of a multi-part model.
    private const string KeyExportSharedTexture = "smp.export.sharedtexture";
    // PBR Texture Set — square export size in px. 0 = no scaling (use source map resolutions).
    private const string KeyPbrDecalExportSize = "smp.pbrdecal.exportsize";

    // Export model window — the last folder chosen.
    private const string KeyExportWindowFolder = "smp.export.window.folder";
    /// <summary>
    /// The measure export format is an integer choice, separate from the model and texture export
    /// formats.
    /// </summary>
    private const string KeyMeasureExportFormat = "smp.measure.exportFormat";
    // Default folders: Models, and a single Textures folder for reference images.
    private const string KeyModelsFolder = "smp.folder.models";
    /// <summary>
    /// The constant's name says textures while its stored string ends in "refs". Code reaches it
    /// only through the constant, so only the string matters for what is on disk.
    /// </summary>
    private const string KeyTexturesFolder = "smp.folder.refs";
    // Default folder for animation keyframe files.
    private const string KeyAnimationsFolder = "smp.folder.animations";
    // Default folder for Fab imports.
    private const string KeyFabImportFolder = "smp.fabImportDir";
    // Default output folders for exported models and textures.
    private const string KeyExportModelsFolder = "smp.folder.exportmodels";
    /// <summary>
    /// The export output folders for models and textures are two independent keys, each returning
    /// "" when unset.
    /// </summary>
    private const string KeyExportTexturesFolder = "smp.folder.exporttextures";
    // Web export — the model site's address, and whether a hosted web-viewer page is made.
    private const string KeyWebExportSiteUrl = "smp.webexport.siteurl";
    /// <summary>
    /// The hosted-viewer flag is the one toggle in this area whose getter has no fallback
    /// parameter; its absent value is fixed at on.
    /// </summary>
    private const string KeyWebExportHostedViewer = "smp.webexport.hostedviewer";
    /// <summary>
    /// The project folder is a pinned shortcut. Its last-used counterpart, KeyLastProject, is a
    /// separate key reached through LastUsedKey with purpose 4.
    /// </summary>
    private const string KeyProjectFolder = "smp.folder.project";
    // Shortcut to the Content folder.
    private const string KeyContentDirectory = "smp.folder.contentdir";
    // Default Library Root.
    private const string KeyLibraryRoot = "smp.library.root";
    // Per-purpose LAST-USED folder — these open where you actually were, unlike the folder
    // shortcuts above, which stay pinned to where they point.
    private const string KeyLastImportModel = "smp.lastfolder.importmodel";
    /// <summary>
    /// Together with KeyLastImportModel above, these five keys are reached only through LastUsedKey
    /// by purpose index: 0 import model, 1 import texture, 2 export model, 3 export texture, 4
    /// project.
    /// </summary>
    private const string KeyLastImportTexture = "smp.lastfolder.importtexture";
    private const string KeyLastExportModel = "smp.lastfolder.exportmodel";
    private const string KeyLastExportTexture = "smp.lastfolder.exporttexture";
    private const string KeyLastProject = "smp.lastfolder.project";
    // Undo depth.
    private const string KeyUndoSteps = "smp.undo.steps";
    // Keep the undo history after saving.
    private const string KeyUndoKeepOnSave = "smp.undo.keepOnSave";
    // Undo steps that only change shown/hidden state don't record a texture snapshot at all.
    private const string KeyUndoSkipVisibility = "smp.undo.skipVisibility";
    // On: undo/redo restores textures and materials only.
    private const string KeyUndoTextureOnly = "smp.undo.textureOnly";
    /// <summary>
    /// The small-steps setting is stored as an integer, not a 1/0 flag, so it can hold any count
    /// the caller chooses.
    /// </summary>
    private const string KeyUndoSmallSteps = "smp.undo.smallSteps";
    // Paint-loop guide toggle.
    private const string KeyGuidesVisible = "smp.guides.visible";
    // Skybox Maker (Tools > Generators) — projection guides, the view aspect/orientation, and the
    // camera-control presets.
    private const string KeySkyboxViewGuide = "smp.skybox.vguide";
    /// <summary>
    /// The skybox aspect and preset are integer indices, the vertical flag is 1/0 and the zoom
    /// field of view is a float.
    /// </summary>
    private const string KeySkyboxAspectIndex = "smp.skybox.aspect";
    private const string KeySkyboxVertical = "smp.skybox.vertical";
    private const string KeySkyboxZoomFov = "smp.skybox.zoomfov";
    private const string KeySkyboxPreset = "smp.skybox.preset";
    // Holiday & Gradient Lab (Tools > Generators) — the last palette roll's seed, layout, and spread.
    private const string KeyPaletteLabSeed = "smp.palettelab.seed";
    /// <summary>
    /// The palette seed is an integer, the layout is text and the spread is a float. Each is saved
    /// separately, so they can differ from the values of a single roll.
    /// </summary>
    private const string KeyPaletteLabLayout = "smp.palettelab.layout";
    private const string KeyPaletteLabSpread = "smp.palettelab.spread";
    // Color (eyedropper) picker — last brand/line groups seen, so the picker
    // reopens where you left off.
    private const string KeyPaintPickerBrand = "smp.paintpicker.brand";
    /// <summary>
    /// The brand and line are stored as text; a null saved through their setters reads back as "".
    /// </summary>
    private const string KeyPaintPickerLine = "smp.paintpicker.line";
    // Whether the eyedropper's popup window renders each swatch at its own height
    // instead of a flat default-height chip.
    private const string KeyPaintPickerMatchHeight = "smp.paintpicker.matchheight";
    // The paint-entry tool's series table — grouping and hex column.
    private const string KeyPaintListGroupByBrand = "smp.paintlist.groupbrand";
    /// <summary>
    /// The grouping and hex-column options are 1/0 flags read against zero.
    /// </summary>
    private const string KeyPaintListShowHex = "smp.paintlist.hex";
    // Only series this installation has used.
    private const string KeyPaintListUsedOnly = "smp.paintlist.usedonly";
    // Print transfer — the jar geometry and tab/cutout options.
    private const string KeyHeadJarPreset = "smp.headjar.preset";
    /// <summary>
    /// The jar preset, paper and tab are strings, and diameter, height and arc are floats. DPI is
    /// an integer, and inches, mirror, backlight, optics and cutout are 1/0 flags.
    /// </summary>
    private const string KeyHeadJarDiameter = "smp.headjar.diameter";
    private const string KeyHeadJarHeight = "smp.headjar.height";
    private const string KeyHeadJarArc = "smp.headjar.arc";
    private const string KeyHeadJarPaper = "smp.headjar.paper";
    private const string KeyHeadJarDpi = "smp.headjar.dpi";
    private const string KeyHeadJarInches = "smp.headjar.inches";
    private const string KeyHeadJarTab = "smp.headjar.tab";
    private const string KeyHeadJarMirror = "smp.headjar.mirror";
    private const string KeyHeadJarBacklight = "smp.headjar.backlight";
    private const string KeyHeadJarOptics = "smp.headjar.optics";
    private const string KeyHeadJarCutout = "smp.headjar.cutout";
    /// <summary>
    /// This key shares the "smp.glass." namespace with GetGlassFloat and GetGlassBool, which build
    /// their keys from the same prefix plus a caller name.
    /// </summary>
    private const string KeyGlassTab = "smp.glass.tab";

    // Icon Exporter — output size in px and hard-edge (anti-aliasing off).
    private const string KeyIconExportSize = "smp.icon.size";
    /// <summary>
    /// The icon size is an integer and the hard-edge option is a 1/0 flag.
    /// </summary>
    private const string KeyIconPixelHard = "smp.icon.hard";
    // Webcam tool — last-used capture device and horizontal mirror, plus the crop rectangle
    // (0..1 in device UV).
    private const string KeyWebcamDevice = "smp.webcam.device";
    /// <summary>
    /// The mirror flag is 1/0. The four crop edges that follow are floats written together by
    /// SaveWebcamCrop.
    /// </summary>
    private const string KeyWebcamMirror = "smp.webcam.mirror";
    private const string KeyWebcamCropLeft = "smp.webcam.crop.left";
    private const string KeyWebcamCropRight = "smp.webcam.crop.right";
    private const string KeyWebcamCropTop = "smp.webcam.crop.top";
    private const string KeyWebcamCropBottom = "smp.webcam.crop.bottom";
    // Continuity Barcode — last-used capture device and horizontal mirror.
    private const string KeyBarcodeDevice = "smp.barcode.device";
    /// <summary>
    /// The barcode tool keeps its own device and mirror keys, separate from the webcam tool's, so
    /// each remembers its own choice.
    /// </summary>
    private const string KeyBarcodeMirror = "smp.barcode.mirror";
    // Silent crash-report delivery. Opt-in, default off.
    private const string KeyAlwaysSendCrashReports = "smp.crashreport.always";
    // One-time "this folder syncs to the cloud" notices, keyed per folder.
    private const string KeyCloudFolderWarnedPrefix = "smp.cloudwarn.";
    // Space Age 3D Metal Plates — last-used settings, the kit mode and the open tab.
    private const string KeySpaceMetal = "smp.spacemetal.settings";
    /// <summary>
    /// The kit mode is a 1/0 flag and the open tab is text; the settings key above holds a single
    /// string in a format set by its caller.
    /// </summary>
    private const string KeySpaceMetalKit = "smp.spacemetal.kit2";
    private const string KeySpaceMetalTab = "smp.spacemetal.tab";
    // Quiver — toolbar pins, colour rows, size columns, hand mirror.
    private const string KeyQuiverTools = "smp.quiver.tools";
    /// <summary>
    /// The quiver tools, colors and sizes are each a single caller-formatted string, while
    /// left-handed is a 1/0 flag.
    /// </summary>
    private const string KeyQuiverColors = "smp.quiver.colors";
    private const string KeyQuiverSizes = "smp.quiver.sizes";
    private const string KeyQuiverLeftHanded = "smp.quiver.lefthanded";
    // WASD keys navigate the viewport.
    private const string KeyWasdNavigation = "smp.nav.wasd";
    // Tutorial blocker overlay opacity.
    private const string KeyTrackOverlayOpacity = "smp.track.overlayopacity";

    /// <summary>
    /// Folder getters return "" when nothing is stored, and their setters store "" for null.
    /// Callers can therefore test one empty case for both never-set and cleared.
    /// </summary>
    public static string GetLibraryRoot() { return PlayerPrefs.GetString(KeyLibraryRoot, ""); }
    public static void SaveLibraryRoot(string path) { PlayerPrefs.SetString(KeyLibraryRoot, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The models folder is a pinned shortcut like the library root. It is not updated by the
    /// last-used folder methods below.
    /// </summary>
    public static string GetModelsFolder() { return PlayerPrefs.GetString(KeyModelsFolder, ""); }
    public static void SaveModelsFolder(string path) { PlayerPrefs.SetString(KeyModelsFolder, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The import folder is read and saved independently of the last-used import paths, which live
    /// under their own keys.
    /// </summary>
    public static string GetFabImportFolder() { return PlayerPrefs.GetString(KeyFabImportFolder, ""); }
    public static void SaveFabImportFolder(string path) { PlayerPrefs.SetString(KeyFabImportFolder, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The export models folder is kept apart from the export window's last folder, so the two can
    /// point to different places.
    /// </summary>
    public static string GetExportModelsFolder() { return PlayerPrefs.GetString(KeyExportModelsFolder, ""); }
    public static void SaveExportModelsFolder(string path) { PlayerPrefs.SetString(KeyExportModelsFolder, path ?? ""); PlayerPrefs.Save(); }
    // Web viewer share link — the model site's address.
    public static string GetWebExportSiteUrl() { return PlayerPrefs.GetString(KeyWebExportSiteUrl, ""); }
    /// <summary>
    /// The address is stored verbatim, with null turned into "". This class does not parse it or
    /// check that it is well formed.
    /// </summary>
    public static void SaveWebExportSiteUrl(string url) { PlayerPrefs.SetString(KeyWebExportSiteUrl, url ?? ""); PlayerPrefs.Save(); }
    // Whether this export gets a HOSTED web-viewer page. On by default.
    public static bool GetWebExportHostedViewer() { return PlayerPrefs.GetInt(KeyWebExportHostedViewer, 1) != 0; }
    /// <summary>
    /// The setting defaults to on: its getter passes 1 to GetInt, and unlike most toggles here it
    /// takes no caller fallback.
    /// </summary>
    public static void SaveWebExportHostedViewer(bool on) { PlayerPrefs.SetInt(KeyWebExportHostedViewer, on ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The export textures folder pairs with the export models folder but is a separate key with
    /// its own empty default.
    /// </summary>
    public static string GetExportTexturesFolder() { return PlayerPrefs.GetString(KeyExportTexturesFolder, ""); }
    public static void SaveExportTexturesFolder(string path) { PlayerPrefs.SetString(KeyExportTexturesFolder, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The project and content folders are pinned shortcuts. Saving either one does not change the
    /// last-used project path.
    /// </summary>
    public static string GetProjectFolder() { return PlayerPrefs.GetString(KeyProjectFolder, ""); }
    public static void SaveProjectFolder(string path) { PlayerPrefs.SetString(KeyProjectFolder, path ?? ""); PlayerPrefs.Save(); }
    public static string GetContentDirectory() { return PlayerPrefs.GetString(KeyContentDirectory, ""); }
    public static void SaveContentDirectory(string path) { PlayerPrefs.SetString(KeyContentDirectory, path ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The purpose is resolved to a key first. An unknown purpose has no key, and the method
    /// returns "" without touching PlayerPrefs, the same result as a known purpose with nothing
    /// stored.
    /// </summary>
    public static string GetLastUsedFolder(int purpose)
    {
        string key = LastUsedKey(purpose);
        return key == null ? "" : PlayerPrefs.GetString(key, "");
    }
    /// <summary>
    /// This saves the path under the purpose's last-used key and flushes.
    /// </summary>
    public static void SaveLastUsedFolder(int purpose, string path)
    {
        string key = LastUsedKey(purpose);
        // An unknown purpose is ignored without error: nothing is written and no flush happens, so
        // a wrong index drops the path.
        if (key == null) return;
        PlayerPrefs.SetString(key, path ?? "");
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Maps purpose indices 0 to 4 onto the five last-used folder keys. Any other number, negative
    /// ones included, returns null, which both callers treat as "no such purpose".
    /// </summary>
    private static string LastUsedKey(int purpose)
    {
        if (purpose == 0) return KeyLastImportModel;
        if (purpose == 1) return KeyLastImportTexture;
        // For example, SaveLastUsedFolder(2, path) passes the first two tests and matches here, so
        // the path is stored under KeyLastExportModel.
        if (purpose == 2) return KeyLastExportModel;
        if (purpose == 3) return KeyLastExportTexture;
        if (purpose == 4) return KeyLastProject;
        // Returning null rather than throwing keeps both callers working for an unknown purpose,
        // with each handling the null by its own early exit.
        return null;
    }

    /// <summary>
    /// The textures folder is the pinned reference-image folder. Its getter and setter follow the
    /// same empty-string convention as the other folders.
    /// </summary>
    public static string GetTexturesFolder() { return PlayerPrefs.GetString(KeyTexturesFolder, ""); }
    public static void SaveTexturesFolder(string path) { PlayerPrefs.SetString(KeyTexturesFolder, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The animations folder is a pinned shortcut with an empty default.
    /// </summary>
    public static string GetAnimationsFolder() { return PlayerPrefs.GetString(KeyAnimationsFolder, ""); }
    public static void SaveAnimationsFolder(string path) { PlayerPrefs.SetString(KeyAnimationsFolder, path ?? ""); PlayerPrefs.Save(); }
    // Which model-export format the Export Model window opens on.
    public static int GetExportTarget(int fallback) { return PlayerPrefs.GetInt(KeyExportTarget, fallback); }
    // LightWave subdivision level — 0 = Raw (plain cage).
    public static int GetLwoSubpatchLevel(int fallback) { return PlayerPrefs.GetInt(KeyLwoSubpatchLevel, fallback); }
    /// <summary>
    /// The LightWave level, export target and naming are integers that take their fallback from the
    /// caller. Nothing here checks them against the choices the export window offers.
    /// </summary>
    public static void SaveLwoSubpatchLevel(int v) { PlayerPrefs.SetInt(KeyLwoSubpatchLevel, v); PlayerPrefs.Save(); }
    // Opt-in LightWave Tab hotkey.
    public static bool GetLwoSubpatchTabKey(bool fallback) { return PlayerPrefs.GetInt(KeyLwoSubpatchTabKey, fallback ? 1 : 0) == 1; }
    /// <summary>
    /// The Tab-key flag is read with == 1 and written as 1/0 here, so the two sides agree on every
    /// value this class stores.
    /// </summary>
    public static void SaveLwoSubpatchTabKey(bool v) { PlayerPrefs.SetInt(KeyLwoSubpatchTabKey, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// This setter stores the export target read by GetExportTarget, declared earlier, and flushes
    /// at once.
    /// </summary>
    public static void SaveExportTarget(int v) { PlayerPrefs.SetInt(KeyExportTarget, v); PlayerPrefs.Save(); }
    // Export file-naming mode.
    public static int GetExportNaming(int fallback) { return PlayerPrefs.GetInt(KeyExportNaming, fallback); }
    /// <summary>
    /// The naming mode is stored as a plain integer with no range check.
    /// </summary>
    public static void SaveExportNaming(int v) { PlayerPrefs.SetInt(KeyExportNaming, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The shared-texture flag uses the common != 0 test, so any nonzero stored integer reads as
    /// on.
    /// </summary>
    public static bool GetExportSharedTexture(bool fallback) { return PlayerPrefs.GetInt(KeyExportSharedTexture, fallback ? 1 : 0) != 0; }
    public static void SaveExportSharedTexture(bool v) { PlayerPrefs.SetInt(KeyExportSharedTexture, v ? 1 : 0); PlayerPrefs.Save(); }

    // PBR Texture Set — last-used export size (0 = source resolution, no scaling).
    public static int GetPbrDecalExportSize(int fallback) { return PlayerPrefs.GetInt(KeyPbrDecalExportSize, fallback); }
    /// <summary>
    /// Zero is stored like any other size, and nothing here clamps the value.
    /// </summary>
    public static void SavePbrDecalExportSize(int v) { PlayerPrefs.SetInt(KeyPbrDecalExportSize, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The export window's folder is its own key, distinct from the export output folders and the
    /// last-used export paths.
    /// </summary>
    public static string GetExportWindowFolder() { return PlayerPrefs.GetString(KeyExportWindowFolder, ""); }
    public static void SaveExportWindowFolder(string path) { PlayerPrefs.SetString(KeyExportWindowFolder, path ?? ""); PlayerPrefs.Save(); }

    /// <summary>
    /// The measure export format is an integer read with the caller's fallback when absent.
    /// </summary>
    public static int GetMeasureExportFormat(int fallback) { return PlayerPrefs.GetInt(KeyMeasureExportFormat, fallback); }
    public static void SaveMeasureExportFormat(int v) { PlayerPrefs.SetInt(KeyMeasureExportFormat, v); PlayerPrefs.Save(); }
    // Diagnosis key window position.
    public static float GetDiagnosisKeyX(float fallback) { return PlayerPrefs.GetFloat(KeyDiagnosisKeyX, fallback); }
    public static float GetDiagnosisKeyY(float fallback) { return PlayerPrefs.GetFloat(KeyDiagnosisKeyY, fallback); }
    /// <summary>
    /// Writes X and Y before a single flush, so both coordinates are saved by the same call. The
    /// getters read them one at a time, each with its own fallback.
    /// </summary>
    public static void SaveDiagnosisKeyPosition(float x, float y) { PlayerPrefs.SetFloat(KeyDiagnosisKeyX, x); PlayerPrefs.SetFloat(KeyDiagnosisKeyY, y); PlayerPrefs.Save(); }
    // Art Critic window position.
    public static float GetArtCriticX(float fallback) { return PlayerPrefs.GetFloat(KeyArtCriticX, fallback); }
    public static float GetArtCriticY(float fallback) { return PlayerPrefs.GetFloat(KeyArtCriticY, fallback); }
    /// <summary>
    /// This uses the same pattern as the diagnosis key position: two SetFloat calls, then one
    /// flush.
    /// </summary>
    public static void SaveArtCriticPosition(float x, float y) { PlayerPrefs.SetFloat(KeyArtCriticX, x); PlayerPrefs.SetFloat(KeyArtCriticY, y); PlayerPrefs.Save(); }
    // Screenshot Builder settings — width, aspect index, background mode, view mode, and the reel's
    // starting vertical tilt.
    public static int GetScreenshotWidth(int fallback) { return PlayerPrefs.GetInt(KeyScreenshotWidth, fallback); }
    /// <summary>
    /// The screenshot width is an integer stored as given; the caller chooses any limits.
    /// </summary>
    public static void SaveScreenshotWidth(int v) { PlayerPrefs.SetInt(KeyScreenshotWidth, v); PlayerPrefs.Save(); }
    public static int GetScreenshotAspect(int fallback) { return PlayerPrefs.GetInt(KeyScreenshotAspect, fallback); }
    /// <summary>
    /// The aspect is an index stored as a plain integer.
    /// </summary>
    public static void SaveScreenshotAspect(int v) { PlayerPrefs.SetInt(KeyScreenshotAspect, v); PlayerPrefs.Save(); }
    public static int GetScreenshotBackground(int fallback) { return PlayerPrefs.GetInt(KeyScreenshotBg, fallback); }
    /// <summary>
    /// The background mode is an integer choice with no range check here.
    /// </summary>
    public static void SaveScreenshotBackground(int v) { PlayerPrefs.SetInt(KeyScreenshotBg, v); PlayerPrefs.Save(); }
    public static int GetScreenshotMode(int fallback) { return PlayerPrefs.GetInt(KeyScreenshotMode, fallback); }
    /// <summary>
    /// The view mode is an integer choice read with the caller's fallback.
    /// </summary>
    public static void SaveScreenshotMode(int v) { PlayerPrefs.SetInt(KeyScreenshotMode, v); PlayerPrefs.Save(); }
    public static float GetScreenshotSpinTop(float fallback) { return PlayerPrefs.GetFloat(KeyScreenshotSpinTop, fallback); }
    /// <summary>
    /// The spin-top tilt is the one float in the screenshot group.
    /// </summary>
    public static void SaveScreenshotSpinTop(float v) { PlayerPrefs.SetFloat(KeyScreenshotSpinTop, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The UI scale is stored unclamped. HasUIScale, below, tells a scale that was chosen from the
    /// fallback.
    /// </summary>
    public static float GetUIScale(float fallback) { return PlayerPrefs.GetFloat(KeyUIScale, fallback); }
    public static void SaveUIScale(float v) { PlayerPrefs.SetFloat(KeyUIScale, v); PlayerPrefs.Save(); }
    /// <summary>Whether a UI scale has ever been chosen.</summary>
    public static bool HasUIScale() { return PlayerPrefs.HasKey(KeyUIScale); }
    /// <summary>The UIScaler build that last set the UI scale (0 = never).</summary>
    public static int GetUIScaleAutoFitGen() { return PlayerPrefs.GetInt(KeyUIScaleAutoFitGen, 0); }
    /// <summary>
    /// The generation number is written as given, with no check that it grows over time.
    /// </summary>
    public static void SaveUIScaleAutoFitGen(int v) { PlayerPrefs.SetInt(KeyUIScaleAutoFitGen, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The sidebar width is a float read with the caller's fallback when absent.
    /// </summary>
    public static float GetSidebarWidth(float fallback) { return PlayerPrefs.GetFloat(KeySidebarWidth, fallback); }
    public static void SaveSidebarWidth(float v) { PlayerPrefs.SetFloat(KeySidebarWidth, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The fallback applies only to an absent key; a page saved from null reads back as "".
    /// </summary>
    public static string GetStartWindowPage(string fallback) { return PlayerPrefs.GetString(KeyStartWindowPage, fallback); }
    public static void SaveStartWindowPage(string v) { PlayerPrefs.SetString(KeyStartWindowPage, v ?? ""); PlayerPrefs.Save(); }
    public static float GetStartWindowWidth(float fallback) { return PlayerPrefs.GetFloat(KeyStartWindowW, fallback); }
    public static float GetStartWindowHeight(float fallback) { return PlayerPrefs.GetFloat(KeyStartWindowH, fallback); }
    /// <summary>
    /// Writes width and height, then flushes once, so the two keys are always saved by the same
    /// call.
    /// </summary>
    public static void SaveStartWindowSize(float w, float h)
    {
        PlayerPrefs.SetFloat(KeyStartWindowW, w);
        PlayerPrefs.SetFloat(KeyStartWindowH, h);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// The tutorial-seen flag is read against zero, so any nonzero stored integer reads as seen.
    /// </summary>
    public static bool GetTutorialSeen(bool fallback) { return PlayerPrefs.GetInt(KeyTutorialSeen, fallback ? 1 : 0) != 0; }
    public static void SaveTutorialSeen(bool v) { PlayerPrefs.SetInt(KeyTutorialSeen, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The dock-label flag uses the common 1/0 encoding with the caller's fallback when absent.
    /// </summary>
    public static bool GetDockLabels(bool fallback) { return PlayerPrefs.GetInt(KeyDockLabels, fallback ? 1 : 0) != 0; }
    public static void SaveDockLabels(bool v) { PlayerPrefs.SetInt(KeyDockLabels, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The auto-transparent flag is a plain 1/0 toggle.
    /// </summary>
    public static bool GetAutoTransparent(bool fallback) { return PlayerPrefs.GetInt(KeyAutoTransparent, fallback ? 1 : 0) != 0; }
    public static void SaveAutoTransparent(bool v) { PlayerPrefs.SetInt(KeyAutoTransparent, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The AI tools flag is stored as 1/0; whether any tools are shown is decided by the code that
    /// reads it.
    /// </summary>
    public static bool GetAiToolsEnabled(bool fallback) { return PlayerPrefs.GetInt(KeyAiTools, fallback ? 1 : 0) != 0; }
    public static void SaveAiToolsEnabled(bool v) { PlayerPrefs.SetInt(KeyAiTools, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The autosave flag uses the common 1/0 encoding.
    /// </summary>
    public static bool GetAutosaveEnabled(bool fallback) { return PlayerPrefs.GetInt(KeyAutosaveEnabled, fallback ? 1 : 0) != 0; }
    public static void SaveAutosaveEnabled(bool v) { PlayerPrefs.SetInt(KeyAutosaveEnabled, v ? 1 : 0); PlayerPrefs.Save(); }

    // Whether the app checks for a new build when it launches.
    public static bool GetUpdateCheckOnStartup(bool fallback) { return PlayerPrefs.GetInt(KeyUpdateCheckOnStartup, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The update-check flag is stored as 1/0 and flushed at once.
    /// </summary>
    public static void SaveUpdateCheckOnStartup(bool v) { PlayerPrefs.SetInt(KeyUpdateCheckOnStartup, v ? 1 : 0); PlayerPrefs.Save(); }

    // Whether a loaded model file is watched for changes made by another app,
    // with a reload prompt.
    public static bool GetModelWatch(bool fallback) { return PlayerPrefs.GetInt(KeyModelWatch, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The model-watch flag is stored as 1/0 and flushed at once.
    /// </summary>
    public static void SaveModelWatch(bool v) { PlayerPrefs.SetInt(KeyModelWatch, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// Checks only the hue key. Because SaveInterfaceColor writes all three channels together, a
    /// present hue means saturation and value were saved with it.
    /// </summary>
    public static bool HasInterfaceColor() { return PlayerPrefs.HasKey(KeyTintHue); }
    /// <summary>
    /// Writes the three channels back to back and flushes once at the end, rather than once per
    /// channel.
    /// </summary>
    public static void SaveInterfaceColor(float hue, float saturation, float value)
    {
        PlayerPrefs.SetFloat(KeyTintHue, hue);
        PlayerPrefs.SetFloat(KeyTintSat, saturation);
        PlayerPrefs.SetFloat(KeyTintVal, value);
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Each tint channel is read separately with its own fallback, and none is clamped.
    /// </summary>
    public static float GetTintHue(float fallback) { return PlayerPrefs.GetFloat(KeyTintHue, fallback); }
    public static float GetTintSaturation(float fallback) { return PlayerPrefs.GetFloat(KeyTintSat, fallback); }
    public static float GetTintValue(float fallback) { return PlayerPrefs.GetFloat(KeyTintVal, fallback); }

    /// <summary>
    /// A resolution that was never chosen can be told apart from one equal to the fallback only
    /// through this Has check.
    /// </summary>
    public static bool HasPaintResolution() { return PlayerPrefs.HasKey(KeyPaintResolution); }
    public static int GetPaintResolution(int fallback) { return PlayerPrefs.GetInt(KeyPaintResolution, fallback); }
    public static void SavePaintResolution(int resolution) { PlayerPrefs.SetInt(KeyPaintResolution, resolution); PlayerPrefs.Save(); }

    /// <summary>
    /// HasLineDensity works the same way as HasPaintResolution, checking for the key rather than
    /// its value.
    /// </summary>
    public static bool HasLineDensity() { return PlayerPrefs.HasKey(KeyLineDensity); }
    public static float GetLineDensity(float fallback) { return PlayerPrefs.GetFloat(KeyLineDensity, fallback); }
    public static void SaveLineDensity(float density) { PlayerPrefs.SetFloat(KeyLineDensity, density); PlayerPrefs.Save(); }

    /// <summary>
    /// The gradient on flag uses the 1/0 encoding.
    /// </summary>
    public static bool GetGradientOn(bool fallback) { return PlayerPrefs.GetInt(KeyGradientOn, fallback ? 1 : 0) != 0; }
    public static void SaveGradientOn(bool v) { PlayerPrefs.SetInt(KeyGradientOn, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The fill mode is a plain integer with no range check.
    /// </summary>
    public static int GetGradientFillMode(int fallback) { return PlayerPrefs.GetInt(KeyGradientFillMode, fallback); }
    public static void SaveGradientFillMode(int v) { PlayerPrefs.SetInt(KeyGradientFillMode, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The start and end colors go through ReadColor and WriteColor, so they round-trip through
    /// 8-bit hex and each channel comes back as a multiple of 1/255.
    /// </summary>
    public static Color GetGradientStart(Color fallback) { return ReadColor(KeyGradientStart, fallback); }
    public static void SaveGradientStart(Color c) { WriteColor(KeyGradientStart, c); }
    public static Color GetGradientEnd(Color fallback) { return ReadColor(KeyGradientEnd, fallback); }
    public static void SaveGradientEnd(Color c) { WriteColor(KeyGradientEnd, c); }
    /// <summary>
    /// The stops text is returned as stored; an empty saved string does not trigger the fallback.
    /// </summary>
    public static string GetGradientStops(string fallback) { return PlayerPrefs.GetString(KeyGradientStops, fallback); }
    public static void SaveGradientStops(string v) { PlayerPrefs.SetString(KeyGradientStops, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The preset is an integer index stored as given.
    /// </summary>
    public static int GetGradientPreset(int fallback) { return PlayerPrefs.GetInt(KeyGradientPreset, fallback); }
    public static void SaveGradientPreset(int v) { PlayerPrefs.SetInt(KeyGradientPreset, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The brush length is an unclamped float.
    /// </summary>
    public static float GetGradientBrushLength(float fallback) { return PlayerPrefs.GetFloat(KeyGradientBrushLength, fallback); }
    public static void SaveGradientBrushLength(float v) { PlayerPrefs.SetFloat(KeyGradientBrushLength, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Returns the fallback when the key is absent or empty and when the stored text fails to
    /// parse. Otherwise it returns the color that TryParseHtmlString reads from the stored text.
    /// </summary>
    private static Color ReadColor(string key, Color fallback)
    {
        var s = PlayerPrefs.GetString(key, "");
        // Checks for empty first, so an absent key, which GetString returns as "", never reaches
        // the parser.
        if (string.IsNullOrEmpty(s)) return fallback;
        Color c;
        // TryParseHtmlString accepts the "#RRGGBBAA" text that WriteColor produces, so a color it
        // wrote reads back as the same 8-bit-per-channel value.
        return ColorUtility.TryParseHtmlString(s, out c) ? c : fallback;
    }
    /// <summary>
    /// Encodes the color as "#" plus eight hex digits through ToHtmlStringRGBA, then flushes;
    /// opaque pure red, for example, is stored as "#FF0000FF".
    /// </summary>
    private static void WriteColor(string key, Color c)
    {
        // Two hex digits per channel cannot hold components above 1, so the stored text is limited
        // to the 0..1 range at 1/255 steps.
        PlayerPrefs.SetString(key, "#" + ColorUtility.ToHtmlStringRGBA(c));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// The click-drag threshold also has a Has check, so a caller can tell a stored threshold from
    /// its own default.
    /// </summary>
    public static bool HasClickDragThreshold() { return PlayerPrefs.HasKey(KeyClickDragThreshold); }
    public static float GetClickDragThreshold(float fallback) { return PlayerPrefs.GetFloat(KeyClickDragThreshold, fallback); }
    public static void SaveClickDragThreshold(float pixels) { PlayerPrefs.SetFloat(KeyClickDragThreshold, pixels); PlayerPrefs.Save(); }

    /// <summary>
    /// The brush radius is stored as given. Like the other brush floats, it has no clamp in either
    /// direction.
    /// </summary>
    public static float GetBrushRadius(float fallback) { return PlayerPrefs.GetFloat(KeyBrushRadius, fallback); }
    public static void SaveBrushRadius(float v) { PlayerPrefs.SetFloat(KeyBrushRadius, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Opacity and hardness are unclamped floats; any 0..1 limit is applied by the caller.
    /// </summary>
    public static float GetBrushOpacity(float fallback) { return PlayerPrefs.GetFloat(KeyBrushOpacity, fallback); }
    public static void SaveBrushOpacity(float v) { PlayerPrefs.SetFloat(KeyBrushOpacity, v); PlayerPrefs.Save(); }
    public static float GetBrushHardness(float fallback) { return PlayerPrefs.GetFloat(KeyBrushHardness, fallback); }
    public static void SaveBrushHardness(float v) { PlayerPrefs.SetFloat(KeyBrushHardness, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The wrapping value is a float, not a flag, so intermediate values are kept as given.
    /// </summary>
    public static float GetBrushWrapping(float fallback) { return PlayerPrefs.GetFloat(KeyBrushWrapping, fallback); }
    public static void SaveBrushWrapping(float v) { PlayerPrefs.SetFloat(KeyBrushWrapping, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The rotation and rotation jitter are separate floats, read with their own fallbacks.
    /// </summary>
    public static float GetBrushRotation(float fallback) { return PlayerPrefs.GetFloat(KeyBrushRotation, fallback); }
    public static void SaveBrushRotation(float v) { PlayerPrefs.SetFloat(KeyBrushRotation, v); PlayerPrefs.Save(); }
    public static float GetBrushRotationJitter(float fallback) { return PlayerPrefs.GetFloat(KeyBrushRotationJitter, fallback); }
    public static void SaveBrushRotationJitter(float v) { PlayerPrefs.SetFloat(KeyBrushRotationJitter, v); PlayerPrefs.Save(); }
    /// <summary>
    /// These are the getters for the five breakup floats. Their only setter is SaveBreakup below,
    /// which writes all five at once.
    /// </summary>
    public static float GetBreakupHue(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupHue, fallback); }
    public static float GetBreakupSaturation(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupSat, fallback); }
    public static float GetBreakupValue(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupValue, fallback); }
    public static float GetBreakupWarmCool(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupWarmCool, fallback); }
    public static float GetBreakupWander(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupWander, fallback); }
    public static bool GetBreakupPerStroke(bool fallback) { return PlayerPrefs.GetInt(KeyBreakupPerStroke, fallback ? 1 : 0) == 1; }
    public static void SaveBreakupPerStroke(bool v) { PlayerPrefs.SetInt(KeyBreakupPerStroke, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// Purity has its own setter, so it can change without rewriting the other breakup values.
    /// </summary>
    public static float GetBreakupPurity(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupPurity, fallback); }
    public static void SaveBreakupPurity(float v) { PlayerPrefs.SetFloat(KeyBreakupPurity, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Writes hue, saturation, value, warm/cool and wander back to back and flushes once at the
    /// end, rather than five times.
    /// </summary>
    public static void SaveBreakup(float hue, float sat, float value, float warmCool, float wander)
    {
        PlayerPrefs.SetFloat(KeyBreakupHue, hue); PlayerPrefs.SetFloat(KeyBreakupSat, sat);
        PlayerPrefs.SetFloat(KeyBreakupValue, value); PlayerPrefs.SetFloat(KeyBreakupWarmCool, warmCool);
        PlayerPrefs.SetFloat(KeyBreakupWander, wander); PlayerPrefs.Save();
    }
    /// <summary>
    /// The ideal texel target is a float with the caller's fallback when absent.
    /// </summary>
    public static float GetIdealTexelTarget(float fallback) { return PlayerPrefs.GetFloat(KeyIdealTexelTarget, fallback); }
    public static void SaveIdealTexelTarget(float v) { PlayerPrefs.SetFloat(KeyIdealTexelTarget, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The spacing is stored as given, with no lower bound.
    /// </summary>
    public static float GetBrushSpacing(float fallback) { return PlayerPrefs.GetFloat(KeyBrushSpacing, fallback); }
    public static void SaveBrushSpacing(float v) { PlayerPrefs.SetFloat(KeyBrushSpacing, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Reads with == 1, consistent with the 1/0 its setter writes.
    /// </summary>
    public static bool GetBrushFollowStroke(bool fallback) { return PlayerPrefs.GetInt(KeyBrushFollowStroke, fallback ? 1 : 0) == 1; }
    public static void SaveBrushFollowStroke(bool v) { PlayerPrefs.SetInt(KeyBrushFollowStroke, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// Reads the enum as an integer, using Auto's value as the default when the key is absent.
    /// </summary>
    public static ImageBrushMode LoadImageBrushMode()
    {
        int v = PlayerPrefs.GetInt(KeyImageBrushMode, (int)ImageBrushMode.Auto);
        // A stored 3 or -1 returns Auto, while a stored 1 is cast straight to the enum member with
        // that value.
        return v < 0 || v > 2 ? ImageBrushMode.Auto : (ImageBrushMode)v;
    }
    /// <summary>
    /// Casts the enum to its integer before storing; LoadImageBrushMode above applies the range
    /// check on the way back.
    /// </summary>
    public static void SaveImageBrushMode(ImageBrushMode v) { PlayerPrefs.SetInt(KeyImageBrushMode, (int)v); PlayerPrefs.Save(); }
    /// <summary>
    /// Reads with == 1, matching its 1/0 setter.
    /// </summary>
    public static bool GetBrushStickToSurface(bool fallback) { return PlayerPrefs.GetInt(KeyBrushStickToSurface, fallback ? 1 : 0) == 1; }
    public static void SaveBrushStickToSurface(bool v) { PlayerPrefs.SetInt(KeyBrushStickToSurface, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The orientation is a plain integer choice.
    /// </summary>
    public static int GetBrushOrientation(int fallback) { return PlayerPrefs.GetInt(KeyBrushOrientation, fallback); }
    public static void SaveBrushOrientation(int v) { PlayerPrefs.SetInt(KeyBrushOrientation, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The tiling flag and tile size are separate keys, so the size is kept while tiling is off.
    /// </summary>
    public static bool GetBrushTiling(bool fallback) { return PlayerPrefs.GetInt(KeyBrushTiling, fallback ? 1 : 0) != 0; }
    public static void SaveBrushTiling(bool v) { PlayerPrefs.SetInt(KeyBrushTiling, v ? 1 : 0); PlayerPrefs.Save(); }
    public static float GetBrushTileSize(float fallback) { return PlayerPrefs.GetFloat(KeyBrushTileSize, fallback); }
    public static void SaveBrushTileSize(float v) { PlayerPrefs.SetFloat(KeyBrushTileSize, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The random-offset flag uses the common != 0 test.
    /// </summary>
    public static bool GetBrushRandomOffset(bool fallback) { return PlayerPrefs.GetInt(KeyBrushRandomOffset, fallback ? 1 : 0) != 0; }
    public static void SaveBrushRandomOffset(bool v) { PlayerPrefs.SetInt(KeyBrushRandomOffset, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The anchor-to-model flag uses the common != 0 test.
    /// </summary>
    public static bool GetBrushTileAnchorToModel(bool fallback) { return PlayerPrefs.GetInt(KeyBrushTileAnchorToModel, fallback ? 1 : 0) != 0; }
    public static void SaveBrushTileAnchorToModel(bool v) { PlayerPrefs.SetInt(KeyBrushTileAnchorToModel, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The auto-white flag is stored as 1/0.
    /// </summary>
    public static bool GetTextureAutoWhite(bool fallback) { return PlayerPrefs.GetInt(KeyTextureAutoWhite, fallback ? 1 : 0) != 0; }
    public static void SaveTextureAutoWhite(bool v) { PlayerPrefs.SetInt(KeyTextureAutoWhite, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// Returns the stored preset name, or the fallback only when no key exists.
    /// </summary>
    public static string GetBrushPreset(string fallback)
    {
        return PlayerPrefs.GetString(KeyBrushPreset, fallback);
    }
    public static void SaveBrushPreset(string v)
    {
        // Null becomes "", so saving null still creates the key and later reads return "" rather
        // than the fallback.
        PlayerPrefs.SetString(KeyBrushPreset, v ?? "");
        PlayerPrefs.Save();
    }
    /// <summary>
    /// The photo material tile count is an integer stored as given.
    /// </summary>
    public static int GetPhotoMaterialTiles(int fallback) { return PlayerPrefs.GetInt(KeyPhotoMaterialTiles, fallback); }
    public static void SavePhotoMaterialTiles(int v) { PlayerPrefs.SetInt(KeyPhotoMaterialTiles, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The cut-stretched flag is stored as 1/0.
    /// </summary>
    public static bool GetPhotoMeshCutStretched(bool fallback) { return PlayerPrefs.GetInt(KeyPhotoMeshCutStretched, fallback ? 1 : 0) != 0; }
    public static void SavePhotoMeshCutStretched(bool v) { PlayerPrefs.SetInt(KeyPhotoMeshCutStretched, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The auto seam-fix flag is stored as 1/0.
    /// </summary>
    public static bool GetAutoSeamFix(bool fallback) { return PlayerPrefs.GetInt(KeyAutoSeamFix, fallback ? 1 : 0) != 0; }
    public static void SaveAutoSeamFix(bool v) { PlayerPrefs.SetInt(KeyAutoSeamFix, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>Texels per chart; 0 = match the texture's free padding.</summary>
    public static int GetSeamFixSize() { return Mathf.Clamp(PlayerPrefs.GetInt(KeySeamFixSize, 0), 0, 128); }
    /// <summary>
    /// Clamps before writing, so SaveSeamFixSize(200) stores 128 and SaveSeamFixSize(-5) stores 0.
    /// The getter clamps again, so any integer under this key reads back within 0..128.
    /// </summary>
    public static void SaveSeamFixSize(int v) { PlayerPrefs.SetInt(KeySeamFixSize, Mathf.Clamp(v, 0, 128)); PlayerPrefs.Save(); }
    /// <summary>
    /// The mirror sample-all flag uses the 1/0 encoding.
    /// </summary>
    public static bool GetMirrorSampleAllLayers(bool fallback) { return PlayerPrefs.GetInt(KeyMirrorSampleAll, fallback ? 1 : 0) != 0; }
    public static void SaveMirrorSampleAllLayers(bool v) { PlayerPrefs.SetInt(KeyMirrorSampleAll, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The blur amount and falloff are two unclamped floats.
    /// </summary>
    public static float GetBlurAmount(float fallback) { return PlayerPrefs.GetFloat(KeyBlurAmount, fallback); }
    public static void SaveBlurAmount(float v) { PlayerPrefs.SetFloat(KeyBlurAmount, v); PlayerPrefs.Save(); }
    public static float GetBlurFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyBlurFalloff, fallback); }
    public static void SaveBlurFalloff(float v) { PlayerPrefs.SetFloat(KeyBlurFalloff, v); PlayerPrefs.Save(); }

    /// <summary>
    /// Reads as true when the stored integer is nonzero, which in this setting means burn.
    /// </summary>
    public static bool GetDodgeBurnIsBurn(bool fallback) { return PlayerPrefs.GetInt(KeyDodgeBurnIsBurn, fallback ? 1 : 0) != 0; }
    public static void SaveDodgeBurnIsBurn(bool v) { PlayerPrefs.SetInt(KeyDodgeBurnIsBurn, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// Exposure and falloff are floats stored without clamping.
    /// </summary>
    public static float GetDodgeBurnExposure(float fallback) { return PlayerPrefs.GetFloat(KeyDodgeBurnExposure, fallback); }
    public static void SaveDodgeBurnExposure(float v) { PlayerPrefs.SetFloat(KeyDodgeBurnExposure, v); PlayerPrefs.Save(); }
    public static float GetDodgeBurnFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyDodgeBurnFalloff, fallback); }
    public static void SaveDodgeBurnFalloff(float v) { PlayerPrefs.SetFloat(KeyDodgeBurnFalloff, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The range is stored as an integer, unlike the float exposure and falloff.
    /// </summary>
    public static int GetDodgeBurnRange(int fallback) { return PlayerPrefs.GetInt(KeyDodgeBurnRange, fallback); }
    public static void SaveDodgeBurnRange(int v) { PlayerPrefs.SetInt(KeyDodgeBurnRange, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The glow amount, intensity and falloff are floats stored as given.
    /// </summary>
    public static float GetGlowAmount(float fallback) { return PlayerPrefs.GetFloat(KeyGlowAmount, fallback); }
    public static void SaveGlowAmount(float v) { PlayerPrefs.SetFloat(KeyGlowAmount, v); PlayerPrefs.Save(); }
    public static float GetGlowIntensity(float fallback) { return PlayerPrefs.GetFloat(KeyGlowIntensity, fallback); }
    public static void SaveGlowIntensity(float v) { PlayerPrefs.SetFloat(KeyGlowIntensity, v); PlayerPrefs.Save(); }
    public static float GetGlowFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyGlowFalloff, fallback); }
    public static void SaveGlowFalloff(float v) { PlayerPrefs.SetFloat(KeyGlowFalloff, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The sharpen amount and falloff are unclamped floats.
    /// </summary>
    public static float GetSharpenAmount(float fallback) { return PlayerPrefs.GetFloat(KeySharpenAmount, fallback); }
    public static void SaveSharpenAmount(float v) { PlayerPrefs.SetFloat(KeySharpenAmount, v); PlayerPrefs.Save(); }
    public static float GetSharpenFalloff(float fallback) { return PlayerPrefs.GetFloat(KeySharpenFalloff, fallback); }
    public static void SaveSharpenFalloff(float v) { PlayerPrefs.SetFloat(KeySharpenFalloff, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The thin amount and falloff are unclamped floats; only the edge mode below is clamped.
    /// </summary>
    public static float GetThinAmount(float fallback) { return PlayerPrefs.GetFloat(KeyThinAmount, fallback); }
    public static void SaveThinAmount(float v) { PlayerPrefs.SetFloat(KeyThinAmount, v); PlayerPrefs.Save(); }
    public static float GetThinFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyThinFalloff, fallback); }
    public static void SaveThinFalloff(float v) { PlayerPrefs.SetFloat(KeyThinFalloff, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Clamps the stored value and the fallback alike: GetThinEdgeMode(5) on an empty store returns
    /// 2, and a stored -1 returns 0.
    /// </summary>
    public static int GetThinEdgeMode(int fallback) { return Mathf.Clamp(PlayerPrefs.GetInt(KeyThinEdgeMode, fallback), 0, 2); }
    /// <summary>
    /// Clamping on write as well means no out-of-range mode is ever stored through this method.
    /// </summary>
    public static void SaveThinEdgeMode(int v) { PlayerPrefs.SetInt(KeyThinEdgeMode, Mathf.Clamp(v, 0, 2)); PlayerPrefs.Save(); }

    // ---- Smudge ----
    public static float GetSmudgeStrength(float fallback) { return PlayerPrefs.GetFloat(KeySmudgeStrength, fallback); }
    /// <summary>
    /// The smudge strength is stored without a range check.
    /// </summary>
    public static void SaveSmudgeStrength(float v) { PlayerPrefs.SetFloat(KeySmudgeStrength, v); PlayerPrefs.Save(); }
    public static float GetSmudgeFalloff(float fallback) { return PlayerPrefs.GetFloat(KeySmudgeFalloff, fallback); }
    /// <summary>
    /// The smudge falloff is stored without a range check.
    /// </summary>
    public static void SaveSmudgeFalloff(float v) { PlayerPrefs.SetFloat(KeySmudgeFalloff, v); PlayerPrefs.Save(); }

    // ---- Streak ----
    public static float GetStreakAmount(float fallback) { return PlayerPrefs.GetFloat(KeyStreakAmount, fallback); }
    /// <summary>
    /// The streak amount is read and written under its own key string exactly as declared.
    /// </summary>
    public static void SaveStreakAmount(float v) { PlayerPrefs.SetFloat(KeyStreakAmount, v); PlayerPrefs.Save(); }
    public static float GetStreakFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyStreakFalloff, fallback); }
    public static void SaveStreakFalloff(float v) { PlayerPrefs.SetFloat(KeyStreakFalloff, v); PlayerPrefs.Save(); }
    public static float GetStreakMomentum(float fallback) { return PlayerPrefs.GetFloat(KeyStreakMomentum, fallback); }
    public static void SaveStreakMomentum(float v) { PlayerPrefs.SetFloat(KeyStreakMomentum, v); PlayerPrefs.Save(); }
    public static float GetStreakRunLife(float fallback) { return PlayerPrefs.GetFloat(KeyStreakRunLife, fallback); }
    public static void SaveStreakRunLife(float v) { PlayerPrefs.SetFloat(KeyStreakRunLife, v); PlayerPrefs.Save(); }
    public static float GetStreakRunSpeed(float fallback) { return PlayerPrefs.GetFloat(KeyStreakRunSpeed, fallback); }
    public static void SaveStreakRunSpeed(float v) { PlayerPrefs.SetFloat(KeyStreakRunSpeed, v); PlayerPrefs.Save(); }
    public static float GetStreakDripMin(float fallback) { return PlayerPrefs.GetFloat(KeyStreakDripMin, fallback); }
    /// <summary>
    /// The minimum and maximum drip values are separate keys with independent fallbacks.
    /// </summary>
    public static void SaveStreakDripMin(float v) { PlayerPrefs.SetFloat(KeyStreakDripMin, v); PlayerPrefs.Save(); }
    public static float GetStreakDripMax(float fallback) { return PlayerPrefs.GetFloat(KeyStreakDripMax, fallback); }
    public static void SaveStreakDripMax(float v) { PlayerPrefs.SetFloat(KeyStreakDripMax, v); PlayerPrefs.Save(); }
    public static float GetStreakSpawnRate(float fallback) { return PlayerPrefs.GetFloat(KeyStreakSpawnRate, fallback); }
    public static void SaveStreakSpawnRate(float v) { PlayerPrefs.SetFloat(KeyStreakSpawnRate, v); PlayerPrefs.Save(); }
    public static float GetStreakWander(float fallback) { return PlayerPrefs.GetFloat(KeyStreakWander, fallback); }
    public static void SaveStreakWander(float v) { PlayerPrefs.SetFloat(KeyStreakWander, v); PlayerPrefs.Save(); }
    public static float GetStreakSourceFade(float fallback) { return PlayerPrefs.GetFloat(KeyStreakSourceFade, fallback); }
    public static void SaveStreakSourceFade(float v) { PlayerPrefs.SetFloat(KeyStreakSourceFade, v); PlayerPrefs.Save(); }
    public static float GetStreakSourceMin(float fallback) { return PlayerPrefs.GetFloat(KeyStreakSourceMin, fallback); }
    public static void SaveStreakSourceMin(float v) { PlayerPrefs.SetFloat(KeyStreakSourceMin, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The smoothing value is an integer, unlike the other streak values.
    /// </summary>
    public static int GetStreakSmooth(int fallback) { return PlayerPrefs.GetInt(KeyStreakSmooth, fallback); }
    public static void SaveStreakSmooth(int v) { PlayerPrefs.SetInt(KeyStreakSmooth, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The deposit flag is the only boolean among the streak settings.
    /// </summary>
    public static bool GetStreakDeposit(bool fallback) { return PlayerPrefs.GetInt(KeyStreakDeposit, fallback ? 1 : 0) != 0; }
    public static void SaveStreakDeposit(bool v) { PlayerPrefs.SetInt(KeyStreakDeposit, v ? 1 : 0); PlayerPrefs.Save(); }
    public static float GetStreakGloss(float fallback) { return PlayerPrefs.GetFloat(KeyStreakGloss, fallback); }
    public static void SaveStreakGloss(float v) { PlayerPrefs.SetFloat(KeyStreakGloss, v); PlayerPrefs.Save(); }
    public static float GetStreakBead(float fallback) { return PlayerPrefs.GetFloat(KeyStreakBead, fallback); }
    public static void SaveStreakBead(float v) { PlayerPrefs.SetFloat(KeyStreakBead, v); PlayerPrefs.Save(); }

    // ---- Seed Fill ----
    public static float GetSeedFillTolerance(float fallback) { return PlayerPrefs.GetFloat(KeySeedFillTolerance, fallback); }
    /// <summary>
    /// The tolerance is a float with no range check.
    /// </summary>
    public static void SaveSeedFillTolerance(float v) { PlayerPrefs.SetFloat(KeySeedFillTolerance, v); PlayerPrefs.Save(); }
    public static int GetSeedFillMode(int fallback) { return PlayerPrefs.GetInt(KeySeedFillMode, fallback); }
    /// <summary>
    /// The mode and over settings are integers stored as given.
    /// </summary>
    public static void SaveSeedFillMode(int v) { PlayerPrefs.SetInt(KeySeedFillMode, v); PlayerPrefs.Save(); }
    public static int GetSeedFillOver(int fallback) { return PlayerPrefs.GetInt(KeySeedFillOver, fallback); }
    public static void SaveSeedFillOver(int v) { PlayerPrefs.SetInt(KeySeedFillOver, v); PlayerPrefs.Save(); }

    // ---- Selection tool ----
    public static int GetRegionApplyMode(int fallback) { return PlayerPrefs.GetInt(KeyRegionApplyMode, fallback); }
    /// <summary>
    /// The region apply mode is an integer choice.
    /// </summary>
    public static void SaveRegionApplyMode(int v) { PlayerPrefs.SetInt(KeyRegionApplyMode, v); PlayerPrefs.Save(); }
    public static int GetRegionShapeMode(int fallback) { return PlayerPrefs.GetInt(KeyRegionShapeMode, fallback); }
    /// <summary>
    /// The region shape mode is separate from the selection tracer's shape mode below.
    /// </summary>
    public static void SaveRegionShapeMode(int v) { PlayerPrefs.SetInt(KeyRegionShapeMode, v); PlayerPrefs.Save(); }
    // The selection tracer's own outline width and shape mode — distinct from the Seed Fill
    // tool's settings above.
    public static float GetSelectionLineWidth(float fallback) { return PlayerPrefs.GetFloat("smp.selection.linewidth", fallback); }
    /// <summary>
    /// Both methods spell out the key "smp.selection.linewidth" as a literal, so the getter and
    /// setter must be kept in step by hand rather than through a shared constant.
    /// </summary>
    public static void SaveSelectionLineWidth(float v) { PlayerPrefs.SetFloat("smp.selection.linewidth", v); PlayerPrefs.Save(); }
    public static int GetSelectionShapeMode(int fallback) { return PlayerPrefs.GetInt("smp.selection.shapemode", fallback); }
    /// <summary>
    /// The shape mode also uses a literal key that must match exactly in both methods.
    /// </summary>
    public static void SaveSelectionShapeMode(int v) { PlayerPrefs.SetInt("smp.selection.shapemode", v); PlayerPrefs.Save(); }

    // ---- Eraser + Eyedropper ----
    public static bool GetEraserLassoMode(bool fallback) { return PlayerPrefs.GetInt(KeyEraserLassoMode, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The lasso flag is read against zero.
    /// </summary>
    public static void SaveEraserLassoMode(bool v) { PlayerPrefs.SetInt(KeyEraserLassoMode, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// Reads with == 1, matching the 1/0 written by SaveEyedropperAverage.
    /// </summary>
    public static bool GetEyedropperAverage(bool fallback) { return PlayerPrefs.GetInt(KeyEyedropperAverage, fallback ? 1 : 0) == 1; }
    public static void SaveEyedropperAverage(bool v) { PlayerPrefs.SetInt(KeyEyedropperAverage, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The averaging radius is an unclamped float.
    /// </summary>
    public static float GetEyedropperAvgRadius(float fallback) { return PlayerPrefs.GetFloat(KeyEyedropperAvgRadius, fallback); }
    public static void SaveEyedropperAvgRadius(float v) { PlayerPrefs.SetFloat(KeyEyedropperAvgRadius, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The key is built on each call by appending the section name to the prefix. A null name
    /// concatenates as empty and yields the bare prefix as the key.
    /// </summary>
    public static bool GetSectionOpen(string sectionName, bool fallback) { return PlayerPrefs.GetInt(KeySectionOpenPrefix + sectionName, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// Saves under the same concatenated key, so a caller must pass exactly the same name to read
    /// the flag back.
    /// </summary>
    public static void SaveSectionOpen(string sectionName, bool open) { PlayerPrefs.SetInt(KeySectionOpenPrefix + sectionName, open ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The brush angle flag is stored as 1/0.
    /// </summary>
    public static bool GetBrushAngleEnabled(bool fallback) { return PlayerPrefs.GetInt(KeyBrushAngleEnabled, fallback ? 1 : 0) != 0; }
    public static void SaveBrushAngleEnabled(bool v) { PlayerPrefs.SetInt(KeyBrushAngleEnabled, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The angle is stored as a float with no wrapping to 0..360.
    /// </summary>
    public static float GetBrushAngleDegrees(float fallback) { return PlayerPrefs.GetFloat(KeyBrushAngleDegrees, fallback); }
    public static void SaveBrushAngleDegrees(float v) { PlayerPrefs.SetFloat(KeyBrushAngleDegrees, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The depth-paint flag is stored as 1/0.
    /// </summary>
    public static bool GetDepthPaintEnabled(bool fallback) { return PlayerPrefs.GetInt(KeyDepthPaintEnabled, fallback ? 1 : 0) != 0; }
    public static void SaveDepthPaintEnabled(bool v) { PlayerPrefs.SetInt(KeyDepthPaintEnabled, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The scene-rig flag is stored as 1/0.
    /// </summary>
    public static bool GetFbxExportSceneRig(bool fallback) { return PlayerPrefs.GetInt(KeyFbxExportSceneRig, fallback ? 1 : 0) != 0; }
    public static void SaveFbxExportSceneRig(bool v) { PlayerPrefs.SetInt(KeyFbxExportSceneRig, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The original-scale flag is stored as 1/0.
    /// </summary>
    public static bool GetExportOriginalScale(bool fallback) { return PlayerPrefs.GetInt(KeyExportOriginalScale, fallback ? 1 : 0) != 0; }
    public static void SaveExportOriginalScale(bool v) { PlayerPrefs.SetInt(KeyExportOriginalScale, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The original-orientation flag is stored as 1/0.
    /// </summary>
    public static bool GetExportOriginalOrientation(bool fallback) { return PlayerPrefs.GetInt(KeyExportOriginalOrientation, fallback ? 1 : 0) != 0; }
    public static void SaveExportOriginalOrientation(bool v) { PlayerPrefs.SetInt(KeyExportOriginalOrientation, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The embed-textures flag is stored as 1/0.
    /// </summary>
    public static bool GetExportEmbedTextures(bool fallback) { return PlayerPrefs.GetInt(KeyExportEmbedTextures, fallback ? 1 : 0) != 0; }
    public static void SaveExportEmbedTextures(bool v) { PlayerPrefs.SetInt(KeyExportEmbedTextures, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The weld-points flag is stored as 1/0.
    /// </summary>
    public static bool GetExportWeldPoints(bool fallback) { return PlayerPrefs.GetInt(KeyExportWeldPoints, fallback ? 1 : 0) != 0; }
    public static void SaveExportWeldPoints(bool v) { PlayerPrefs.SetInt(KeyExportWeldPoints, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The quads-only flag is stored as 1/0.
    /// </summary>
    public static bool GetUVQuadsOnly(bool fallback) { return PlayerPrefs.GetInt(KeyUVQuadsOnly, fallback ? 1 : 0) != 0; }
    public static void SaveUVQuadsOnly(bool v) { PlayerPrefs.SetInt(KeyUVQuadsOnly, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The keep-structure flag is stored as 1/0.
    /// </summary>
    public static bool GetUVKeepStructure(bool fallback) { return PlayerPrefs.GetInt(KeyUVKeepStructure, fallback ? 1 : 0) != 0; }
    public static void SaveUVKeepStructure(bool v) { PlayerPrefs.SetInt(KeyUVKeepStructure, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The radii value is a single float.
    /// </summary>
    public static float GetDepthPaintRadii(float fallback) { return PlayerPrefs.GetFloat(KeyDepthPaintRadii, fallback); }
    public static void SaveDepthPaintRadii(float v) { PlayerPrefs.SetFloat(KeyDepthPaintRadii, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The overlay flag is stored as 1/0.
    /// </summary>
    public static bool GetWireframeOverlay(bool fallback) { return PlayerPrefs.GetInt(KeyWireframeOverlay, fallback ? 1 : 0) != 0; }
    public static void SaveWireframeOverlay(bool v) { PlayerPrefs.SetInt(KeyWireframeOverlay, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The wireframe color uses the hex path, so it falls back to the caller's color when the
    /// stored text is missing or unparseable.
    /// </summary>
    public static Color GetWireframeColor(Color fallback) { return ReadColor(KeyWireframeColor, fallback); }
    public static void SaveWireframeColor(Color c) { WriteColor(KeyWireframeColor, c); }

    /// <summary>Clay ground color -- on: true black, off: the default studio gray.
    /// Purely a viewport display choice.</summary>
    public static bool GetClayTrueBlack(bool fallback) { return PlayerPrefs.GetInt(KeyClayTrueBlack, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The clay ground choice is stored as 1/0.
    /// </summary>
    public static void SaveClayTrueBlack(bool v) { PlayerPrefs.SetInt(KeyClayTrueBlack, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The PBR display flag is stored as 1/0.
    /// </summary>
    public static bool GetPbrDisplay(bool fallback) { return PlayerPrefs.GetInt(KeyPbrDisplay, fallback ? 1 : 0) != 0; }
    public static void SavePbrDisplay(bool v) { PlayerPrefs.SetInt(KeyPbrDisplay, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The gradient backdrop flag is stored as 1/0.
    /// </summary>
    public static bool GetGradientBackdrop(bool fallback) { return PlayerPrefs.GetInt(KeyGradientBackdrop, fallback ? 1 : 0) != 0; }
    public static void SaveGradientBackdrop(bool v) { PlayerPrefs.SetInt(KeyGradientBackdrop, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The import-PBR-maps flag is stored as 1/0.
    /// </summary>
    public static bool GetImportPbrMaps(bool fallback) { return PlayerPrefs.GetInt(KeyImportPbrMaps, fallback ? 1 : 0) != 0; }
    public static void SaveImportPbrMaps(bool v) { PlayerPrefs.SetInt(KeyImportPbrMaps, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The normal strength is an unclamped float.
    /// </summary>
    public static float GetNormalStrength(float fallback) { return PlayerPrefs.GetFloat(KeyNormalStrength, fallback); }
    public static void SaveNormalStrength(float v) { PlayerPrefs.SetFloat(KeyNormalStrength, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The resolution is returned as text; turning it into a number is left to the caller.
    /// </summary>
    public static string GetOnlineRes(string fallback) { return PlayerPrefs.GetString(KeyOnlineRes, fallback); }
    /// <summary>
    /// The value is passed straight to SetString and then flushed.
    /// </summary>
    public static void SaveOnlineRes(string v) { PlayerPrefs.SetString(KeyOnlineRes, v); PlayerPrefs.Save(); }
    /// <summary>Whether the one-time gradient preview thumbnail has been shown this install.</summary>
    public static bool GetGradientPreviewShown(bool fallback) { return PlayerPrefs.GetInt(KeyGradientPreviewShown, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The preview-shown flag is stored as 1/0.
    /// </summary>
    public static void SaveGradientPreviewShown(bool v) { PlayerPrefs.SetInt(KeyGradientPreviewShown, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The all-parts flag is stored as 1/0.
    /// </summary>
    public static bool GetOnlineAllParts(bool fallback) { return PlayerPrefs.GetInt(KeyOnlineAllParts, fallback ? 1 : 0) != 0; }
    public static void SaveOnlineAllParts(bool v) { PlayerPrefs.SetInt(KeyOnlineAllParts, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The tile size is an unclamped float.
    /// </summary>
    public static float GetOnlineTileSize(float fallback) { return PlayerPrefs.GetFloat(KeyOnlineTileSize, fallback); }
    public static void SaveOnlineTileSize(float v) { PlayerPrefs.SetFloat(KeyOnlineTileSize, v); PlayerPrefs.Save(); }
    // Matches the online material's tile size to the model automatically.
    public static bool GetOnlineAutoTileSize(bool fallback) { return PlayerPrefs.GetInt(KeyOnlineAutoTileSize, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The auto tile-size flag is stored as 1/0.
    /// </summary>
    public static void SaveOnlineAutoTileSize(bool v) { PlayerPrefs.SetInt(KeyOnlineAutoTileSize, v ? 1 : 0); PlayerPrefs.Save(); }
    // Deletes the retired online-tiles key.
    public static void ClearLegacyOnlineTiles() { PlayerPrefs.DeleteKey(KeyOnlineTilesLegacy); PlayerPrefs.Save(); }

    /// <summary>
    /// The provider is stored as text and returned as given.
    /// </summary>
    public static string GetOnlineProvider(string fallback) { return PlayerPrefs.GetString(KeyOnlineProvider, fallback); }
    public static void SaveOnlineProvider(string v) { PlayerPrefs.SetString(KeyOnlineProvider, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The credits flag is stored as 1/0.
    /// </summary>
    public static bool GetOnlineCredits(bool fallback) { return PlayerPrefs.GetInt(KeyOnlineCredits, fallback ? 1 : 0) != 0; }
    public static void SaveOnlineCredits(bool v) { PlayerPrefs.SetInt(KeyOnlineCredits, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>The "Online Models &amp; Materials" Tools-menu toggle.</summary>
    public static bool GetOnlineMaterialsEnabled(bool fallback) { return PlayerPrefs.GetInt(KeyOnlineEnabled, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The online materials flag is stored as 1/0.
    /// </summary>
    public static void SaveOnlineMaterialsEnabled(bool v) { PlayerPrefs.SetInt(KeyOnlineEnabled, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The seam overlay flag is stored as 1/0.
    /// </summary>
    public static bool GetUVSeamOverlay(bool fallback) { return PlayerPrefs.GetInt(KeyUVSeamOverlay, fallback ? 1 : 0) != 0; }
    public static void SaveUVSeamOverlay(bool v) { PlayerPrefs.SetInt(KeyUVSeamOverlay, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The grid and axes overlays are separate flags with separate fallbacks.
    /// </summary>
    public static bool GetOriginGrid(bool fallback) { return PlayerPrefs.GetInt(KeyOriginGrid, fallback ? 1 : 0) != 0; }
    public static void SaveOriginGrid(bool v) { PlayerPrefs.SetInt(KeyOriginGrid, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetOriginAxes(bool fallback) { return PlayerPrefs.GetInt(KeyOriginAxes, fallback ? 1 : 0) != 0; }
    public static void SaveOriginAxes(bool v) { PlayerPrefs.SetInt(KeyOriginAxes, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The imperial flag is stored as 1/0.
    /// </summary>
    public static bool GetImperialUnits(bool fallback) { return PlayerPrefs.GetInt(KeyImperialUnits, fallback ? 1 : 0) != 0; }
    public static void SaveImperialUnits(bool v) { PlayerPrefs.SetInt(KeyImperialUnits, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The import silhouette flag is stored as 1/0.
    /// </summary>
    public static bool GetImportSilhouette(bool fallback) { return PlayerPrefs.GetInt(KeyImportSilhouette, fallback ? 1 : 0) != 0; }
    public static void SaveImportSilhouette(bool v) { PlayerPrefs.SetInt(KeyImportSilhouette, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The auto-scale-on-import flag is stored as 1/0.
    /// </summary>
    public static bool GetAutoScaleOnImport(bool fallback) { return PlayerPrefs.GetInt(KeyAutoScaleOnImport, fallback ? 1 : 0) != 0; }
    public static void SaveAutoScaleOnImport(bool v) { PlayerPrefs.SetInt(KeyAutoScaleOnImport, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The bounds-info flag is stored as 1/0.
    /// </summary>
    public static bool GetVisibleBoundsInfo(bool fallback) { return PlayerPrefs.GetInt(KeyVisibleBoundsInfo, fallback ? 1 : 0) != 0; }
    public static void SaveVisibleBoundsInfo(bool v) { PlayerPrefs.SetInt(KeyVisibleBoundsInfo, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The collision-guides flag is stored as 1/0.
    /// </summary>
    public static bool GetCollisionGuides(bool fallback) { return PlayerPrefs.GetInt(KeyCollisionGuides, fallback ? 1 : 0) != 0; }
    public static void SaveCollisionGuides(bool v) { PlayerPrefs.SetInt(KeyCollisionGuides, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The undo step count is returned as stored. Nothing here sets a minimum, so 0 or a negative
    /// number passes through to the caller.
    /// </summary>
    public static int GetUndoSteps(int fallback) { return PlayerPrefs.GetInt(KeyUndoSteps, fallback); }
    public static void SaveUndoSteps(int v) { PlayerPrefs.SetInt(KeyUndoSteps, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The keep-on-save flag is stored as 1/0.
    /// </summary>
    public static bool GetUndoKeepOnSave(bool fallback) { return PlayerPrefs.GetInt(KeyUndoKeepOnSave, fallback ? 1 : 0) != 0; }
    public static void SaveUndoKeepOnSave(bool v) { PlayerPrefs.SetInt(KeyUndoKeepOnSave, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The skip-visibility flag is stored as 1/0.
    /// </summary>
    public static bool GetUndoSkipVisibility(bool fallback) { return PlayerPrefs.GetInt(KeyUndoSkipVisibility, fallback ? 1 : 0) != 0; }
    public static void SaveUndoSkipVisibility(bool v) { PlayerPrefs.SetInt(KeyUndoSkipVisibility, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The texture-only flag is stored as 1/0.
    /// </summary>
    public static bool GetUndoTextureOnly(bool fallback) { return PlayerPrefs.GetInt(KeyUndoTextureOnly, fallback ? 1 : 0) != 0; }
    public static void SaveUndoTextureOnly(bool v) { PlayerPrefs.SetInt(KeyUndoTextureOnly, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The small-steps value is stored as an integer count rather than a flag.
    /// </summary>
    public static int GetUndoSmallSteps(int fallback) { return PlayerPrefs.GetInt(KeyUndoSmallSteps, fallback); }
    public static void SaveUndoSmallSteps(int v) { PlayerPrefs.SetInt(KeyUndoSmallSteps, v); PlayerPrefs.Save(); }

    /// <summary>
    /// The texture export format is an integer choice.
    /// </summary>
    public static int GetTextureExportFormat(int fallback) { return PlayerPrefs.GetInt(KeyTextureExportFormat, fallback); }
    public static void SaveTextureExportFormat(int v) { PlayerPrefs.SetInt(KeyTextureExportFormat, v); PlayerPrefs.Save(); }
    // For the OpenEXR (.exr) export format — 0 = Linear, 1 = Gamma 2.2.
    public static int GetExrColorSpace(int fallback) { return PlayerPrefs.GetInt(KeyExrColorSpace, fallback); }
    /// <summary>
    /// Values other than the two documented ones are stored and returned unchanged.
    /// </summary>
    public static void SaveExrColorSpace(int v) { PlayerPrefs.SetInt(KeyExrColorSpace, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The plain-scroll zoom flag is stored as 1/0.
    /// </summary>
    public static bool GetPlainScrollZooms(bool fallback) { return PlayerPrefs.GetInt(KeyPlainScrollZooms, fallback ? 1 : 0) != 0; }
    public static void SavePlainScrollZooms(bool v) { PlayerPrefs.SetInt(KeyPlainScrollZooms, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The wheel speed is an unclamped float.
    /// </summary>
    public static float GetWheelSpeed(float fallback) { return PlayerPrefs.GetFloat(KeyWheelSpeed, fallback); }
    public static void SaveWheelSpeed(float v) { PlayerPrefs.SetFloat(KeyWheelSpeed, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The trackball flag is stored as 1/0.
    /// </summary>
    public static bool GetTrackballRotate(bool fallback) { return PlayerPrefs.GetInt(KeyTrackballRotate, fallback ? 1 : 0) != 0; }
    public static void SaveTrackballRotate(bool v) { PlayerPrefs.SetInt(KeyTrackballRotate, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The pen pressure flag is stored as 1/0.
    /// </summary>
    public static bool GetPenPressure(bool fallback) { return PlayerPrefs.GetInt(KeyPenPressure, fallback ? 1 : 0) != 0; }
    public static void SavePenPressure(bool v) { PlayerPrefs.SetInt(KeyPenPressure, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The pen device flag is stored as 1/0.
    /// </summary>
    public static bool GetPenDevice(bool fallback) { return PlayerPrefs.GetInt(KeyPenDevice, fallback ? 1 : 0) != 0; }
    public static void SavePenDevice(bool v) { PlayerPrefs.SetInt(KeyPenDevice, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The pressure debug flag is stored as 1/0.
    /// </summary>
    public static bool GetPenPressureDebug(bool fallback) { return PlayerPrefs.GetInt(KeyPenPressureDebug, fallback ? 1 : 0) != 0; }
    public static void SavePenPressureDebug(bool v) { PlayerPrefs.SetInt(KeyPenPressureDebug, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The pen full-at value is an unclamped float.
    /// </summary>
    public static float GetPenFullAt(float fallback) { return PlayerPrefs.GetFloat(KeyPenFullAt, fallback); }
    public static void SavePenFullAt(float v) { PlayerPrefs.SetFloat(KeyPenFullAt, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The gamma is stored as given, so zero and negative values pass through.
    /// </summary>
    public static float GetPenGamma(float fallback) { return PlayerPrefs.GetFloat(KeyPenGamma, fallback); }
    public static void SavePenGamma(float v) { PlayerPrefs.SetFloat(KeyPenGamma, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The minimum size is a float with no lower bound here.
    /// </summary>
    public static float GetPenMinSize(float fallback) { return PlayerPrefs.GetFloat(KeyPenMinSize, fallback); }
    public static void SavePenMinSize(float v) { PlayerPrefs.SetFloat(KeyPenMinSize, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The smoothing value is an unclamped float.
    /// </summary>
    public static float GetPenSmoothing(float fallback) { return PlayerPrefs.GetFloat(KeyPenSmoothing, fallback); }
    public static void SavePenSmoothing(float v) { PlayerPrefs.SetFloat(KeyPenSmoothing, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The threshold is an unclamped float.
    /// </summary>
    public static float GetPenThreshold(float fallback) { return PlayerPrefs.GetFloat(KeyPenThreshold, fallback); }
    public static void SavePenThreshold(float v) { PlayerPrefs.SetFloat(KeyPenThreshold, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The drag dead zone is an unclamped float.
    /// </summary>
    public static float GetPenDragDeadZone(float fallback) { return PlayerPrefs.GetFloat(KeyPenDragDeadZone, fallback); }
    public static void SavePenDragDeadZone(float v) { PlayerPrefs.SetFloat(KeyPenDragDeadZone, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The stylus reticle flag is stored as 1/0.
    /// </summary>
    public static bool GetPenStylusReticle(bool fallback) { return PlayerPrefs.GetInt(KeyPenStylusReticle, fallback ? 1 : 0) != 0; }
    public static void SavePenStylusReticle(bool v) { PlayerPrefs.SetInt(KeyPenStylusReticle, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The orthographic flag is stored as 1/0.
    /// </summary>
    public static bool GetOrthographic(bool fallback) { return PlayerPrefs.GetInt(KeyOrthographic, fallback ? 1 : 0) != 0; }
    public static void SaveOrthographic(bool v) { PlayerPrefs.SetInt(KeyOrthographic, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The symmetry flag is stored as 1/0.
    /// </summary>
    public static bool GetSymmetryEnabled(bool fallback) { return PlayerPrefs.GetInt(KeySymmetryEnabled, fallback ? 1 : 0) != 0; }
    public static void SaveSymmetryEnabled(bool v) { PlayerPrefs.SetInt(KeySymmetryEnabled, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The symmetry axis is an integer stored as given.
    /// </summary>
    public static int GetSymmetryAxis(int fallback) { return PlayerPrefs.GetInt(KeySymmetryAxis, fallback); }
    public static void SaveSymmetryAxis(int v) { PlayerPrefs.SetInt(KeySymmetryAxis, v); PlayerPrefs.Save(); }
    // -1 = Left, +1 = Right.
    public static int GetBrushSlidersSide(int fallback) { return PlayerPrefs.GetInt(KeyBrushSlidersSide, fallback); }
    /// <summary>
    /// The side value is stored exactly as passed.
    /// </summary>
    public static void SaveBrushSlidersSide(int v) { PlayerPrefs.SetInt(KeyBrushSlidersSide, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The reticle flag is stored as 1/0.
    /// </summary>
    public static bool GetBrushReticle(bool fallback) { return PlayerPrefs.GetInt(KeyBrushReticle, fallback ? 1 : 0) != 0; }
    public static void SaveBrushReticle(bool v) { PlayerPrefs.SetInt(KeyBrushReticle, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The tile, detail and match-scale options for quick texture are independent 1/0 flags.
    /// </summary>
    public static bool GetQuickTextureTile(bool fallback) { return PlayerPrefs.GetInt(KeyQuickTexTile, fallback ? 1 : 0) != 0; }
    public static void SaveQuickTextureTile(bool v) { PlayerPrefs.SetInt(KeyQuickTexTile, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetQuickTextureDetail(bool fallback) { return PlayerPrefs.GetInt(KeyQuickTexDetail, fallback ? 1 : 0) != 0; }
    public static void SaveQuickTextureDetail(bool v) { PlayerPrefs.SetInt(KeyQuickTexDetail, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetQuickTextureMatchScale(bool fallback) { return PlayerPrefs.GetInt(KeyQuickTexMatchScale, fallback ? 1 : 0) != 0; }
    public static void SaveQuickTextureMatchScale(bool v) { PlayerPrefs.SetInt(KeyQuickTexMatchScale, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The follow flag is stored as 1/0.
    /// </summary>
    public static bool GetBrushFollow(bool fallback) { return PlayerPrefs.GetInt(KeyBrushFollow, fallback ? 1 : 0) != 0; }
    public static void SaveBrushFollow(bool v) { PlayerPrefs.SetInt(KeyBrushFollow, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The follow distance and ease are unclamped floats.
    /// </summary>
    public static float GetBrushFollowDistance(float fallback) { return PlayerPrefs.GetFloat(KeyBrushFollowDist, fallback); }
    public static void SaveBrushFollowDistance(float v) { PlayerPrefs.SetFloat(KeyBrushFollowDist, v); PlayerPrefs.Save(); }
    public static float GetBrushFollowEase(float fallback) { return PlayerPrefs.GetFloat(KeyBrushFollowEase, fallback); }
    public static void SaveBrushFollowEase(float v) { PlayerPrefs.SetFloat(KeyBrushFollowEase, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The auto-select flag is stored as 1/0.
    /// </summary>
    public static bool GetAutoSelectSubmesh(bool fallback) { return PlayerPrefs.GetInt(KeyAutoSelectSubmesh, fallback ? 1 : 0) != 0; }
    public static void SaveAutoSelectSubmesh(bool v) { PlayerPrefs.SetInt(KeyAutoSelectSubmesh, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The presentation flag is stored as 1/0.
    /// </summary>
    public static bool GetPresentationMode(bool fallback) { return PlayerPrefs.GetInt(KeyPresentationMode, fallback ? 1 : 0) != 0; }
    public static void SavePresentationMode(bool v) { PlayerPrefs.SetInt(KeyPresentationMode, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The clamp covers the fallback too, so GetPresentationSize(7) on a fresh store returns 2.
    /// </summary>
    public static int GetPresentationSize(int fallback) { return Mathf.Clamp(PlayerPrefs.GetInt(KeyPresentationSize, fallback), 0, 2); }
    /// <summary>
    /// SavePresentationSize(-1) stores 0, so a negative size is never written.
    /// </summary>
    public static void SavePresentationSize(int v) { PlayerPrefs.SetInt(KeyPresentationSize, Mathf.Clamp(v, 0, 2)); PlayerPrefs.Save(); }
    /// <summary>
    /// The hold is clamped to 0.05..10 on read, whether the value comes from the store or from the
    /// fallback.
    /// </summary>
    public static float GetPresentationHold(float fallback) { return Mathf.Clamp(PlayerPrefs.GetFloat(KeyPresentationHold, fallback), 0.05f, 10f); }
    /// <summary>
    /// SavePresentationHold(0f) stores 0.05 and SavePresentationHold(30f) stores 10.
    /// </summary>
    public static void SavePresentationHold(float v) { PlayerPrefs.SetFloat(KeyPresentationHold, Mathf.Clamp(v, 0.05f, 10f)); PlayerPrefs.Save(); }
    /// <summary>
    /// The hover-info and verbose flags are separate, so verbose keeps its value while hover info
    /// is off.
    /// </summary>
    public static bool GetHoverInfo(bool fallback) { return PlayerPrefs.GetInt(KeyHoverInfo, fallback ? 1 : 0) != 0; }
    public static void SaveHoverInfo(bool v) { PlayerPrefs.SetInt(KeyHoverInfo, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetHoverInfoVerbose(bool fallback) { return PlayerPrefs.GetInt(KeyHoverInfoVerbose, fallback ? 1 : 0) != 0; }
    public static void SaveHoverInfoVerbose(bool v) { PlayerPrefs.SetInt(KeyHoverInfoVerbose, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The ambient-occlusion reach is an unclamped float.
    /// </summary>
    public static float GetAOReach(float fallback) { return PlayerPrefs.GetFloat(KeyAOReach, fallback); }
    public static void SaveAOReach(float v) { PlayerPrefs.SetFloat(KeyAOReach, v); PlayerPrefs.Save(); }
    public static float GetAOStrength(float fallback) { return PlayerPrefs.GetFloat(KeyAOStrength, fallback); }
    public static void SaveAOStrength(float v) { PlayerPrefs.SetFloat(KeyAOStrength, v); PlayerPrefs.Save(); }
    public static float GetAOFalloff(float fallback) { return PlayerPrefs.GetFloat(KeyAOFalloff, fallback); }
    public static void SaveAOFalloff(float v) { PlayerPrefs.SetFloat(KeyAOFalloff, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The supersample value is an integer, unlike the other ambient-occlusion settings.
    /// </summary>
    public static int GetAOSupersample(int fallback) { return PlayerPrefs.GetInt(KeyAOSupersample, fallback); }
    public static void SaveAOSupersample(int v) { PlayerPrefs.SetInt(KeyAOSupersample, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The dirt reach, amount, tightness, grunge and grain are unclamped floats.
    /// </summary>
    public static float GetDirtReach(float fallback) { return PlayerPrefs.GetFloat(KeyDirtReach, fallback); }
    public static void SaveDirtReach(float v) { PlayerPrefs.SetFloat(KeyDirtReach, v); PlayerPrefs.Save(); }
    public static float GetDirtAmount(float fallback) { return PlayerPrefs.GetFloat(KeyDirtAmount, fallback); }
    public static void SaveDirtAmount(float v) { PlayerPrefs.SetFloat(KeyDirtAmount, v); PlayerPrefs.Save(); }
    public static float GetDirtTightness(float fallback) { return PlayerPrefs.GetFloat(KeyDirtTightness, fallback); }
    public static void SaveDirtTightness(float v) { PlayerPrefs.SetFloat(KeyDirtTightness, v); PlayerPrefs.Save(); }
    public static float GetDirtGrunge(float fallback) { return PlayerPrefs.GetFloat(KeyDirtGrunge, fallback); }
    public static void SaveDirtGrunge(float v) { PlayerPrefs.SetFloat(KeyDirtGrunge, v); PlayerPrefs.Save(); }
    public static float GetDirtGrain(float fallback) { return PlayerPrefs.GetFloat(KeyDirtGrain, fallback); }
    public static void SaveDirtGrain(float v) { PlayerPrefs.SetFloat(KeyDirtGrain, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The dirt color uses ReadColor, so unparseable stored text yields the caller's color.
    /// </summary>
    public static Color GetDirtColor(Color fallback) { return ReadColor(KeyDirtColor, fallback); }
    public static void SaveDirtColor(Color c) { WriteColor(KeyDirtColor, c); }
    /// <summary>
    /// The sand edge rate is an unclamped float.
    /// </summary>
    public static float GetSandEdgeRate(float fallback) { return PlayerPrefs.GetFloat(KeySandEdgeRate, fallback); }
    public static void SaveSandEdgeRate(float v) { PlayerPrefs.SetFloat(KeySandEdgeRate, v); PlayerPrefs.Save(); }
    public static float GetSandFlats(float fallback) { return PlayerPrefs.GetFloat(KeySandFlats, fallback); }
    public static void SaveSandFlats(float v) { PlayerPrefs.SetFloat(KeySandFlats, v); PlayerPrefs.Save(); }
    public static float GetSandCornerMultiplier(float fallback) { return PlayerPrefs.GetFloat(KeySandCornerMul, fallback); }
    public static void SaveSandCornerMultiplier(float v) { PlayerPrefs.SetFloat(KeySandCornerMul, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The sand edge angle is stored as a float with no wrapping.
    /// </summary>
    public static float GetSandEdgeAngle(float fallback) { return PlayerPrefs.GetFloat(KeySandEdgeAngle, fallback); }
    public static void SaveSandEdgeAngle(float v) { PlayerPrefs.SetFloat(KeySandEdgeAngle, v); PlayerPrefs.Save(); }
    public static float GetSandAngleRange(float fallback) { return PlayerPrefs.GetFloat(KeySandAngleRange, fallback); }
    public static void SaveSandAngleRange(float v) { PlayerPrefs.SetFloat(KeySandAngleRange, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The thickness is stored under a key whose string ends in "bandwidth"; only the constant
    /// links the two.
    /// </summary>
    public static float GetSandThickness(float fallback) { return PlayerPrefs.GetFloat(KeySandThickness, fallback); }
    public static void SaveSandThickness(float v) { PlayerPrefs.SetFloat(KeySandThickness, v); PlayerPrefs.Save(); }
    public static float GetSandBlobbiness(float fallback) { return PlayerPrefs.GetFloat(KeySandBlobbiness, fallback); }
    public static void SaveSandBlobbiness(float v) { PlayerPrefs.SetFloat(KeySandBlobbiness, v); PlayerPrefs.Save(); }
    public static float GetSandBlobCorner(float fallback) { return PlayerPrefs.GetFloat(KeySandBlobCorner, fallback); }
    public static void SaveSandBlobCorner(float v) { PlayerPrefs.SetFloat(KeySandBlobCorner, v); PlayerPrefs.Save(); }
    public static float GetSandChipping(float fallback) { return PlayerPrefs.GetFloat(KeySandChipping, fallback); }
    public static void SaveSandChipping(float v) { PlayerPrefs.SetFloat(KeySandChipping, v); PlayerPrefs.Save(); }
    public static float GetSandChipSize(float fallback) { return PlayerPrefs.GetFloat(KeySandChipSize, fallback); }
    public static void SaveSandChipSize(float v) { PlayerPrefs.SetFloat(KeySandChipSize, v); PlayerPrefs.Save(); }
    public static float GetSandChipStreak(float fallback) { return PlayerPrefs.GetFloat(KeySandChipStreak, fallback); }
    public static void SaveSandChipStreak(float v) { PlayerPrefs.SetFloat(KeySandChipStreak, v); PlayerPrefs.Save(); }
    public static float GetSandFineLine(float fallback) { return PlayerPrefs.GetFloat(KeySandFineLine, fallback); }
    public static void SaveSandFineLine(float v) { PlayerPrefs.SetFloat(KeySandFineLine, v); PlayerPrefs.Save(); }
    public static float GetSandLineFeature(float fallback) { return PlayerPrefs.GetFloat(KeySandLineFeature, fallback); }
    public static void SaveSandLineFeature(float v) { PlayerPrefs.SetFloat(KeySandLineFeature, v); PlayerPrefs.Save(); }
    public static float GetSandLineMinLength(float fallback) { return PlayerPrefs.GetFloat(KeySandLineMinLength, fallback); }
    public static void SaveSandLineMinLength(float v) { PlayerPrefs.SetFloat(KeySandLineMinLength, v); PlayerPrefs.Save(); }
    public static float GetSandSpeed(float fallback) { return PlayerPrefs.GetFloat(KeySandSpeed, fallback); }
    public static void SaveSandSpeed(float v) { PlayerPrefs.SetFloat(KeySandSpeed, v); PlayerPrefs.Save(); }
    public static float GetSandFocus(float fallback) { return PlayerPrefs.GetFloat(KeySandFocus, fallback); }
    public static void SaveSandFocus(float v) { PlayerPrefs.SetFloat(KeySandFocus, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The grain is stored under the scuff-density key string.
    /// </summary>
    public static float GetSandGrain(float fallback) { return PlayerPrefs.GetFloat(KeySandGrain, fallback); }
    public static void SaveSandGrain(float v) { PlayerPrefs.SetFloat(KeySandGrain, v); PlayerPrefs.Save(); }
    public static float GetSandBite(float fallback) { return PlayerPrefs.GetFloat(KeySandBite, fallback); }
    public static void SaveSandBite(float v) { PlayerPrefs.SetFloat(KeySandBite, v); PlayerPrefs.Save(); }
    public static float GetSandScratch(float fallback) { return PlayerPrefs.GetFloat(KeySandScratch, fallback); }
    public static void SaveSandScratch(float v) { PlayerPrefs.SetFloat(KeySandScratch, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The dirt normal-map flag is stored as 1/0.
    /// </summary>
    public static bool GetDirtUseNormalMap(bool fallback) { return PlayerPrefs.GetInt(KeyDirtUseNormalMap, fallback ? 1 : 0) != 0; }
    public static void SaveDirtUseNormalMap(bool v) { PlayerPrefs.SetInt(KeyDirtUseNormalMap, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The dirt normal flats and strength are unclamped floats.
    /// </summary>
    public static float GetDirtNormalFlats(float fallback) { return PlayerPrefs.GetFloat(KeyDirtNormalFlats, fallback); }
    public static void SaveDirtNormalFlats(float v) { PlayerPrefs.SetFloat(KeyDirtNormalFlats, v); PlayerPrefs.Save(); }
    public static float GetDirtNormalStrength(float fallback) { return PlayerPrefs.GetFloat(KeyDirtNormalStrength, fallback); }
    public static void SaveDirtNormalStrength(float v) { PlayerPrefs.SetFloat(KeyDirtNormalStrength, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The sand normal-map and height-map flags are independent 1/0 values.
    /// </summary>
    public static bool GetSandUseNormalMap(bool fallback) { return PlayerPrefs.GetInt(KeySandUseNormalMap, fallback ? 1 : 0) != 0; }
    public static void SaveSandUseNormalMap(bool v) { PlayerPrefs.SetInt(KeySandUseNormalMap, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetSandUseHeightMap(bool fallback) { return PlayerPrefs.GetInt(KeySandUseHeightMap, fallback ? 1 : 0) != 0; }
    public static void SaveSandUseHeightMap(bool v) { PlayerPrefs.SetInt(KeySandUseHeightMap, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The sand map strength is an unclamped float.
    /// </summary>
    public static float GetSandMapStrength(float fallback) { return PlayerPrefs.GetFloat(KeySandMapStrength, fallback); }
    public static void SaveSandMapStrength(float v) { PlayerPrefs.SetFloat(KeySandMapStrength, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The dirt edge angle is stored as a float.
    /// </summary>
    public static float GetDirtEdgeAngle(float fallback) { return PlayerPrefs.GetFloat(KeyDirtEdgeAngle, fallback); }
    public static void SaveDirtEdgeAngle(float v) { PlayerPrefs.SetFloat(KeyDirtEdgeAngle, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The edge-angle deadband is an unclamped float.
    /// </summary>
    public static float GetEdgeAngleDeadband(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeAngleDeadband, fallback); }
    public static void SaveEdgeAngleDeadband(float v) { PlayerPrefs.SetFloat(KeyEdgeAngleDeadband, v); PlayerPrefs.Save(); }
    public static float GetEdgeAngleWidth(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeAngleWidth, fallback); }
    public static void SaveEdgeAngleWidth(float v) { PlayerPrefs.SetFloat(KeyEdgeAngleWidth, v); PlayerPrefs.Save(); }
    public static float GetEdgeAngleStrength(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeAngleStrength, fallback); }
    public static void SaveEdgeAngleStrength(float v) { PlayerPrefs.SetFloat(KeyEdgeAngleStrength, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The fill and dots options are 1/0 flags.
    /// </summary>
    public static bool GetEdgeAngleFill(bool fallback) { return PlayerPrefs.GetInt(KeyEdgeAngleFill, fallback ? 1 : 0) != 0; }
    public static void SaveEdgeAngleFill(bool v) { PlayerPrefs.SetInt(KeyEdgeAngleFill, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetEdgeAngleDots(bool fallback) { return PlayerPrefs.GetInt(KeyEdgeAngleDots, fallback ? 1 : 0) != 0; }
    public static void SaveEdgeAngleDots(bool v) { PlayerPrefs.SetInt(KeyEdgeAngleDots, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The dot size is an unclamped float.
    /// </summary>
    public static float GetEdgeAngleDotSize(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeAngleDotSize, fallback); }
    public static void SaveEdgeAngleDotSize(float v) { PlayerPrefs.SetFloat(KeyEdgeAngleDotSize, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The edge-wear angle, strength and width are unclamped floats.
    /// </summary>
    public static float GetEdgeWearAngle(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeWearAngle, fallback); }
    public static void SaveEdgeWearAngle(float v) { PlayerPrefs.SetFloat(KeyEdgeWearAngle, v); PlayerPrefs.Save(); }
    public static float GetEdgeWearStrength(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeWearStrength, fallback); }
    public static void SaveEdgeWearStrength(float v) { PlayerPrefs.SetFloat(KeyEdgeWearStrength, v); PlayerPrefs.Save(); }
    public static float GetEdgeWearWidth(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeWearWidth, fallback); }
    public static void SaveEdgeWearWidth(float v) { PlayerPrefs.SetFloat(KeyEdgeWearWidth, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The preview mode is an integer choice.
    /// </summary>
    public static int GetGeneratorPreviewMode(int fallback) { return PlayerPrefs.GetInt(KeyGeneratorPreviewMode, fallback); }
    public static void SaveGeneratorPreviewMode(int v) { PlayerPrefs.SetInt(KeyGeneratorPreviewMode, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The generator resolution is an integer stored as given.
    /// </summary>
    public static int GetGeneratorResolution(int fallback) { return PlayerPrefs.GetInt(KeyGeneratorResolution, fallback); }
    public static void SaveGeneratorResolution(int v) { PlayerPrefs.SetInt(KeyGeneratorResolution, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The smart wear amount is an unclamped float.
    /// </summary>
    public static float GetSmartWearAmount(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearAmount, fallback); }
    public static void SaveSmartWearAmount(float v) { PlayerPrefs.SetFloat(KeySmartWearAmount, v); PlayerPrefs.Save(); }
    public static float GetSmartWearSharpness(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearSharpness, fallback); }
    public static void SaveSmartWearSharpness(float v) { PlayerPrefs.SetFloat(KeySmartWearSharpness, v); PlayerPrefs.Save(); }
    public static float GetSmartWearSoftness(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearSoftness, fallback); }
    public static void SaveSmartWearSoftness(float v) { PlayerPrefs.SetFloat(KeySmartWearSoftness, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The smart wear resolution is an integer, unlike the other smart wear values.
    /// </summary>
    public static int GetSmartWearResolution(int fallback) { return PlayerPrefs.GetInt(KeySmartWearResolution, fallback); }
    public static void SaveSmartWearResolution(int v) { PlayerPrefs.SetInt(KeySmartWearResolution, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The exposure, corners and model height are unclamped floats.
    /// </summary>
    public static float GetSmartWearExposure(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearExposure, fallback); }
    public static void SaveSmartWearExposure(float v) { PlayerPrefs.SetFloat(KeySmartWearExposure, v); PlayerPrefs.Save(); }
    public static float GetSmartWearCorners(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearCorners, fallback); }
    public static void SaveSmartWearCorners(float v) { PlayerPrefs.SetFloat(KeySmartWearCorners, v); PlayerPrefs.Save(); }
    public static float GetSmartWearModelHeight(float fallback) { return PlayerPrefs.GetFloat(KeySmartWearModelHeight, fallback); }
    public static void SaveSmartWearModelHeight(float v) { PlayerPrefs.SetFloat(KeySmartWearModelHeight, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The bake resolution is an integer stored as given.
    /// </summary>
    public static int GetHPBakeResolution(int fallback) { return PlayerPrefs.GetInt(KeyHPBakeResolution, fallback); }
    public static void SaveHPBakeResolution(int v) { PlayerPrefs.SetInt(KeyHPBakeResolution, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The cage is an unclamped float.
    /// </summary>
    public static float GetHPBakeCage(float fallback) { return PlayerPrefs.GetFloat(KeyHPBakeCage, fallback); }
    public static void SaveHPBakeCage(float v) { PlayerPrefs.SetFloat(KeyHPBakeCage, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The flip-green flag is stored as 1/0.
    /// </summary>
    public static bool GetHPBakeFlipGreen(bool fallback) { return PlayerPrefs.GetInt(KeyHPBakeFlipGreen, fallback ? 1 : 0) != 0; }
    public static void SaveHPBakeFlipGreen(bool v) { PlayerPrefs.SetInt(KeyHPBakeFlipGreen, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The grime amount, sharpness and softness are unclamped floats.
    /// </summary>
    public static float GetGrimeAmount(float fallback) { return PlayerPrefs.GetFloat(KeyGrimeAmount, fallback); }
    public static void SaveGrimeAmount(float v) { PlayerPrefs.SetFloat(KeyGrimeAmount, v); PlayerPrefs.Save(); }
    public static float GetGrimeSharpness(float fallback) { return PlayerPrefs.GetFloat(KeyGrimeSharpness, fallback); }
    public static void SaveGrimeSharpness(float v) { PlayerPrefs.SetFloat(KeyGrimeSharpness, v); PlayerPrefs.Save(); }
    public static float GetGrimeSoftness(float fallback) { return PlayerPrefs.GetFloat(KeyGrimeSoftness, fallback); }
    public static void SaveGrimeSoftness(float v) { PlayerPrefs.SetFloat(KeyGrimeSoftness, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The generator breakup flag is stored as 1/0.
    /// </summary>
    public static bool GetBreakupEnable(bool fallback) { return PlayerPrefs.GetInt(KeyBreakupEnable, fallback ? 1 : 0) != 0; }
    public static void SaveBreakupEnable(bool v) { PlayerPrefs.SetInt(KeyBreakupEnable, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The generator breakup amount, grain and contrast are unclamped floats.
    /// </summary>
    public static float GetBreakupAmount(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupAmount, fallback); }
    public static void SaveBreakupAmount(float v) { PlayerPrefs.SetFloat(KeyBreakupAmount, v); PlayerPrefs.Save(); }
    public static float GetBreakupGrain(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupGrain, fallback); }
    public static void SaveBreakupGrain(float v) { PlayerPrefs.SetFloat(KeyBreakupGrain, v); PlayerPrefs.Save(); }
    public static float GetBreakupContrast(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupContrast, fallback); }
    public static void SaveBreakupContrast(float v) { PlayerPrefs.SetFloat(KeyBreakupContrast, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The seed is stored and returned as a float.
    /// </summary>
    public static float GetBreakupSeed(float fallback) { return PlayerPrefs.GetFloat(KeyBreakupSeed, fallback); }
    public static void SaveBreakupSeed(float v) { PlayerPrefs.SetFloat(KeyBreakupSeed, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The weld value is stored as a float.
    /// </summary>
    public static float GetEdgeWearWeld(float fallback) { return PlayerPrefs.GetFloat(KeyEdgeWearWeld, fallback); }
    public static void SaveEdgeWearWeld(float v) { PlayerPrefs.SetFloat(KeyEdgeWearWeld, v); PlayerPrefs.Save(); }
    // Grass Studio — last-used canopy settings.
    public static float GetGrassDensity(float fallback) { return PlayerPrefs.GetFloat(KeyGrassDensity, fallback); }
    /// <summary>
    /// The grass density is an unclamped float.
    /// </summary>
    public static void SaveGrassDensity(float v) { PlayerPrefs.SetFloat(KeyGrassDensity, v); PlayerPrefs.Save(); }
    public static float GetGrassHeightVariation(float fallback) { return PlayerPrefs.GetFloat(KeyGrassHeightVar, fallback); }
    public static void SaveGrassHeightVariation(float v) { PlayerPrefs.SetFloat(KeyGrassHeightVar, v); PlayerPrefs.Save(); }
    public static float GetGrassWidthVariation(float fallback) { return PlayerPrefs.GetFloat(KeyGrassWidthVar, fallback); }
    public static void SaveGrassWidthVariation(float v) { PlayerPrefs.SetFloat(KeyGrassWidthVar, v); PlayerPrefs.Save(); }
    public static float GetGrassWind(float fallback) { return PlayerPrefs.GetFloat(KeyGrassWind, fallback); }
    public static void SaveGrassWind(float v) { PlayerPrefs.SetFloat(KeyGrassWind, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The layout index is stored as given.
    /// </summary>
    public static int GetGrassLayoutIndex(int fallback) { return PlayerPrefs.GetInt(KeyGrassLayout, fallback); }
    public static void SaveGrassLayoutIndex(int v) { PlayerPrefs.SetInt(KeyGrassLayout, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The export engine is an integer index with no range check.
    /// </summary>
    public static int GetGrassExportEngine(int fallback) { return PlayerPrefs.GetInt(KeyGrassExportEngine, fallback); }
    public static void SaveGrassExportEngine(int v) { PlayerPrefs.SetInt(KeyGrassExportEngine, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The alpha-hard flag is stored as 1/0.
    /// </summary>
    public static bool GetGrassExportAlphaHard(bool fallback) { return PlayerPrefs.GetInt(KeyGrassExportAlphaHard, fallback ? 1 : 0) != 0; }
    public static void SaveGrassExportAlphaHard(bool v) { PlayerPrefs.SetInt(KeyGrassExportAlphaHard, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The maps setting is an integer choice.
    /// </summary>
    public static int GetGrassExportMaps(int fallback) { return PlayerPrefs.GetInt(KeyGrassExportMaps, fallback); }
    public static void SaveGrassExportMaps(int v) { PlayerPrefs.SetInt(KeyGrassExportMaps, v); PlayerPrefs.Save(); }

    // ---- Paint-loop guide toggle ----
    public static bool GetGuidesVisible(bool fallback) { return PlayerPrefs.GetInt(KeyGuidesVisible, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The guides flag is stored as 1/0.
    /// </summary>
    public static void SaveGuidesVisible(bool v) { PlayerPrefs.SetInt(KeyGuidesVisible, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Skybox Maker (Tools > Generators) ----
    public static bool GetSkyboxViewGuide(bool fallback) { return PlayerPrefs.GetInt(KeySkyboxViewGuide, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The view guide flag is stored as 1/0.
    /// </summary>
    public static void SaveSkyboxViewGuide(bool v) { PlayerPrefs.SetInt(KeySkyboxViewGuide, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The aspect index is stored as given.
    /// </summary>
    public static int GetSkyboxAspectIndex(int fallback) { return PlayerPrefs.GetInt(KeySkyboxAspectIndex, fallback); }
    public static void SaveSkyboxAspectIndex(int v) { PlayerPrefs.SetInt(KeySkyboxAspectIndex, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The vertical flag is stored as 1/0.
    /// </summary>
    public static bool GetSkyboxVertical(bool fallback) { return PlayerPrefs.GetInt(KeySkyboxVertical, fallback ? 1 : 0) != 0; }
    public static void SaveSkyboxVertical(bool v) { PlayerPrefs.SetInt(KeySkyboxVertical, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The zoom field of view is an unclamped float.
    /// </summary>
    public static float GetSkyboxZoomFov(float fallback) { return PlayerPrefs.GetFloat(KeySkyboxZoomFov, fallback); }
    public static void SaveSkyboxZoomFov(float v) { PlayerPrefs.SetFloat(KeySkyboxZoomFov, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The preset index is stored as given.
    /// </summary>
    public static int GetSkyboxPreset(int fallback) { return PlayerPrefs.GetInt(KeySkyboxPreset, fallback); }
    public static void SaveSkyboxPreset(int v) { PlayerPrefs.SetInt(KeySkyboxPreset, v); PlayerPrefs.Save(); }

    // ---- Holiday Gradient Lab (Tools > Generators) ----
    public static int GetPaletteLabSeed(int fallback) { return PlayerPrefs.GetInt(KeyPaletteLabSeed, fallback); }
    /// <summary>
    /// The seed is an integer stored as given.
    /// </summary>
    public static void SavePaletteLabSeed(int v) { PlayerPrefs.SetInt(KeyPaletteLabSeed, v); PlayerPrefs.Save(); }
    public static string GetPaletteLabLayout(string fallback) { return PlayerPrefs.GetString(KeyPaletteLabLayout, fallback); }
    /// <summary>
    /// Null becomes "", so the layout key exists after any save.
    /// </summary>
    public static void SavePaletteLabLayout(string v) { PlayerPrefs.SetString(KeyPaletteLabLayout, v ?? ""); PlayerPrefs.Save(); }
    public static float GetPaletteLabSpread(float fallback) { return PlayerPrefs.GetFloat(KeyPaletteLabSpread, fallback); }
    /// <summary>
    /// The spread is an unclamped float.
    /// </summary>
    public static void SavePaletteLabSpread(float v) { PlayerPrefs.SetFloat(KeyPaletteLabSpread, v); PlayerPrefs.Save(); }

    // ---- Color (eyedropper) picker window ----
    public static string GetPaintPickerBrand(string fallback) { return PlayerPrefs.GetString(KeyPaintPickerBrand, fallback); }
    /// <summary>
    /// The brand is saved with null turned into "".
    /// </summary>
    public static void SavePaintPickerBrand(string v) { PlayerPrefs.SetString(KeyPaintPickerBrand, v ?? ""); PlayerPrefs.Save(); }
    public static string GetPaintPickerLine(string fallback) { return PlayerPrefs.GetString(KeyPaintPickerLine, fallback); }
    /// <summary>
    /// The line is saved with null turned into "".
    /// </summary>
    public static void SavePaintPickerLine(string v) { PlayerPrefs.SetString(KeyPaintPickerLine, v ?? ""); PlayerPrefs.Save(); }
    // An on/off choice stored as a float 0/1.
    public static float GetPaintPickerMatchHeight(float fallback) { return PlayerPrefs.GetFloat(KeyPaintPickerMatchHeight, fallback); }
    /// <summary>
    /// The value is stored as a float, so GetPaintPickerMatchHeight returns whatever was saved
    /// without rounding it to 0 or 1.
    /// </summary>
    public static void SavePaintPickerMatchHeight(float v) { PlayerPrefs.SetFloat(KeyPaintPickerMatchHeight, v); PlayerPrefs.Save(); }

    // ---- Paint-entry tool — series table defaults ----
    public static bool GetPaintListGroupByBrand(bool fallback) { return PlayerPrefs.GetInt(KeyPaintListGroupByBrand, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The group-by-brand flag is stored as 1/0.
    /// </summary>
    public static void SavePaintListGroupByBrand(bool v) { PlayerPrefs.SetInt(KeyPaintListGroupByBrand, v ? 1 : 0); PlayerPrefs.Save(); }
    public static bool GetPaintListShowHex(bool fallback) { return PlayerPrefs.GetInt(KeyPaintListShowHex, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The show-hex flag is stored as 1/0.
    /// </summary>
    public static void SavePaintListShowHex(bool v) { PlayerPrefs.SetInt(KeyPaintListShowHex, v ? 1 : 0); PlayerPrefs.Save(); }
    // Table filter: only the series this installation has used.
    public static bool GetPaintListUsedOnly(bool fallback) { return PlayerPrefs.GetInt(KeyPaintListUsedOnly, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The used-only flag is stored as 1/0.
    /// </summary>
    public static void SavePaintListUsedOnly(bool v) { PlayerPrefs.SetInt(KeyPaintListUsedOnly, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Print transfer — mode + geometry + tabs ----
    public static string GetHeadJarPreset(string fallback) { return PlayerPrefs.GetString(KeyHeadJarPreset, fallback); }
    /// <summary>
    /// The preset is passed straight to SetString and flushed.
    /// </summary>
    public static void SaveHeadJarPreset(string v) { PlayerPrefs.SetString(KeyHeadJarPreset, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The diameter, height and arc are stored as given; no unit conversion happens here.
    /// </summary>
    public static float GetHeadJarDiameterMm(float fallback) { return PlayerPrefs.GetFloat(KeyHeadJarDiameter, fallback); }
    public static void SaveHeadJarDiameterMm(float v) { PlayerPrefs.SetFloat(KeyHeadJarDiameter, v); PlayerPrefs.Save(); }
    public static float GetHeadJarHeightMm(float fallback) { return PlayerPrefs.GetFloat(KeyHeadJarHeight, fallback); }
    public static void SaveHeadJarHeightMm(float v) { PlayerPrefs.SetFloat(KeyHeadJarHeight, v); PlayerPrefs.Save(); }
    public static float GetHeadJarArcDegrees(float fallback) { return PlayerPrefs.GetFloat(KeyHeadJarArc, fallback); }
    public static void SaveHeadJarArcDegrees(float v) { PlayerPrefs.SetFloat(KeyHeadJarArc, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The paper choice is stored as text.
    /// </summary>
    public static string GetHeadJarPaper(string fallback) { return PlayerPrefs.GetString(KeyHeadJarPaper, fallback); }
    public static void SaveHeadJarPaper(string v) { PlayerPrefs.SetString(KeyHeadJarPaper, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The DPI is an integer stored without a range check.
    /// </summary>
    public static int GetHeadJarDpi(int fallback) { return PlayerPrefs.GetInt(KeyHeadJarDpi, fallback); }
    public static void SaveHeadJarDpi(int v) { PlayerPrefs.SetInt(KeyHeadJarDpi, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The inches flag is stored as 1/0 and does not convert the stored diameter or height.
    /// </summary>
    public static bool GetHeadJarInches(bool fallback) { return PlayerPrefs.GetInt(KeyHeadJarInches, fallback ? 1 : 0) != 0; }
    public static void SaveHeadJarInches(bool v) { PlayerPrefs.SetInt(KeyHeadJarInches, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The tab is stored as text.
    /// </summary>
    public static string GetHeadJarTab(string fallback) { return PlayerPrefs.GetString(KeyHeadJarTab, fallback); }
    public static void SaveHeadJarTab(string v) { PlayerPrefs.SetString(KeyHeadJarTab, v); PlayerPrefs.Save(); }
    // ---- Glass Maker tab ----
    public static string GetGlassTab(string fallback) { return PlayerPrefs.GetString(KeyGlassTab, fallback); }
    /// <summary>
    /// The glass tab is stored as text under the "smp.glass." namespace.
    /// </summary>
    public static void SaveGlassTab(string v) { PlayerPrefs.SetString(KeyGlassTab, v); PlayerPrefs.Save(); }
    // Slider values for the GlassMaker window — per-param keys; "name" is the caller's short name.
    public static float GetGlassFloat(string name, float fallback) { return PlayerPrefs.GetFloat("smp.glass." + name, fallback); }
    /// <summary>
    /// The key is "smp.glass." plus the caller's name, built on each call. A name of "tab"
    /// addresses the same key that GetGlassTab and SaveGlassTab keep as text, so glass parameter
    /// names stay clear of it.
    /// </summary>
    public static void SaveGlassFloat(string name, float v) { PlayerPrefs.SetFloat("smp.glass." + name, v); PlayerPrefs.Save(); }
    /// <summary>
    /// Float and boolean glass parameters share one namespace, so each name is used with only one
    /// of GetGlassFloat and GetGlassBool.
    /// </summary>
    public static bool GetGlassBool(string name, bool fallback) { return PlayerPrefs.GetInt("smp.glass." + name, fallback ? 1 : 0) != 0; }
    public static void SaveGlassBool(string name, bool v) { PlayerPrefs.SetInt("smp.glass." + name, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>
    /// The mirror flag is stored as 1/0.
    /// </summary>
    public static bool GetHeadJarMirror(bool fallback) { return PlayerPrefs.GetInt(KeyHeadJarMirror, fallback ? 1 : 0) != 0; }
    public static void SaveHeadJarMirror(bool v) { PlayerPrefs.SetInt(KeyHeadJarMirror, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The backlight flag is stored as 1/0.
    /// </summary>
    public static bool GetHeadJarBacklight(bool fallback) { return PlayerPrefs.GetInt(KeyHeadJarBacklight, fallback ? 1 : 0) != 0; }
    public static void SaveHeadJarBacklight(bool v) { PlayerPrefs.SetInt(KeyHeadJarBacklight, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The wall-optics flag is stored under the optics key string.
    /// </summary>
    public static bool GetHeadJarWallOptics(bool fallback) { return PlayerPrefs.GetInt(KeyHeadJarOptics, fallback ? 1 : 0) != 0; }
    public static void SaveHeadJarWallOptics(bool v) { PlayerPrefs.SetInt(KeyHeadJarOptics, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The cutout flag is stored as 1/0.
    /// </summary>
    public static bool GetHeadJarCutout(bool fallback) { return PlayerPrefs.GetInt(KeyHeadJarCutout, fallback ? 1 : 0) != 0; }
    public static void SaveHeadJarCutout(bool v) { PlayerPrefs.SetInt(KeyHeadJarCutout, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Icon Exporter (Tools > Texture Tools) ----
    public static int GetIconExportSize(int fallback) { return PlayerPrefs.GetInt(KeyIconExportSize, fallback); }
    /// <summary>
    /// The icon size is stored as an integer without a range check.
    /// </summary>
    public static void SaveIconExportSize(int v) { PlayerPrefs.SetInt(KeyIconExportSize, v); PlayerPrefs.Save(); }
    /// <summary>
    /// The pixel-hard flag is stored as 1/0.
    /// </summary>
    public static bool GetIconPixelHard(bool fallback) { return PlayerPrefs.GetInt(KeyIconPixelHard, fallback ? 1 : 0) != 0; }
    public static void SaveIconPixelHard(bool v) { PlayerPrefs.SetInt(KeyIconPixelHard, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Webcam tool (Tools ▸ Utilities ▸ Webcam) ----
    public static string GetWebcamDevice(string fallback) { return PlayerPrefs.GetString(KeyWebcamDevice, fallback); }
    /// <summary>
    /// The device name is saved with null turned into "".
    /// </summary>
    public static void SaveWebcamDevice(string v) { PlayerPrefs.SetString(KeyWebcamDevice, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The webcam mirror flag is stored as 1/0.
    /// </summary>
    public static bool GetWebcamMirror(bool fallback) { return PlayerPrefs.GetInt(KeyWebcamMirror, fallback ? 1 : 0) != 0; }
    public static void SaveWebcamMirror(bool v) { PlayerPrefs.SetInt(KeyWebcamMirror, v ? 1 : 0); PlayerPrefs.Save(); }
    // Crop — four floats in device UV (0..1).
    public static float GetWebcamCropLeft(float fallback) { return PlayerPrefs.GetFloat(KeyWebcamCropLeft, fallback); }
    /// <summary>
    /// Each crop edge is read separately with its own fallback and is not clamped.
    /// </summary>
    public static float GetWebcamCropRight(float fallback) { return PlayerPrefs.GetFloat(KeyWebcamCropRight, fallback); }
    public static float GetWebcamCropTop(float fallback) { return PlayerPrefs.GetFloat(KeyWebcamCropTop, fallback); }
    public static float GetWebcamCropBottom(float fallback) { return PlayerPrefs.GetFloat(KeyWebcamCropBottom, fallback); }
    /// <summary>
    /// Writes all four crop edges before one flush. The four getters above read them separately,
    /// each with its own fallback.
    /// </summary>
    public static void SaveWebcamCrop(float left, float right, float top, float bottom)
    {
        PlayerPrefs.SetFloat(KeyWebcamCropLeft, left);
        PlayerPrefs.SetFloat(KeyWebcamCropRight, right);
        PlayerPrefs.SetFloat(KeyWebcamCropTop, top);
        PlayerPrefs.SetFloat(KeyWebcamCropBottom, bottom);
        PlayerPrefs.Save();
    }

    // ---- Continuity Barcode (Tools ▸ Utilities ▸ Continuity Barcode) ----
    public static string GetBarcodeDevice(string fallback) { return PlayerPrefs.GetString(KeyBarcodeDevice, fallback); }
    /// <summary>
    /// The barcode device name is saved with null turned into "".
    /// </summary>
    public static void SaveBarcodeDevice(string v) { PlayerPrefs.SetString(KeyBarcodeDevice, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The barcode mirror flag is stored as 1/0.
    /// </summary>
    public static bool GetBarcodeMirror(bool fallback) { return PlayerPrefs.GetInt(KeyBarcodeMirror, fallback ? 1 : 0) != 0; }
    public static void SaveBarcodeMirror(bool v) { PlayerPrefs.SetInt(KeyBarcodeMirror, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Silent crash-report delivery ----
    public static bool GetAlwaysSendCrashReports() { return PlayerPrefs.GetInt(KeyAlwaysSendCrashReports, 0) != 0; }
    /// <summary>
    /// The setting defaults to off and takes no fallback parameter, so an absent key reads as 0.
    /// </summary>
    public static void SetAlwaysSendCrashReports(bool on) { PlayerPrefs.SetInt(KeyAlwaysSendCrashReports, on ? 1 : 0); PlayerPrefs.Save(); }
    // Warn-once set for cloud folders; an empty folder counts as already warned.
    public static bool WasCloudFolderWarned(string folder)
    {
        // A null or empty folder is reported as already warned, so no notice is shown for it and
        // CloudFolderKey is never reached with null.
        if (string.IsNullOrEmpty(folder)) return true;
        // Reads the hashed per-folder key; an absent key reads as 0, meaning not yet warned.
        return PlayerPrefs.GetInt(CloudFolderKey(folder), 0) != 0;
    }
    public static void MarkCloudFolderWarned(string folder)
    {
        // Mirrors the check above: an empty folder is never recorded, so no key is stored for it.
        if (string.IsNullOrEmpty(folder)) return;
        // Stores 1 under the hashed key, so later calls for any spelling that normalises to the
        // same text return true.
        PlayerPrefs.SetInt(CloudFolderKey(folder), 1);
        PlayerPrefs.Save();
    }
    // The folder maps to a fixed-width FNV-1a 32-bit digest: same folder, same key.
    private static string CloudFolderKey(string folder)
    {
        // Normalises the path before hashing, so different spellings of one folder share a key:
        // "D:/Work/Cloud/" and "D:\Work\Cloud" both become "d:\work\cloud". TrimEnd removes every
        // trailing backslash, so a drive root such as "C:\" becomes "c:".
        string norm = folder.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
        // 2166136261 is the FNV-1a 32-bit offset basis. The loop XORs in each character and then
        // multiplies by the FNV prime 16777619.
        uint hash = 2166136261;
        for (int i = 0; i < norm.Length; i++)
        {
            // XORs in the whole 16-bit character rather than the bytes of an encoding, so
            // characters above U+00FF give different hashes from a byte-wise FNV-1a over UTF-8.
            hash ^= norm[i];
            // The multiply overflows uint and wraps modulo 2^32, which the hash relies on; in a
            // checked context it would throw instead.
            hash *= 16777619;
        }
        // Formats the hash as exactly eight zero-padded lowercase hex digits, so every folder key
        // has the same length; a hash of 0xABCD, for example, gives the prefix followed by
        // "0000abcd".
        return KeyCloudFolderWarnedPrefix + hash.ToString("x8");
    }

    // ---- Space Age 3D Metal Plates ----
    public static string GetSpaceMetal(string fallback) { return PlayerPrefs.GetString(KeySpaceMetal, fallback); }
    /// <summary>
    /// The settings string is stored whole, with null turned into "". Its inner format belongs to
    /// the caller.
    /// </summary>
    public static void SaveSpaceMetal(string v) { PlayerPrefs.SetString(KeySpaceMetal, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The kit flag is stored as 1/0.
    /// </summary>
    public static bool GetSpaceMetalKit(bool fallback) { return PlayerPrefs.GetInt(KeySpaceMetalKit, fallback ? 1 : 0) != 0; }
    public static void SaveSpaceMetalKit(bool v) { PlayerPrefs.SetInt(KeySpaceMetalKit, v ? 1 : 0); PlayerPrefs.Save(); }
    /// <summary>
    /// The tab is saved with null turned into "".
    /// </summary>
    public static string GetSpaceMetalTab(string fallback) { return PlayerPrefs.GetString(KeySpaceMetalTab, fallback); }
    public static void SaveSpaceMetalTab(string v) { PlayerPrefs.SetString(KeySpaceMetalTab, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The pinned tools are a single string in a format set by the caller.
    /// </summary>
    public static string GetQuiverTools(string fallback) { return PlayerPrefs.GetString(KeyQuiverTools, fallback); }
    public static void SaveQuiverTools(string v) { PlayerPrefs.SetString(KeyQuiverTools, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The color rows are one string, saved with null turned into "".
    /// </summary>
    public static string GetQuiverColors(string fallback) { return PlayerPrefs.GetString(KeyQuiverColors, fallback); }
    public static void SaveQuiverColors(string v) { PlayerPrefs.SetString(KeyQuiverColors, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The size columns are one string, saved with null turned into "".
    /// </summary>
    public static string GetQuiverSizes(string fallback) { return PlayerPrefs.GetString(KeyQuiverSizes, fallback); }
    public static void SaveQuiverSizes(string v) { PlayerPrefs.SetString(KeyQuiverSizes, v ?? ""); PlayerPrefs.Save(); }
    /// <summary>
    /// The left-handed flag is stored as 1/0.
    /// </summary>
    public static bool GetQuiverLeftHanded(bool fallback) { return PlayerPrefs.GetInt(KeyQuiverLeftHanded, fallback ? 1 : 0) != 0; }
    public static void SaveQuiverLeftHanded(bool v) { PlayerPrefs.SetInt(KeyQuiverLeftHanded, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- WASD viewport navigation ----
    public static bool GetWasdNavigation(bool fallback) { return PlayerPrefs.GetInt(KeyWasdNavigation, fallback ? 1 : 0) != 0; }
    /// <summary>
    /// The WASD navigation flag is stored as 1/0.
    /// </summary>
    public static void SaveWasdNavigation(bool v) { PlayerPrefs.SetInt(KeyWasdNavigation, v ? 1 : 0); PlayerPrefs.Save(); }

    // ---- Tutorial blocker overlay opacity ----
    public static float GetTrackOverlayOpacity(float fallback) { return PlayerPrefs.GetFloat(KeyTrackOverlayOpacity, fallback); }
    /// <summary>
    /// The overlay opacity is stored as an unclamped float; any 0..1 limit is left to the caller.
    /// </summary>
    public static void SaveTrackOverlayOpacity(float v) { PlayerPrefs.SetFloat(KeyTrackOverlayOpacity, v); PlayerPrefs.Save(); }
}
