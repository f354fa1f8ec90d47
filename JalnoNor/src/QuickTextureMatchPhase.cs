// Lines the new Quick Texture brush's tiles up with the patch it was captured from.

using UnityEngine;

/// <summary>
/// The pattern tiles in camera space (right, up) with period tileSize, shifted by tileOffset and turned by
/// the brush angle. Apply picks the offset that puts the middle of a tile on the captured patch's centre,
/// and stops the start point from being re-rolled, so painting over the patch lands on what was there.
/// It is exact only without rotation jitter, stroke following or Auto Tile's blended border.
/// </summary>
public class QuickTextureMatchPhase : MonoBehaviour
{
    public DecalSettings decalSettings;
    public BrushSettingsPanel brushSettingsPanel;

    public bool matchPhase = true;
    public bool lastAutoTileRolled;
    public string lastResult = "";

    public void Apply(Vector3 centerWorld, float worldSize, bool autoTile, Camera viewCamera)
    {
        lastAutoTileRolled = autoTile;
        if (!matchPhase)
        {
            lastResult = "off";
            return;
        }
        if (decalSettings == null || viewCamera == null)
        {
            lastResult = "not wired";
            return;
        }
        float tile = decalSettings.tileSize > 1e-6f ? decalSettings.tileSize : worldSize;
        if (tile <= 1e-6f)
        {
            lastResult = "no tile size";
            return;
        }
        Transform cam = viewCamera.transform;
        var p = new Vector2(Vector3.Dot(centerWorld, cam.right), Vector3.Dot(centerWorld, cam.up)) / tile;
        float a = decalSettings.angle * Mathf.Deg2Rad;
        float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
        var turned = new Vector2(p.x * cos - p.y * sin, p.x * sin + p.y * cos);
        decalSettings.randomTileOffset = false;
        decalSettings.tileOffset = new Vector2(Frac(0.5f - turned.x), Frac(0.5f - turned.y));
        lastResult = "offset " + decalSettings.tileOffset.x.ToString("0.###") + ", " + decalSettings.tileOffset.y.ToString("0.###")
            + (MatchedExactly() ? " exact" : " approximate");
    }

    /// <summary>Whether the last alignment holds exactly: nothing re-rolls the angle and the border was not blended.</summary>
    public bool MatchedExactly()
    {
        return matchPhase && !lastAutoTileRolled && decalSettings != null
            && decalSettings.rotationJitter <= 0f && !decalSettings.followStroke && !decalSettings.randomTileOffset;
    }

    private static float Frac(float v)
    {
        return v - Mathf.Floor(v);
    }
}
