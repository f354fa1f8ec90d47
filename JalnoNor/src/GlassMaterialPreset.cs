using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Glass looks for the glass picker: each sets the paint values (color, roughness, metallic, AO)
/// and the optical ones (how much light passes, index of refraction, tint, thickness).
/// </summary>
public static class GlassMaterialPreset
{
    public enum Kind
    {
        ClearGlass,
        WindowGlass,
        Windshield,
        DirtyGlass,
        FrostedGlass,
        SteamedGlass,
        TintedGlass,
        Acrylic,
        Crystal,
        Water,
    }

    private struct Look
    {
        public string name;
        public string description;
        public Color albedo;
        public float rough;
        public float transmission;
        public float ior;
        public float thicknessMm;

        public Look(string name, string description, Color albedo, float rough, float transmission, float ior, float thicknessMm)
        {
            this.name = name;
            this.description = description;
            this.albedo = albedo;
            this.rough = rough;
            this.transmission = transmission;
            this.ior = ior;
            this.thicknessMm = thicknessMm;
        }
    }

    private static Look Get(Kind kind)
    {
        switch (kind)
        {
            case Kind.WindowGlass:
                return new Look("Window Glass", "Float glass as in windows: a faint green edge tint, very smooth.",
                    new Color(0.80f, 0.93f, 0.84f), 0.03f, 0.88f, 1.52f, 4f);
            case Kind.Windshield:
                return new Look("Windshield", "Laminated car glass with a cool blue-green tint.",
                    new Color(0.72f, 0.82f, 0.86f), 0.04f, 0.80f, 1.52f, 5f);
            case Kind.DirtyGlass:
                return new Look("Dirty Glass", "Glass under dust and smears: rougher, lets less light through.",
                    new Color(0.80f, 0.78f, 0.70f), 0.35f, 0.60f, 1.52f, 4f);
            case Kind.FrostedGlass:
                return new Look("Frosted Glass", "Etched or sandblasted: light passes but blurs.",
                    new Color(0.88f, 0.90f, 0.92f), 0.60f, 0.75f, 1.52f, 5f);
            case Kind.SteamedGlass:
                return new Look("Steamed Glass", "Fogged by condensation: soft and bluish.",
                    new Color(0.62f, 0.72f, 0.80f), 0.50f, 0.70f, 1.45f, 4f);
            case Kind.TintedGlass:
                return new Look("Tinted Glass", "Dark smoked glass, as on car rear windows.",
                    new Color(0.40f, 0.46f, 0.52f), 0.04f, 0.40f, 1.52f, 5f);
            case Kind.Acrylic:
                return new Look("Acrylic", "Clear plastic sheet: slightly softer reflections than glass.",
                    new Color(0.90f, 0.91f, 0.88f), 0.08f, 0.92f, 1.49f, 3f);
            case Kind.Crystal:
                return new Look("Crystal", "Lead crystal: very clear, strong sparkle from its high index.",
                    new Color(0.94f, 0.94f, 1f), 0.01f, 0.95f, 1.70f, 8f);
            case Kind.Water:
                return new Look("Water", "Clear water surface with a light blue tint.",
                    new Color(0.60f, 0.84f, 0.95f), 0.02f, 0.90f, 1.333f, 20f);
            default:
                return new Look("Clear Glass", "Plain clear glass: colorless, smooth, lets most light through.",
                    new Color(0.95f, 0.97f, 0.97f), 0.02f, 0.92f, 1.50f, 4f);
        }
    }

    public static string DisplayName(Kind kind)
    {
        return Get(kind).name;
    }

    public static string Description(Kind kind)
    {
        return Get(kind).description;
    }

    public static void ApplyBoth(BaseMaterialValues paint, GlassOpticalValues optics, Kind kind)
    {
        Look look = Get(kind);
        if (paint != null)
        {
            paint.albedo = look.albedo;
            paint.rough = look.rough;
            paint.metallic = 0f;
            paint.ao = 1f;
        }
        if (optics != null)
        {
            optics.transmission = look.transmission;
            optics.ior = look.ior;
            optics.transmissionTint = look.albedo;
            optics.thicknessMm = look.thicknessMm;
            optics.Clamp();
        }
    }
}
