/*
 * Defines the preset starting scenes. Each CraterStarter holds a label, help text, two selector
 * numbers, settings for a random crater scatter, and an optional single large "hero" crater.
 * CraterStarters builds five presets once into a static array and returns them by index, mapping
 * any out-of-range index to the nearest end.
 */
using UnityEngine;

/// <summary>
/// The field defaults stand for any value a preset leaves unset, as the crater-free presets do for
/// every scatter setting.
/// </summary>
public class CraterStarter
{
    public string name = "";

    public string tip = "";

    public int world;

    public int look;

    public int scatterCount;

    public float scatterMinR = 0.006f;

    public float scatterMaxR = 0.12f;

    public float scatterSlope = 1.8f;

    public float scatterAgeMin;

    public float scatterAgeMax = 0.95f;

    public bool scatterRandomAngle = true;

    public bool scatterMorph = true;

    public float morphRadius = 0.06f;

    public bool hero;

    public int heroLook;

    public float heroRadius = 0.1f;

    public float heroX;

    public float heroY;
}

public static class CraterStarters
{
    /// <summary>
    /// Built once during static initialisation. An index into this array is what Clamp and Get
    /// take.
    /// </summary>
    public static readonly CraterStarter[] All = Build();

    public static int Count => All.Length;

    /// <summary>
    /// Negative indices map to 0 and indices past the end map to the last preset, so Get always
    /// returns one of the five presets.
    /// </summary>
    public static int Clamp(int i)
    {
        if (i >= 0)
        {
            if (i < All.Length)
            {
                return i;
            }
            return All.Length - 1;
        }
        return 0;
    }

    public static CraterStarter Get(int i)
    {
        return All[Clamp(i)];
    }

    static CraterStarter[] Build()
    {
        CraterStarter moon = new CraterStarter();
        moon.name = "Moon Surface";
        moon.tip = "Gray lunar ground pocked with about 260 craters, many small and a few big, old ones worn, plus one big complex crater with a central peak and terraces.";
        // Each preset's world value equals its position in the array Build returns.
        moon.world = 0;
        moon.look = 0;
        moon.scatterCount = 260;
        moon.scatterMinR = 0.006f;
        moon.scatterMaxR = 0.13f;
        moon.scatterSlope = 1.8f;
        moon.scatterAgeMin = 0f;
        moon.scatterAgeMax = 0.95f;
        moon.scatterRandomAngle = true;
        moon.scatterMorph = true;
        moon.morphRadius = 0.06f;
        moon.hero = true;
        moon.heroLook = 1;
        moon.heroRadius = 0.11f;
        moon.heroX = 0.08f;
        moon.heroY = -0.05f;

        CraterStarter mars = new CraterStarter();
        mars.name = "Mars Plain";
        mars.tip = "Red Martian plain with about 90 craters and one big rampart crater (lobed fluid ejecta).";
        mars.world = 1;
        mars.look = 4;
        mars.scatterCount = 90;
        mars.scatterMinR = 0.008f;
        mars.scatterMaxR = 0.1f;
        mars.scatterSlope = 1.6f;
        mars.scatterAgeMin = 0.2f;
        mars.scatterAgeMax = 0.95f;
        mars.scatterRandomAngle = true;
        mars.scatterMorph = true;
        mars.morphRadius = 0.07f;
        mars.hero = true;
        mars.heroLook = 4;
        mars.heroRadius = 0.1f;
        mars.heroX = -0.05f;
        mars.heroY = 0.04f;

        CraterStarter meteor = new CraterStarter();
        meteor.name = "Impact Site";
        meteor.tip = "Desert ground with one big Meteor Crater style crater in the middle.";
        meteor.world = 2;
        meteor.look = 5;
        // With scatterCount 0, the other scatter fields keep their class defaults.
        meteor.scatterCount = 0;
        meteor.hero = true;
        meteor.heroLook = 5;
        meteor.heroRadius = 0.17f;
        meteor.heroX = 0f;
        meteor.heroY = 0f;

        CraterStarter battle = new CraterStarter();
        battle.name = "Battlefield";
        battle.tip = "Dark churned earth with about 140 shell holes and one big bomb crater.";
        battle.world = 3;
        battle.look = 6;
        battle.scatterCount = 140;
        battle.scatterMinR = 0.008f;
        battle.scatterMaxR = 0.04f;
        battle.scatterSlope = 1.3f;
        battle.scatterAgeMin = 0f;
        battle.scatterAgeMax = 0.5f;
        battle.scatterRandomAngle = false;
        battle.scatterMorph = false;
        battle.morphRadius = 1f;
        battle.hero = true;
        battle.heroLook = 6;
        battle.heroRadius = 0.06f;
        battle.heroX = 0.02f;
        battle.heroY = 0.03f;

        CraterStarter blank = new CraterStarter();
        blank.name = "Blank Plate";
        // The only preset with hero false, so it starts with no hero crater as well as no scatter.
        blank.tip = "Flat gray ground and no craters: click to place your own.";
        blank.world = 4;
        blank.look = 0;
        blank.scatterCount = 0;
        blank.hero = false;

        // This order fixes the indices: 0 Moon Surface, 1 Mars Plain, 2 Impact Site, 3
        // Battlefield, 4 Blank Plate.
        return new CraterStarter[5] { moon, mars, meteor, battle, blank };
    }
}
