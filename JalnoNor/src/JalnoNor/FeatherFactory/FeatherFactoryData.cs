/*
 * Holds the fixed catalogues of feather styles and colour palettes that other code looks up by
 * string id, plus the helpers that read them. FeatherStyles.Get and FeatherPalettes.Get scan their
 * static lists and fall back to the first entry when nothing matches. The Choices methods expose
 * each list as id/name pairs in list order. FeatherPalettes.Sample turns a 0–1 parameter into a
 * colour blended from a palette's stops. FeatherStyles.HalfWidth turns a style's outline name and
 * a base-to-tip position into a width multiplier.
 */
using System;
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
  /// <summary>
  /// Shape parameters for one feather type; HalfWidth reads outline to pick its curve and uses asym
  /// only in the 'flight' case.
  /// </summary>
  public class FeatherStyle {
    public string id = "contour";
    public string name = "";
    /// <summary>
    /// 'round' has no case of its own in HalfWidth and is handled by the default branch.
    /// </summary>
    public string outline = "round";
    public double len = 1;
    public double wid = 1;
    public double shaft = 1;
    public double barbs = 1;
    public double fluff = 0.35;
    public double see;
    public double asym;
    public bool radial;
    public double dome = 0.55;

    /// <summary>
    /// The only constructor assigns every field, so the initializers above, which equal the
    /// 'contour' row, are replaced on construction.
    /// </summary>
    public FeatherStyle(string id, string name, string outline, double len, double wid, double shaft, double barbs, double fluff, double see, double asym, bool radial, double dome) {
      this.id = id;
      this.name = name;
      this.outline = outline;
      this.len = len;
      this.wid = wid;
      this.shaft = shaft;
      this.barbs = barbs;
      this.fluff = fluff;
      this.see = see;
      this.asym = asym;
      this.radial = radial;
      this.dome = dome;
    }
  }

  public static class FeatherPalettes {
    public static readonly List<FeatherPalette> List = new List<FeatherPalette> {
      new FeatherPalette("barnowl",   "Barn owl",          
          new string[]{ "#231710",  "#5e3f24",  "#a87a45",  "#dcbd88",  "#f7efe1" }),
      new FeatherPalette("hawk",      "Red-tailed hawk",   
          new string[]{ "#24170e",  "#5f3a1f",  "#9c6c42",  "#d7bd96",  "#f6eedf" }),
      new FeatherPalette("mono",      "Black and white",   
          new string[]{ "#0b0b0c",  "#3a3a3d",  "#8c8c90",  "#d6d6d8",  "#fbfbf8" }),
      new FeatherPalette("pigeon",    "Pigeon slate",      
          new string[]{ "#1a1d24",  "#454b57",  "#79818f",  "#b3bac6",  "#e6e9ef" }),
      new FeatherPalette("cardinal",  "Cardinal red",      
          new string[]{ "#250505",  "#650c0c",  "#ac1518",  "#dc3d2c",  "#ff8a6b" }),
      new FeatherPalette("bluejay",   "Blue jay",          
          new string[]{ "#081227",  "#1b3a74",  "#3d70c0",  "#8db6e8",  "#f3f7fc" }),
      new FeatherPalette("peacock",   "Peacock",           
          new string[]{ "#03101c",  "#0a3a5a",  "#0d7a6c",  "#5aa64a",  "#c9a23a",  "#f2dc84" }),
      new FeatherPalette("starling",  "Starling",          
          new string[]{ "#060609",  "#15131c",  "#2a2836",  "#6b6a7a",  "#ebe5d2" }),
      new FeatherPalette("mallard",   "Mallard gray",      
          new string[]{ "#171717",  "#47443f",  "#86817a",  "#c6c0b4",  "#f0ece4" }),
      new FeatherPalette("pheasant",  "Pheasant copper",   
          new string[]{ "#110904",  "#47200a",  "#964813",  "#d27c2c",  "#f4c870" }),
      new FeatherPalette("ostrich",   "Ostrich white",     
          new string[]{ "#6f685c",  "#a9a291",  "#d6d0c1",  "#eee8db",  "#fffdf7" }),
      new FeatherPalette("gosling",   "Gosling down",      
          new string[]{ "#5f4f17",  "#a08a2c",  "#d6bf4a",  "#f1e27c",  "#fff7c6" }),
      new FeatherPalette("raven",     "Raven",             
          new string[]{ "#020203",  "#09090f",  "#171724",  "#34344b",  "#8282a2" }),
      new FeatherPalette("phoenix",   "Phoenix fire",      
          new string[]{ "#260400",  "#831300",  "#de4900",  "#ffa11a",  "#fff3a6" }),
      new FeatherPalette("griffin",   "Griffin gold",      
          new string[]{ "#1c1209",  "#57381b",  "#986832",  "#d3a85f",  "#f7e7bf" }),
      new FeatherPalette("thunder",   "Thunderbird",       
          new string[]{ "#030814",  "#0d2350",  "#1f5fae",  "#4fb0f0",  "#e2f7ff" }),
      new FeatherPalette("frost",     "Frost",             
          new string[]{ "#17283a",  "#456b8c",  "#8bb3d0",  "#cfe4f2",  "#ffffff" }),
      new FeatherPalette("hummer",    "Hummingbird bronze",
          new string[]{ "#0b0d08",  "#262b16",  "#55562a",  "#958646",  "#d6c68c" }),
      new FeatherPalette("budgieyel", "Budgie yellow",     
          new string[]{ "#0b0b08",  "#2a281a",  "#8a8432",  "#e6dc4a",  "#fff6a8" }),
      new FeatherPalette("budgiesky", "Budgie sky blue",   
          new string[]{ "#05121c",  "#0f4f7a",  "#2a9ad6",  "#7fd0f2",  "#e8f8ff" }),
      new FeatherPalette("parakeet",  "Parakeet green",    
          new string[]{ "#162a0a",  "#3b6a15",  "#79ae27",  "#bcde58",  "#f1f8b2" }),
      new FeatherPalette("galah",     "Galah pink",        
          new string[]{ "#3a1416",  "#8a3a3c",  "#d8787a",  "#f2a8a6",  "#fde0dc" }),
      new FeatherPalette("grayscale", "Grayscale (mask)",  
          new string[]{ "#000000",  "#ffffff" }),
    };

    /// <summary>
    /// Ordinal, case-sensitive match; a null or unknown id returns List[0], the barn owl palette,
    /// instead of failing.
    /// </summary>
    public static FeatherPalette Get(string id) {
      for (int a = 0; a < List.Count; a++)
        if (List[a].id == id) return List[a];
      return List[0];
    }

    /// <summary>
    /// Builds a new list on each call, with one LabChoice of id and display name per palette, in
    /// the order of List.
    /// </summary>
    public static List<LabChoice> Choices() {
      List<LabChoice> l = new List<LabChoice>();
      for (int c = 0; c < List.Count; c++)
        l.Add(new LabChoice(List[c].id, List[c].name));
      return l;
    }

    /// <summary>
    /// Treats the stops of p.rgb as evenly spaced over t in [0,1], linearly blends the two around t
    /// and writes three components into o, so o needs three slots and rgb at least two stops.
    /// Example with five stops: t=0.6 gives x=2.4, i=2 and f=0.4, which is 60% of stop 2 plus 40%
    /// of stop 3.
    /// </summary>
    public static void Sample(FeatherPalette p, double t, double[] o) {
      t = t < 0 ? 0 : (t > 1 ? 1 : t);
      int n = p.rgb.Length - 1;
      double x = t * n;
      int i = (int) Math.Floor(x);
      // At t=1 the floor gives i=n, which would read one past the last stop, so the last segment
      // is used with f=1 and the result is the final stop.
      if (i >= n) { i = n - 1; x = n; }
      double[] c1 = p.rgb[i], c2 = p.rgb[i + 1];
      double f = x - i;
      o[0] = c1[0] + (c2[0]-c1[0])*f;
      o[1] = c1[1] + (c2[1]-c1[1])*f;
      o[2] = c1[2] + (c2[2]-c1[2])*f;
    }
  }

  public static class FeatherStyles {
    /// <summary>
    /// Row arguments in order: id, name, outline, len, wid, shaft, barbs, fluff, see, asym, radial,
    /// dome; only 'flight' has a nonzero asym and only 'down' sets radial.
    /// </summary>
    public static readonly List<FeatherStyle> List = new List<FeatherStyle> {
      new FeatherStyle("contour", "Contour (body)", "round", 1, 1, 1, 1, 0.35, 0, 0, false, 0.55),
      new FeatherStyle("covert",  "Covert (wing)",  "broad", 0.8, 1.15, 0.8, 1.1, 0.15, 0, 0, false, 0.45),
      new FeatherStyle("flight",  "Flight (remige)","flight", 1.7, 0.8, 1.4, 1.5, 0.05, 0, 0.55, false, 0.3),
      new FeatherStyle("hackle",  "Hackle (pointed)","pointed", 1.35, 0.75, 1.1, 1.2, 0.25, 0, 0, false, 0.5),
      new FeatherStyle("plume",   "Plume (loose)",  "plume", 1.3, 1.3, 1.2, 0.55, 0.6, 0.75, 0, false, 0.2),
      new FeatherStyle("down",    "Down (fluffy)",  "down", 0.95, 1.25, 0, 0.8, 1, 0.45, 0, true, 0.8),
    };

    /// <summary>
    /// A null or unknown id falls back to 'contour', the first entry.
    /// </summary>
    public static FeatherStyle Get(string id) {
      for (int a = 0; a < List.Count; a++) if (List[a].id == id) return List[a];
      return List[0];
    }

    public static List<LabChoice> Choices() {
      List<LabChoice> l = new List<LabChoice>();
      for (int a = 0; a < List.Count; a++) l.Add(new LabChoice(List[a].id, List[a].name));
      return l;
    }

    private static double Sq(double x) { return x * x; }

    // half width of the outline, v runs 0 at the base to 1 at the tip; outside that range the
    // result is 0. On flights a positive side is narrowed by the style's asymmetry
    public static double HalfWidth(FeatherStyle style, double v, int side) {
      if (v < 0 || v > 1) return 0;
      double h;
      // Past each case's breakpoint the curve starts at 1 and falls to 0 at v=1, through a quarter
      // ellipse or, for 'pointed', a 0.8 power.
      switch (style.outline) {
        case "broad": // rounded covert
          double b1 = 0.42;
          // Example: v=0.71 gives (0.71-0.42)/0.58=0.5, so h=sqrt(1-0.25)≈0.87.
          h = v < b1 ? 0.55 + 0.45 * FeatherNoise.Smooth(v / b1) : Math.Sqrt(Math.Max(0, 1 - Sq((v - b1) / (1 - b1))));
          break;
        case "pointed":
          double b2 = 0.33;
          h = v < b2 ? 0.35 + 0.65 * FeatherNoise.Smooth(v / b2) : Math.Pow(Math.Max(0, 1 - (v - b2) / (1 - b2)), 0.8);
          break;
        case "flight":
          double b3 = 0.78;
          // Full width holds from v=0.12 to 0.78, and the last 22% of the length rounds off to the
          // tip.
          h = v < 0.12 ? 0.4 + 0.6 * FeatherNoise.Smooth(v / 0.12) : (v < b3 ? 1 : Math.Sqrt(Math.Max(0, 1 - Sq((v - b3) / (1 - b3)))));
          // With the 'flight' style's asym of 0.55 the positive side keeps 45% of its width, while
          // side 0 or a negative side is left as is.
          if (side > 0) h *= 1 - style.asym;
          break;
        case "down":
          // A single ellipse centred at v=0.45 with radius 0.55: about 0.57 at the base, 1 at
          // v=0.45 and 0 at the tip.
          h = Math.Sqrt(Math.Max(0, 1 - Sq((v - 0.45) / 0.55)));
          break;
        case "plume":
          double b4 = 0.5;
          h = v < b4 ? 0.45 + 0.55 * FeatherNoise.Smooth(v / b4) : Math.Sqrt(Math.Max(0, 1 - Sq((v - b4) / (1 - b4))));
          break;
        default:
          double b5 = 0.55;
          // Used by 'round' and any outline string without a case; the rising part runs until
          // v=0.55, where the ellipse takes over at full width.
          h = v < b5 ? 0.32 + 0.68 * Math.Pow(FeatherNoise.Smooth(v / b5), 0.7) : Math.Sqrt(Math.Max(0, 1 - Sq((v - b5) / (1 - b5))));
          break;
      }
      return h;
    }
  }
}
