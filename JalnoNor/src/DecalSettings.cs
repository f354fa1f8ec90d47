/*
 * Holds the decal brush's tunable state as plain serialized fields: image, colour and opacity,
 * stamp size and shape, front and back normal strength, rotation, and tiling. Other components
 * read these fields directly, so a change is seen on their next read and no event is raised. The
 * only behaviour is ResetToDefaults, which rewrites every field without touching the painting, and
 * RollTileOffset. RollTileOffset must be called on each paint application to get a new tile
 * origin, and it does nothing unless randomTileOffset is set.
 */
using UnityEngine;

/// <summary>
/// Shared state for the decal brush — the analogue of PaintEngine for the drawing brush.
/// The UI tab writes these fields; DecalBrushController and DecalBridge read them.
/// </summary>
public class DecalSettings : MonoBehaviour
{
    [Header("Decal Image (PNG)")]
    [Tooltip("The logo / image to stamp. Its own alpha is the shape mask; its colour is what lands on the UV painting.")]
    public Texture texture;

    [Tooltip("Draw the stamp EXACTLY as exported: no shape-hue clean, colour-feed, tint or desaturation.")]
    public bool preserveTextureColor;

    /// <summary>
    /// Assigns in place rather than creating a new component, so any reference other components
    /// hold to this instance stays valid after a reset.
    /// </summary>
    public void ResetToDefaults()
    {
        // Restore the default brush state without rebuilding or clearing the painting.
        texture = null;
        preserveTextureColor = false;
        rectangular = false;

        color = Color.white;
        opacity = 1f;           // full opacity over the base texture
        targetAlpha = 1f;
        edgeHardness = 0.9f;

        orientation = OrientationMode.Screen;
        radius = 0.5f;          // mid size
        hardness = 3f;
        wrapping = 1f;
        normalFront = 1f;
        normalBack = 0f;
        normalFade = 0.01f;
        angle = 0f;             // unrotated
        rotationJitter = 0f;    // none

        followStroke = false;

        scale = Vector3.one;

        // Tiling is off by default.
        tileTexture = null;
        patternTexture = null;
        tiling = false;
        tileSize = 0.25f;
        randomTileOffset = false;
        tileOffset = Vector2.zero;
    }

    [Header("Appearance (Texture mode)")]
    [Tooltip("Colour the mask is filled with — the logo colour that lands on the painting. " +
             "White (the default) keeps the PNG's own colours.")]
    public Color color = Color.white;

    [Tooltip("Overall alpha of the logo over whatever is already painted (the base texture).")]
    [Range(0f, 1f)] public float opacity = 1f;

    [Tooltip("Coverage opacity inside the decal shape. Keep 1.0 to preserve the logo's own alpha and brightness.")]
    [Range(0f, 1f)] public float targetAlpha = 1f;

    [Tooltip("Stamp the image into an exact rectangle.")]
    public bool rectangular;

    [Tooltip("Coverage hardness. 0 = soft feather, 1 = full opacity wherever the logo PNG's own alpha allows.")]
    [Range(0f, 1f)] public float edgeHardness = 0.9f;

    [Tooltip("Whether the 3D brush projects into view space or world space.")]
    public OrientationMode orientation;

    [Header("Size")]
    [Tooltip("Size of the decal stamp.")]
    [Range(0.0001f, 1f)] public float radius = 0.032f;

    [Tooltip("Feather of the mask edge.")]
    [Range(0f, 10f)] public float hardness = 3f;

    [Tooltip("How far the stamp wraps around curved surfaces.")]
    [Range(0f, 1f)] public float wrapping = 1f;

    [Tooltip("Strength of the height+normal contribution on a dab's FRONT face.")]
    [Range(0f, 2f)] public float normalFront = 1f;

    [Tooltip("Strength of the height+normal contribution on a dab's BACK face.")]
    [Range(0f, 2f)] public float normalBack;

    [Tooltip("Half-width of the soft window in which front and back contributions blend.")]
    [Range(0f, 0.2f)] public float normalFade = 0.01f;

    [Tooltip("Fixed brush rotation, in degrees, about its own normal axis.")]
    [Range(0f, 360f)] public float angle;

    [Tooltip("Random ± extra rotation applied per dab, in degrees.")]
    [Range(0f, 180f)] public float rotationJitter;

    [Tooltip("Rotate the logo along the stroke direction.")]
    public bool followStroke;

    [Header("Size (3D only)")]
    [Tooltip("Logo size in the brush's own local units. Only meaningful in 3D mode.")]
    public Vector3 scale = Vector3.one;

    [Header("Tiling")]
    [Tooltip("Texture repeated across the whole UV map by the tiling pass.")]
    public Texture tileTexture;

    [Tooltip("Pattern source used for tiling; takes precedence over the tile texture.")]
    public Texture patternTexture;

    [Tooltip("Enable tiling. Off by default — single decal stamps are unchanged.")]
    public bool tiling;

    [Tooltip("Size of one tile in UV units.")]
    public float tileSize = 0.25f;

    [Tooltip("Offset the tile pattern start point by a fresh random amount on every paint application.")]
    public bool randomTileOffset;

    [Tooltip("Offset of the tile pattern's origin — this is what 'Random start point' rolls on each paint application.")]
    public Vector2 tileOffset = Vector2.zero;

    public void RollTileOffset()
    {
        // When random offsets are off, the current tileOffset is kept, so a manually set origin
        // stays in effect.
        if (!randomTileOffset) return;
        // Each component is drawn separately from Unity's shared Random.value, which spans 0 to 1
        // inclusive. Other calls to that generator also advance its sequence.
        tileOffset = new Vector2(Random.value, Random.value);
    }
}
