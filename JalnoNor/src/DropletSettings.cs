/*
 * Holds the parameters for placing drops and persists them in PlayerPrefs under keys that share
 * one prefix. Awake calls Load, which reads each stored value with the current field as its
 * default, so a key never written keeps the inspector value. Load and Save both pass through
 * Clamp, so the fields are in range after either call. ApplyPreset overwrites a subset of fields
 * and then saves, and QuadsFor maps a shape code to the quad count the store uses when counting
 * triangles.
 */
using UnityEngine;

/// <summary>
/// Everything about how drops are placed, kept in PlayerPrefs.
/// </summary>
public class DropletSettings : MonoBehaviour
{
    /// <summary>
    /// Shape and direction codes are stored as ints. Clamp keeps shape and streakDir within 0..2,
    /// and QuadsFor treats any shape other than 1 or 2 as a single quad.
    /// </summary>
    public const int ShapeQuad = 0, ShapeCross = 1, ShapeStar = 2;
    public const int DirDown = 0, DirStroke = 1, DirRandom = 2;

    // Where a drop lands.
    public const int PlaceSurface = 0, PlaceAir = 1;

    public float radius = 0.08f;       // world metres
    public float flow = 300f;          // drops per second while holding Draw
    public float dropSize = 0.003f;    // diameter in world metres
    public float sizeVary = 0.35f;
    public float spread = 0.25f;

    public int shape = ShapeStar;

    // Streaks: a drop longer along the stroke.
    public float streak = 0f;          // 0 = round .. longer along the stroke
    public float streakVary = 0.3f;
    public int streakDir = DirDown;
    public float wobble = 4f;          // degrees

    public bool useBrushColor = true;  // follow the active brush tint, alpha ignored
    public Color color = Color.white;  // used when useBrushColor is false
    public float brightVary = 0.12f;   // per-drop brightness jitter

    public float glow = 0f;            // 0 = off

    public int place = PlaceSurface;   // where a drop lands - see consts above
    public float lift = 1f;
    public float push = 1f;

    public int fillCount = 2000;       // drops per Fill

    /// <summary>
    /// Records the last name passed to ApplyPreset, even one that matches no preset; it is not
    /// written to PlayerPrefs.
    /// </summary>
    public string lastPreset = "";

    public bool loaded;
    /// <summary>
    /// Prefix of every PlayerPrefs key here; changing it means values saved under the old prefix
    /// are no longer read.
    /// </summary>
    const string K = "smp.droplets.";

    void Awake() { Load(); }

    public void Load()
    {
        radius = PlayerPrefs.GetFloat(K + "radius", radius);
        flow = PlayerPrefs.GetFloat(K + "flow", flow);
        dropSize = PlayerPrefs.GetFloat(K + "dropSize", dropSize);
        sizeVary = PlayerPrefs.GetFloat(K + "sizeVary", sizeVary);
        spread = PlayerPrefs.GetFloat(K + "spread", spread);
        shape = PlayerPrefs.GetInt(K + "shape", shape);
        streak = PlayerPrefs.GetFloat(K + "streak", streak);
        streakVary = PlayerPrefs.GetFloat(K + "streakVary", streakVary);
        streakDir = PlayerPrefs.GetInt(K + "streakDir", streakDir);
        wobble = PlayerPrefs.GetFloat(K + "wobble", wobble);
        // Booleans are stored as ints, with nonzero meaning true.
        useBrushColor = PlayerPrefs.GetInt(K + "useBrushColor", useBrushColor ? 1 : 0) != 0;
        // Only RGB is stored; alpha is forced to 1 on every load.
        color = new Color(PlayerPrefs.GetFloat(K + "colorR", color.r), PlayerPrefs.GetFloat(K + "colorG", color.g),
            PlayerPrefs.GetFloat(K + "colorB", color.b), 1f);
        brightVary = PlayerPrefs.GetFloat(K + "brightVary", brightVary);
        glow = PlayerPrefs.GetFloat(K + "glow", glow);
        place = PlayerPrefs.GetInt(K + "place", place);
        lift = PlayerPrefs.GetFloat(K + "lift", lift);
        push = PlayerPrefs.GetFloat(K + "push", push);
        fillCount = PlayerPrefs.GetInt(K + "fillCount", fillCount);
        // Clamping after the read pulls out-of-range stored values back into range before loaded
        // is set.
        Clamp();
        loaded = true;
    }

    public void Save()
    {
        // Clamping first means the values written are the same as the fields hold afterwards.
        Clamp();
        PlayerPrefs.SetFloat(K + "radius", radius);
        PlayerPrefs.SetFloat(K + "flow", flow);
        PlayerPrefs.SetFloat(K + "dropSize", dropSize);
        PlayerPrefs.SetFloat(K + "sizeVary", sizeVary);
        PlayerPrefs.SetFloat(K + "spread", spread);
        PlayerPrefs.SetInt(K + "shape", shape);
        PlayerPrefs.SetFloat(K + "streak", streak);
        PlayerPrefs.SetFloat(K + "streakVary", streakVary);
        PlayerPrefs.SetInt(K + "streakDir", streakDir);
        PlayerPrefs.SetFloat(K + "wobble", wobble);
        PlayerPrefs.SetInt(K + "useBrushColor", useBrushColor ? 1 : 0);
        PlayerPrefs.SetFloat(K + "colorR", color.r);
        PlayerPrefs.SetFloat(K + "colorG", color.g);
        PlayerPrefs.SetFloat(K + "colorB", color.b);
        PlayerPrefs.SetFloat(K + "brightVary", brightVary);
        PlayerPrefs.SetFloat(K + "glow", glow);
        PlayerPrefs.SetInt(K + "place", place);
        PlayerPrefs.SetFloat(K + "lift", lift);
        PlayerPrefs.SetFloat(K + "push", push);
        PlayerPrefs.SetInt(K + "fillCount", fillCount);
        // Flushes PlayerPrefs to storage now rather than leaving it to Unity.
        PlayerPrefs.Save();
    }

    public void Clamp()
    {
        // Lower bounds keep radius, flow and dropSize positive; of all the ranges, only lift and
        // push may go negative.
        radius = Mathf.Clamp(radius, 0.002f, 1f);
        flow = Mathf.Clamp(flow, 1f, 20000f);
        dropSize = Mathf.Clamp(dropSize, 0.0001f, 0.05f);
        sizeVary = Mathf.Clamp01(sizeVary);
        spread = Mathf.Clamp01(spread);
        shape = Mathf.Clamp(shape, 0, 2);
        streak = Mathf.Clamp(streak, 0f, 100f);
        streakVary = Mathf.Clamp01(streakVary);
        streakDir = Mathf.Clamp(streakDir, 0, 2);
        wobble = Mathf.Clamp(wobble, 0f, 90f);
        brightVary = Mathf.Clamp01(brightVary);
        glow = Mathf.Clamp(glow, 0f, 20f);
        place = Mathf.Clamp(place, 0, 1);
        lift = Mathf.Clamp(lift, -1f, 4f);
        push = Mathf.Clamp(push, -4f, 8f);
        // A stored fillCount of 5, for example, becomes 10.
        fillCount = Mathf.Clamp(fillCount, 10, 200000);
    }

    public static int QuadsFor(int shape)
    {
        // Star gives 3, cross 2, anything else 1. DropletStore.TriangleCount doubles this, so one
        // star drop costs 6 triangles.
        return shape == ShapeStar ? 3 : (shape == ShapeCross ? 2 : 1);
    }

    /// <summary>One click, sensible settings. Colour follows the brush by default, so the
    /// presets that need their own colour turn that off.</summary>
    public void ApplyPreset(string name)
    {
        // lastPreset is set before the switch, so an unknown name is still recorded, changes no
        // setting and still triggers Save.
        lastPreset = name;
        switch (name)
        {
            // Each preset sets size, variation, shape, streak, colour and glow. None touches
            // radius, flow, spread, place, lift, push or fillCount, and snow and dust also leave
            // streakVary, streakDir and wobble as they were.
            case "snow":
                dropSize = 0.003f; sizeVary = 0.45f; shape = ShapeStar; streak = 0f;
                useBrushColor = false; color = new Color(0.96f, 0.97f, 1f); brightVary = 0.10f;
                glow = 0f;
                break;
            case "rain":
                dropSize = 0.0012f; sizeVary = 0.25f; shape = ShapeCross; streak = 18f;
                streakVary = 0.35f; streakDir = DirDown; wobble = 3f;
                useBrushColor = false; color = new Color(0.72f, 0.80f, 0.90f); brightVary = 0.20f;
                glow = 0f;
                break;
            case "molten":
                dropSize = 0.0025f; sizeVary = 0.4f; shape = ShapeCross; streak = 6f;
                streakVary = 0.5f; streakDir = DirDown; wobble = 6f;
                useBrushColor = false; color = new Color(1f, 0.42f, 0.06f); brightVary = 0.30f;
                glow = 3f;
                break;
            case "dust":
                dropSize = 0.0008f; sizeVary = 0.5f; shape = ShapeStar; streak = 0f;
                useBrushColor = false; color = new Color(0.62f, 0.56f, 0.46f); brightVary = 0.25f;
                glow = 0f;
                break;
        }
        // Save clamps again, though every preset value already lies inside the Clamp ranges.
        Save();
    }
}
