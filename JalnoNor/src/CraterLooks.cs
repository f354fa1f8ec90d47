/// <summary>
/// The eight crater looks. Each look starts from ResetShape, so nothing tuned
/// for one shows up by accident on another, and then sets its shape, ejecta,
/// ray, rampart and tone fields.
/// </summary>
public static class CraterLooks
{
    /// <summary>
    /// These constants index both Names and Tips, so the two arrays must keep this order; Count is
    /// 8, the length of each array.
    /// </summary>
    public const int MoonFresh = 0;
    public const int MoonComplex = 1;
    public const int MoonOld = 2;
    public const int Oblique = 3;
    public const int MarsRampart = 4;
    public const int MeteorCrater = 5;
    public const int BombShell = 6;
    public const int BakedPie = 7;
    public const int Count = 8;

    /// <summary>
    /// Names[i] is the label for look i, and its order must match the constants above.
    /// </summary>
    public static readonly string[] Names =
    {
        "Moon - Fresh Bowl", "Moon - Complex", "Moon - Old Worn", "Oblique Impact",
        "Mars - Rampart", "Earth - Meteor Crater", "Bomb / Shell Crater", "Baked Pie",
    };

    /// <summary>
    /// Tips[i] is the help text for look i, one entry per look, in the same order as Names.
    /// </summary>
    public static readonly string[] Tips =
    {
        "A young simple crater: a deep bowl, a sharp raised rim, a bright ejecta blanket and bright rays.",
        "A big lunar crater: shallower, a flat floor, a central peak and terraced walls slumped in steps.",
        "An old crater: worn down, the rim slumped, the bowl partly filled, no rays, the tone faded into the ground.",
        "A low-angle hit: the ejecta thrown downrange in a skewed butterfly, a clear zone uprange, the bowl stretched.",
        "Mars: fluid ejecta that flowed out as a thick blanket and stopped in a lobed ridge (a rampart).",
        "Barringer style: a squared-off rim (few lobes), a rough raised lip, a flat floor, little blanket.",
        "A shell hole: a deep rough bowl, a ragged thrown-up lip, scorched dark ground and dark streaks.",
        "A pie dish: a shallow flat-bottomed bowl with a Pie Crust Edge - a rolled, crimped, browned dough lip round the rim.",
    };

    /// <summary>
    /// Out-of-range indices snap to the nearest end instead of failing: for example -3 gives 0
    /// (MoonFresh) and 12 gives 7 (BakedPie).
    /// </summary>
    public static int Clamp(int i)
    {
        if (i < 0) return 0;
        if (i >= Count) return Count - 1;
        return i;
    }

    /// <summary>
    /// Apply overwrites the given CraterParams in place and returns nothing; a null argument is
    /// ignored, and an out-of-range index still yields a look because it is clamped first.
    /// </summary>
    public static void Apply(int i, CraterParams p)
    {
        if (p == null) return;
        // Fields a case leaves unset keep whatever ResetShape gives them. Examples are peakWidth
        // in MoonFresh, dir outside Oblique, rayLength and rayStrength when rays is 0, and every
        // pie field outside BakedPie.
        p.ResetShape();

        // Switching on the clamped index means every integer lands on exactly one of the eight
        // cases.
        switch (Clamp(i))
        {
            case MoonFresh: // a deep bowl, a sharp lip, bright rays
                p.depth = 0.2f; p.rim = 0.04f; p.floor = 0.05f;
                p.wall = 2f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 3f; p.ejectaFalloff = 3f; p.ejectaRough = 0.35f;
                p.rimIrregular = 0.05f; p.rimLobes = 8;
                // Every look sets angle to 90 except Oblique, which uses 14.
                p.angle = 90f;
                p.rays = 18; p.rayLength = 8f; p.rayStrength = 0.45f;
                p.rampart = 0f; p.inherit = 0.1f;
                p.freshTone = 0.22f; p.age = 0f;
                break;

            case MoonComplex: // a flat floor, a central peak, terraces
                p.depth = 0.1f; p.rim = 0.035f; p.floor = 0.5f;
                p.wall = 1.4f; p.peak = 0.5f; p.peakWidth = 0.22f;
                p.terraces = 4; p.terraceAmt = 0.7f;
                p.ejectaReach = 2.6f; p.ejectaFalloff = 2.8f; p.ejectaRough = 0.6f;
                p.rimIrregular = 0.08f; p.rimLobes = 7;
                p.angle = 90f;
                p.rays = 26; p.rayLength = 11f; p.rayStrength = 0.55f;
                p.rampart = 0f; p.inherit = 0.05f;
                p.freshTone = 0.2f; p.age = 0f;
                break;

            case MoonOld: // worn and partly filled, faded, no rays
                p.depth = 0.1f; p.rim = 0.02f; p.floor = 0.2f;
                p.wall = 1.6f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 2.2f; p.ejectaFalloff = 3f; p.ejectaRough = 0.3f;
                p.rimIrregular = 0.1f; p.rimLobes = 6;
                p.angle = 90f;
                // With rays at 0, this case leaves rayLength and rayStrength at their reset
                // values; MarsRampart, MeteorCrater and BakedPie do the same.
                p.rays = 0;
                p.rampart = 0f; p.inherit = 0.3f;
                // Age 0.85 is the highest of the eight looks, and freshTone 0 is paired with it,
                // which matches the tip's "tone faded into the ground".
                p.freshTone = 0f; p.age = 0.85f;
                break;

            case Oblique: // a low angle, the ejecta thrown downrange
                p.depth = 0.16f; p.rim = 0.035f; p.floor = 0.1f;
                p.wall = 1.8f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 3.2f; p.ejectaFalloff = 2.6f; p.ejectaRough = 0.4f;
                p.rimIrregular = 0.06f; p.rimLobes = 8;
                // Oblique is the only look that sets dir.
                p.angle = 14f; p.dir = 30f;
                p.rays = 22; p.rayLength = 10f; p.rayStrength = 0.55f;
                p.rampart = 0f; p.inherit = 0.1f;
                p.freshTone = 0.22f; p.age = 0f;
                break;

            case MarsRampart: // a flow blanket ending in a rampart
                p.depth = 0.12f; p.rim = 0.035f; p.floor = 0.35f;
                p.wall = 1.6f; p.peak = 0.3f; p.peakWidth = 0.18f;
                p.terraces = 0;
                p.ejectaReach = 2.6f; p.ejectaFalloff = 2f; p.ejectaRough = 0.5f;
                p.rimIrregular = 0.06f; p.rimLobes = 7;
                p.angle = 90f;
                p.rays = 0;
                // MarsRampart is the only look with a nonzero rampart; every other case writes 0.
                p.rampart = 0.9f; p.inherit = 0.1f;
                // freshTone is negative only here and in BombShell.
                p.freshTone = -0.06f; p.age = 0.1f;
                break;

            case MeteorCrater: // a squared-off few-lobe rim, no rays
                p.depth = 0.17f; p.rim = 0.05f; p.floor = 0.4f;
                p.wall = 2.6f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 1.9f; p.ejectaFalloff = 2.6f; p.ejectaRough = 0.7f;
                // Four rim lobes is the fewest of any look, which matches the tip's squared-off
                // "few lobes" rim.
                p.rimIrregular = 0.12f; p.rimLobes = 4;
                p.angle = 90f;
                p.rays = 0;
                p.rampart = 0f; p.inherit = 0.1f;
                p.freshTone = 0.12f; p.age = 0.2f;
                break;

            case BombShell: // a deep rough bowl, a ragged lip, dark scorched ground and dark streaks
                // BombShell has the greatest depth of the eight looks (0.28) and a floor of 0,
                // together with the largest rim (0.09) and rimIrregular (0.22).
                p.depth = 0.28f; p.rim = 0.09f; p.floor = 0f;
                p.wall = 1.6f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 2f; p.ejectaFalloff = 2.2f; p.ejectaRough = 1f;
                p.rimIrregular = 0.22f; p.rimLobes = 11;
                p.angle = 90f;
                // This is the only negative rayStrength of the eight looks. Together with the
                // negative freshTone, it matches the tip's dark streaks and scorched ground.
                p.rays = 10; p.rayLength = 3.5f; p.rayStrength = -0.3f;
                p.rampart = 0f; p.inherit = 0f;
                p.freshTone = -0.4f; p.age = 0.05f;
                break;

            case BakedPie: // a shallow flat dish; the Pie Crust Edge carries the rim
                // The rim of 0.005 is the smallest of any look; the next smallest is MoonOld at
                // 0.02.
                p.depth = 0.09f; p.rim = 0.005f; p.floor = 0.7f;
                p.wall = 3f; p.peak = 0f; p.terraces = 0;
                p.ejectaReach = 1.15f; p.ejectaFalloff = 4.5f; p.ejectaRough = 0.05f;
                p.rimIrregular = 0.02f; p.rimLobes = 5;
                p.angle = 90f;
                p.rays = 0;
                p.rampart = 0f; p.inherit = 0f;
                p.freshTone = 0.12f; p.age = 0f;
                // The crust: a rolled, crimped, browned lip round the rim.
                p.pieCrust = true;
                // The pie fields are written only in this case, and pieCrust is set to true only
                // here.
                p.pieHeight = 0.06f; p.pieWidth = 0.2f; p.pieCrimps = 20;
                p.pieCrimpDepth = 0.7f; p.pieTwist = 0f; p.pieBrowning = 0.6f;
                break;
        }
    }
}
