/*
 * Holds every crater, scatter and ground setting as fields, keeps them in PlayerPrefs under one
 * key prefix, and converts the crater-shape subset to and from a CraterParams object. On Awake the
 * saved values are read back, and each field's current value is the fallback for a missing key.
 * ApplyLook and ApplyWorld write all settings back at once, while NewSeed and SetRadius only
 * change fields. CraterParams carries the shape fields with its own defaults and copy and reset
 * helpers. Its field list has to stay in step with ToParams, FromParams, CopyFrom, LoadOptions and
 * SaveOptions.
 */
using UnityEngine;

// Persistent settings + the crater params built from them.
public class CraterSettings : MonoBehaviour
{
    // ---- crater shape controls (the sliders) ----
    public float radius = 0.06f;
    public float depth = 0.20f;
    public float rim = 0.04f;
    public float floorFlat = 0.05f;      // flatness of central region
    public float wall = 2f;              // steepness exponent
    /// <summary>
    /// peak, terraces, dir, rampart and age have no initializer, so they start at zero.
    /// </summary>
    public float peak;
    public float peakWidth = 0.22f;
    public int terraces;
    public float terraceAmt = 0.6f;
    public float ejectaReach = 3f;
    public float ejectaFalloff = 3f;
    public float ejectaRough = 0.35f;
    public float rimIrregular = 0.05f;
    public int rimLobes = 8;
    public float angle = 90f;            // blast-cone spread
    public float dir;                     // blast direction (degrees)
    public int rays = 18;
    public float rayLength = 8f;
    public float rayStrength = 0.45f;
    public float rampart;
    public float inherit = 0.10f;
    public float freshTone = 0.22f;
    public float age;
    public int seed = 1;
    public bool pieCrust;
    public float pieHeight = 0.05f;
    public float pieWidth = 0.20f;
    public int pieCrimps = 18;
    public float pieCrimpDepth = 0.65f;
    public float pieTwist;
    public float pieBrowning = 0.55f;

    /// <summary>
    /// These toggles and morphRadius are persisted but are not part of CraterParams, so ToParams
    /// and FromParams leave them alone.
    /// </summary>
    public bool liveEdit = true;
    public bool newSeedEachClick = true;
    public bool morph;
    public float morphRadius = 0.06f;

    /// <summary>
    /// The scatter settings are also only persisted; none of them go into CraterParams.
    /// </summary>
    public int scatterCount = 200;
    public float scatterMinR = 0.006f;
    public float scatterMaxR = 0.12f;
    public float scatterSlope = 1.8f;
    public float scatterAgeMin;
    public float scatterAgeMax = 0.95f;
    public bool scatterRandomAngle = true;
    public bool scatterMorph = true;

    // The crater's look and the ground it spawns from.
    public int look;
    public int world;
    /// <summary>
    /// look, world and starter are indices, and LoadOptions runs each stored value through the
    /// Clamp of CraterLooks, CraterWorlds or CraterStarters.
    /// </summary>
    public int starter;
    public float hills = 0.012f;
    public float grain = 0.0012f;
    /// <summary>
    /// groundSeed is neither loaded nor saved, so it keeps its initializer or inspector value
    /// across runs.
    /// </summary>
    public int groundSeed = 11;

    // Radius range (SetRadius and LoadOptions clamp to these).
    public float radiusMin = 0.005f, radiusMax = 0.30f;

    /// <summary>
    /// Prefix of every PlayerPrefs key. Changing it leaves earlier saved values unread, so
    /// LoadOptions falls back to the field values. radiusMin and radiusMax are not persisted at
    /// all.
    /// </summary>
    const string P = "smp.crater.";

    // Restore the last-used settings.
    void Awake() => LoadOptions();

    // The full crater params from the current settings.
    public CraterParams ToParams()
    {
        // Builds a new object on each call, so a caller can edit the result without touching these
        // settings until it hands it to FromParams. floorFlat maps to floor, and the scatter,
        // toggle and ground fields are not carried.
        return new CraterParams
        {
            radius = radius, depth = depth, rim = rim, floor = floorFlat, wall = wall,
            peak = peak, peakWidth = peakWidth, terraces = terraces, terraceAmt = terraceAmt,
            ejectaReach = ejectaReach, ejectaFalloff = ejectaFalloff, ejectaRough = ejectaRough,
            rimIrregular = rimIrregular, rimLobes = rimLobes, angle = angle, dir = dir,
            rays = rays, rayLength = rayLength, rayStrength = rayStrength,
            rampart = rampart, inherit = inherit, freshTone = freshTone, age = age, seed = seed,
            pieCrust = pieCrust, pieHeight = pieHeight, pieWidth = pieWidth,
            pieCrimps = pieCrimps, pieCrimpDepth = pieCrimpDepth, pieTwist = pieTwist,
            pieBrowning = pieBrowning,
        };
    }

    // Load params back into the settings.
    public void FromParams(CraterParams c)
    {
        // A null argument leaves every setting unchanged. radius is copied without the SetRadius
        // clamp.
        if (c == null) return;
        radius = c.radius; depth = c.depth; rim = c.rim; floorFlat = c.floor; wall = c.wall;
        peak = c.peak; peakWidth = c.peakWidth; terraces = c.terraces; terraceAmt = c.terraceAmt;
        ejectaReach = c.ejectaReach; ejectaFalloff = c.ejectaFalloff; ejectaRough = c.ejectaRough;
        rimIrregular = c.rimIrregular; rimLobes = c.rimLobes; angle = c.angle; dir = c.dir;
        rays = c.rays; rayLength = c.rayLength; rayStrength = c.rayStrength;
        rampart = c.rampart; inherit = c.inherit; freshTone = c.freshTone; age = c.age; seed = c.seed;
        pieCrust = c.pieCrust; pieHeight = c.pieHeight; pieWidth = c.pieWidth;
        pieCrimps = c.pieCrimps; pieCrimpDepth = c.pieCrimpDepth; pieTwist = c.pieTwist;
        pieBrowning = c.pieBrowning;
    }

    // The parameters applied on click: with Morph on, blended toward a new crater at its size.
    public CraterParams ClickParams()
    {
        // With morph off the plain ToParams copy is returned. With morph on, the copy and
        // morphRadius go to CraterStamp.Morph, and its result is returned instead.
        var p = ToParams();
        return morph ? CraterStamp.Morph(p, morphRadius) : p;
    }

    // Apply a Crater Look to the shape, and remember it.
    public void ApplyLook(int i)
    {
        // The index is clamped first, and the clamped value is the one stored in look and saved.
        look = CraterLooks.Clamp(i);
        // Round trip: the shape is copied out, CraterLooks.Apply changes the copy, and FromParams
        // writes the whole copy back, so any field Apply leaves alone comes back with its current
        // value.
        var p = ToParams(); CraterLooks.Apply(look, p); FromParams(p);
        // SaveOptions writes every setting, not only look, so earlier unsaved edits are persisted
        // here too.
        SaveOptions();
    }

    // Apply a world preset's ground values (hills, grain) and remember the world.
    public void ApplyWorld(int i)
    {
        // Only hills and grain come from the world preset; groundSeed and the shape fields stay as
        // they are.
        world = CraterWorlds.Clamp(i);
        var w = CraterWorlds.Get(world); hills = w.hills; grain = w.grain;
        SaveOptions();
    }

    /// <summary>
    /// The int overload of Random.Range excludes its upper bound, so seeds run from 1 to 999999 and
    /// are never zero. Nothing is saved here.
    /// </summary>
    public void NewSeed() => seed = Random.Range(1, 1000000);

    /// <summary>
    /// With the default range, SetRadius(0.5f) gives 0.30 and SetRadius(0.001f) gives 0.005. The
    /// new value is not saved.
    /// </summary>
    public void SetRadius(float r) => radius = Mathf.Clamp(r, radiusMin, radiusMax);

    // ---------- persistence ----------
    public void LoadOptions()
    {
        // Each Get call returns the field's current value when the key is absent, so on the first
        // run the initializer or inspector values stay in force.
        look = CraterLooks.Clamp(PlayerPrefs.GetInt(P + "look", look));
        // radius is the only float clamped on load; the other floats and ints are taken as stored.
        radius = Mathf.Clamp(PlayerPrefs.GetFloat(P + "radius", radius), radiusMin, radiusMax);
        depth = PlayerPrefs.GetFloat(P + "depth", depth);
        rim = PlayerPrefs.GetFloat(P + "rim", rim);
        floorFlat = PlayerPrefs.GetFloat(P + "floor", floorFlat);
        wall = PlayerPrefs.GetFloat(P + "wall", wall);
        peak = PlayerPrefs.GetFloat(P + "peak", peak);
        peakWidth = PlayerPrefs.GetFloat(P + "peakwidth", peakWidth);
        terraces = PlayerPrefs.GetInt(P + "terraces", terraces);
        terraceAmt = PlayerPrefs.GetFloat(P + "terraceamt", terraceAmt);
        ejectaReach = PlayerPrefs.GetFloat(P + "ejectareach", ejectaReach);
        ejectaFalloff = PlayerPrefs.GetFloat(P + "ejectafalloff", ejectaFalloff);
        ejectaRough = PlayerPrefs.GetFloat(P + "ejectarough", ejectaRough);
        rimIrregular = PlayerPrefs.GetFloat(P + "rimirregular", rimIrregular);
        rimLobes = PlayerPrefs.GetInt(P + "rimlobes", rimLobes);
        angle = PlayerPrefs.GetFloat(P + "angle", angle);
        dir = PlayerPrefs.GetFloat(P + "dir", dir);
        rays = PlayerPrefs.GetInt(P + "rays", rays);
        rayLength = PlayerPrefs.GetFloat(P + "raylength", rayLength);
        rayStrength = PlayerPrefs.GetFloat(P + "raystrength", rayStrength);
        rampart = PlayerPrefs.GetFloat(P + "rampart", rampart);
        inherit = PlayerPrefs.GetFloat(P + "inherit", inherit);
        freshTone = PlayerPrefs.GetFloat(P + "freshtone", freshTone);
        age = PlayerPrefs.GetFloat(P + "age", age);
        // Bools are stored as ints. Any nonzero stored value reads as true, and the fallback
        // encodes the current value as 1 or 0.
        pieCrust = PlayerPrefs.GetInt(P + "pie.on", pieCrust ? 1 : 0) != 0;
        pieHeight = PlayerPrefs.GetFloat(P + "pie.height", pieHeight);
        pieWidth = PlayerPrefs.GetFloat(P + "pie.width", pieWidth);
        pieCrimps = PlayerPrefs.GetInt(P + "pie.crimps", pieCrimps);
        pieCrimpDepth = PlayerPrefs.GetFloat(P + "pie.crimpdepth", pieCrimpDepth);
        pieTwist = PlayerPrefs.GetFloat(P + "pie.twist", pieTwist);
        pieBrowning = PlayerPrefs.GetFloat(P + "pie.browning", pieBrowning);
        liveEdit = PlayerPrefs.GetInt(P + "liveedit", liveEdit ? 1 : 0) != 0;
        newSeedEachClick = PlayerPrefs.GetInt(P + "newseed", newSeedEachClick ? 1 : 0) != 0;
        morph = PlayerPrefs.GetInt(P + "morph", morph ? 1 : 0) != 0;
        morphRadius = PlayerPrefs.GetFloat(P + "morphradius", morphRadius);
        scatterCount = PlayerPrefs.GetInt(P + "scatter.count", scatterCount);
        scatterMinR = PlayerPrefs.GetFloat(P + "scatter.minr", scatterMinR);
        scatterMaxR = PlayerPrefs.GetFloat(P + "scatter.maxr", scatterMaxR);
        scatterSlope = PlayerPrefs.GetFloat(P + "scatter.slope", scatterSlope);
        scatterAgeMin = PlayerPrefs.GetFloat(P + "scatter.agemin", scatterAgeMin);
        scatterAgeMax = PlayerPrefs.GetFloat(P + "scatter.agemax", scatterAgeMax);
        scatterRandomAngle = PlayerPrefs.GetInt(P + "scatter.randomangle", scatterRandomAngle ? 1 : 0) != 0;
        scatterMorph = PlayerPrefs.GetInt(P + "scatter.morph", scatterMorph ? 1 : 0) != 0;
        // world is clamped, but hills and grain are read as stored rather than taken again from
        // the world preset.
        world = CraterWorlds.Clamp(PlayerPrefs.GetInt(P + "world", world));
        hills = PlayerPrefs.GetFloat(P + "hills", hills);
        grain = PlayerPrefs.GetFloat(P + "grain", grain);
        starter = CraterStarters.Clamp(PlayerPrefs.GetInt(P + "starter", starter));
    }

    /// <summary>
    /// Writes every persisted field under the keys LoadOptions reads, so a key renamed in only one
    /// of the two methods loses that value on the next load. PlayerPrefs.Save is not called here.
    /// </summary>
    public void SaveOptions()
    {
        PlayerPrefs.SetInt(P + "look", look);
        // radius is saved as it is; the clamp applies only when it is read back.
        PlayerPrefs.SetFloat(P + "radius", radius);
        PlayerPrefs.SetFloat(P + "depth", depth);
        PlayerPrefs.SetFloat(P + "rim", rim);
        PlayerPrefs.SetFloat(P + "floor", floorFlat);
        PlayerPrefs.SetFloat(P + "wall", wall);
        PlayerPrefs.SetFloat(P + "peak", peak);
        PlayerPrefs.SetFloat(P + "peakwidth", peakWidth);
        PlayerPrefs.SetInt(P + "terraces", terraces);
        PlayerPrefs.SetFloat(P + "terraceamt", terraceAmt);
        PlayerPrefs.SetFloat(P + "ejectareach", ejectaReach);
        PlayerPrefs.SetFloat(P + "ejectafalloff", ejectaFalloff);
        PlayerPrefs.SetFloat(P + "ejectarough", ejectaRough);
        PlayerPrefs.SetFloat(P + "rimirregular", rimIrregular);
        PlayerPrefs.SetInt(P + "rimlobes", rimLobes);
        PlayerPrefs.SetFloat(P + "angle", angle);
        PlayerPrefs.SetFloat(P + "dir", dir);
        PlayerPrefs.SetInt(P + "rays", rays);
        PlayerPrefs.SetFloat(P + "raylength", rayLength);
        PlayerPrefs.SetFloat(P + "raystrength", rayStrength);
        PlayerPrefs.SetFloat(P + "rampart", rampart);
        PlayerPrefs.SetFloat(P + "inherit", inherit);
        PlayerPrefs.SetFloat(P + "freshtone", freshTone);
        PlayerPrefs.SetFloat(P + "age", age);
        PlayerPrefs.SetInt(P + "pie.on", pieCrust ? 1 : 0);
        PlayerPrefs.SetFloat(P + "pie.height", pieHeight);
        PlayerPrefs.SetFloat(P + "pie.width", pieWidth);
        PlayerPrefs.SetInt(P + "pie.crimps", pieCrimps);
        PlayerPrefs.SetFloat(P + "pie.crimpdepth", pieCrimpDepth);
        PlayerPrefs.SetFloat(P + "pie.twist", pieTwist);
        PlayerPrefs.SetFloat(P + "pie.browning", pieBrowning);
        PlayerPrefs.SetInt(P + "liveedit", liveEdit ? 1 : 0);
        PlayerPrefs.SetInt(P + "newseed", newSeedEachClick ? 1 : 0);
        PlayerPrefs.SetInt(P + "morph", morph ? 1 : 0);
        PlayerPrefs.SetFloat(P + "morphradius", morphRadius);
        PlayerPrefs.SetInt(P + "scatter.count", scatterCount);
        PlayerPrefs.SetFloat(P + "scatter.minr", scatterMinR);
        PlayerPrefs.SetFloat(P + "scatter.maxr", scatterMaxR);
        PlayerPrefs.SetFloat(P + "scatter.slope", scatterSlope);
        PlayerPrefs.SetFloat(P + "scatter.agemin", scatterAgeMin);
        PlayerPrefs.SetFloat(P + "scatter.agemax", scatterAgeMax);
        PlayerPrefs.SetInt(P + "scatter.randomangle", scatterRandomAngle ? 1 : 0);
        PlayerPrefs.SetInt(P + "scatter.morph", scatterMorph ? 1 : 0);
        PlayerPrefs.SetInt(P + "world", world);
        PlayerPrefs.SetFloat(P + "hills", hills);
        PlayerPrefs.SetFloat(P + "grain", grain);
        PlayerPrefs.SetInt(P + "starter", starter);
    }
}

// All the shape parameters of a crater, in one place.
public class CraterParams
{
    /// <summary>
    /// These six fields, plus pieCrust and pieTwist, have no initializer, so a new CraterParams
    /// starts them at zero or false, and ResetShape treats those as their defaults.
    /// </summary>
    public float peak; public int terraces; public float dir; public int rays; public float rampart, age;
    public bool pieCrust; public float pieTwist;

    // A full copy of these parameters.
    public CraterParams Copy()
    {
        // The new object starts from the field initializers, and CopyFrom then overwrites every
        // field. All fields are value types, so later changes to either object do not affect the
        // other.
        var c = new CraterParams(); c.CopyFrom(this);
        return c;
    }

    public void CopyFrom(CraterParams o)
    {
        // A null source is a no-op. Otherwise the shape fields are copied here and the pie fields
        // through CopyPieFrom, which together cover every field.
        if (o == null) return;
        radius = o.radius; depth = o.depth; rim = o.rim; floor = o.floor; wall = o.wall;
        peak = o.peak; peakWidth = o.peakWidth; terraces = o.terraces; terraceAmt = o.terraceAmt;
        ejectaReach = o.ejectaReach; ejectaFalloff = o.ejectaFalloff; ejectaRough = o.ejectaRough;
        rimIrregular = o.rimIrregular; rimLobes = o.rimLobes; angle = o.angle; dir = o.dir;
        rays = o.rays; rayLength = o.rayLength; rayStrength = o.rayStrength;
        rampart = o.rampart; inherit = o.inherit; freshTone = o.freshTone; age = o.age; seed = o.seed;
        CopyPieFrom(o);
    }

    // Just the pie parameters.
    public void CopyPieFrom(CraterParams o)
    {
        // A null source is a no-op. ResetShape calls this on its own to put the pie back after the
        // full reset.
        if (o == null) return;
        pieCrust = o.pieCrust; pieHeight = o.pieHeight; pieWidth = o.pieWidth;
        pieCrimps = o.pieCrimps; pieCrimpDepth = o.pieCrimpDepth; pieTwist = o.pieTwist; pieBrowning = o.pieBrowning;
    }

    // Reset shape parameters to their defaults (keeps the radius, seed and pie settings).
    public void ResetShape()
    {
        // pie is a full copy taken before the reset, but only its pie fields are used afterwards.
        float r = radius; int s = seed; var pie = Copy();
        // Order matters: CopyFrom with a fresh object resets every field, pie included, and the
        // later steps restore the pie, radius and seed. For example, radius 0.12, seed 42 and
        // depth 0.5 become depth 0.20 with radius 0.12 and seed 42 kept.
        CopyFrom(new CraterParams()); CopyPieFrom(pie); radius = r; seed = s;
    }

    /// <summary>
    /// These initializers are the defaults ResetShape restores. Three of them differ from the
    /// CraterSettings initial values: rayStrength, inherit and freshTone are 0.5, 0.15 and 0.2
    /// here, against 0.45, 0.10 and 0.22 there.
    /// </summary>
    public float depth = 0.20f;
    public float rim = 0.04f;
    public float floor = 0.05f;          // flatness of the central region
    public float wall = 2f;              // steepness exponent
    public float peakWidth = 0.22f;
    public float terraceAmt = 0.6f;
    public float ejectaReach = 3f;
    public float ejectaFalloff = 3f;
    public float ejectaRough = 0.35f;
    public float rimIrregular = 0.05f;
    public int rimLobes = 8;
    public float angle = 90f;
    public float rayLength = 8f;
    public float rayStrength = 0.5f;
    public float inherit = 0.15f;
    public float freshTone = 0.2f;
    public int seed = 1;

    // Pie mode parameters.
    public float pieHeight = 0.05f;
    public float pieWidth = 0.2f;
    public int pieCrimps = 18;
    public float pieCrimpDepth = 0.65f;
    public float pieBrowning = 0.55f;
    /// <summary>
    /// ResetShape keeps the current radius, so this initializer only applies to a newly created
    /// CraterParams.
    /// </summary>
    public float radius = 0.06f;
}
