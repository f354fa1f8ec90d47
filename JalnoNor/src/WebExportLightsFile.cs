using System.Globalization;
using System.Text;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Reads the running app's Lighting panel and studio light rig and turns them into the inline "lights" value of
/// the exported scene file. When the panel is missing this writes the literal <c>null</c> and the viewer keeps
/// its own lights.
///
/// Directions are taken from the real Unity lights and mapped into the exported glTF space with the same axis
/// change the .glb writer uses.
/// </summary>
public static class WebExportLightsFile
{
    /// <summary>The lights literal for scene.js.</summary>
    public static string Build(LightingPanel panel, StudioLightRig rig, Transform root, Matrix4x4 prefix)
    {
        // With no panel there is nothing to read, so the literal null is returned and the viewer
        // keeps its own lights.
        if (panel == null) return "null";
        var sb = new StringBuilder();
        sb.Append("{\n");

        // A hidden ambient light is still written, with strength zero, so the viewer always gets
        // an ambient entry.
        float ambient = panel.GetAmbientVisible() ? panel.GetAmbientStrength() : 0f;
        sb.Append("    ambient: { color: ").Append(Rgb(panel.GetAmbientColor()))
          .Append(", strength: ").Append(F(ambient)).Append(" },\n");

        // The key light is set up in the panel and looked up on the rig before it is read; a
        // missing rig leaves the key with no Unity light, so it gets strength zero.
        panel.EnsureKeyLight();
        if (rig != null) rig.FindKeyLight();
        Light key = rig != null ? rig.keyLight : null;
        float keyStrength = panel.GetKeyVisible() ? panel.GetKeyStrength() : 0f;
        AppendLight(sb, "key", panel.GetKeyColor(), keyStrength, key, root, prefix);

        // Rim and fill come only from the rig; without one they are left out of the literal
        // altogether.
        if (rig != null)
        {
            AppendLight(sb, "rim", rig.rimColor, rig.rimStrength, rig.rimLight, root, prefix);
            AppendLight(sb, "fill", rig.fillColor, rig.fillStrength, rig.fillLight, root, prefix);
        }

        sb.Append("    shadows: ").Append(panel.GetShadowsOn() ? "true" : "false").Append("\n");
        sb.Append("  }");
        return sb.ToString();
    }

    private static void AppendLight(StringBuilder sb, string name, Color color, float strength,
                                    Light light, Transform root, Matrix4x4 prefix)
    {
        // A slot without a Unity light is written dark, pointing down and away so the direction is
        // still a unit vector.
        if (light == null) strength = 0f;
        Vector3 dir = light != null
            ? ToGlbDirection(light.transform.forward, root, prefix)
            : new Vector3(0f, -1f, -1f).normalized;
        sb.Append("    ").Append(name).Append(": { color: ").Append(Rgb(color))
          .Append(", strength: ").Append(F(strength))
          .Append(", dir: [").Append(F(dir.x)).Append(", ").Append(F(dir.y)).Append(", ").Append(F(dir.z)).Append("]")
          .Append(" },\n");
    }

    /// <summary>
    /// A world-space direction (e.g. Light.forward) expressed in the exported glTF file's space: taken into the
    /// model root's local space, mapped through the root-local prefix the file was written with, then
    /// axis-changed like a point.
    /// </summary>
    public static Vector3 ToGlbDirection(Vector3 world, Transform root, Matrix4x4 prefix)
    {
        // With no root the world direction is used as if it were already root-local.
        Vector3 local = root != null ? root.InverseTransformDirection(world) : world;
        Vector3 rel = prefix.MultiplyVector(local);
        // X is negated, like the .glb writer's axis change; for a light facing (1, 0, 0) in root
        // space under an identity prefix, dir is [-1, 0, 0].
        Vector3 d = new Vector3(-rel.x, rel.y, rel.z);
        // A zero-length result (for example a prefix that collapses the direction) falls back to
        // the default down-and-away direction, so normalizing never gives zero.
        if (d.sqrMagnitude < 1e-12f) d = new Vector3(0f, -1f, -1f).normalized;
        return d.normalized;
    }

    private static string Rgb(Color c) { return "[" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + "]"; }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in any locale; at most four decimals, so 0.5
    /// is written as 0.5 and 1 as 1.
    /// </summary>
    private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
}
