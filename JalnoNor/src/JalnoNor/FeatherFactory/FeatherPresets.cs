/*
 * Builds the ready-made feather presets, each tagged with one of two group ids and configured by a
 * chain of T calls with text values and N calls with numbers. Groups gives the group ids their
 * display names, and R and F stamp each preset with 'real' or 'fictional' so the two agree. The
 * type and palette values are ids from FeatherStyles and FeatherPalettes, whose Get methods fall
 * back to the first entry for an id they cannot match.
 */
using System.Collections.Generic;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
  public static class FeatherPresets {
    /// <summary>
    /// These ids must match the strings R and F pass to LabPreset; real is listed before fictional.
    /// </summary>
    public static List<LabChoice> Groups() {
      List<LabChoice> l = new List<LabChoice>();
      l.Add(new LabChoice("real", "Real birds"));
      l.Add(new LabChoice("fictional", "Fictional"));
      return l;
    }

    /// <summary>
    /// R and F differ only in the group id they pass to LabPreset.
    /// </summary>
    private static LabPreset R(string label, string hint) { return new LabPreset("real", label, hint); }
    private static LabPreset F(string label, string hint) { return new LabPreset("fictional", label, hint); }

    /// <summary>
    /// Creates fresh preset objects on every call and adds them in listing order, with all
    /// real-bird entries before the fictional ones.
    /// </summary>
    public static List<LabPreset> Build() {
      List<LabPreset> p = new List<LabPreset>();

      // size is set through T with a text value such as "8", while numeric tuning keys go through
      // N.
      p.Add(R("Barn owl back", "spangled tips, soft patches")
          .T("type","contour").T("size","8").T("palette","barnowl")
          .T("marking","spangled").N("markAmt",0.95).N("markSize",0.25).T("body","patches").N("bodyAmt",0.6).N("variation",0.35));
      // In these entries a negative markAmt goes with hints of dark markings and a positive one
      // with pale or light markings; here -0.9 pairs with dark shaft streaks.
      p.Add(R("Red-tailed hawk breast", "dark shaft streaks")
          .T("type","contour").T("size","8").N("length",2.4).T("palette","hawk")
          .T("marking","shaft").N("markAmt",-0.9).N("markSize",0.45).N("brightness",0.3).N("variation",0.25));
      p.Add(R("Barred Rock hen", "black and white bars")
          .T("type","contour").T("size","6").N("width",1.45).T("palette","mono")
          .T("marking","barred").N("markAmt",-1).N("markSize",0.55).N("markSoft",0.15).N("brightness",0.3).N("variation",0.1));
      p.Add(R("Silver-laced Wyandotte", "dark lace round each feather")
          .T("type","contour").T("size","6").N("width",1.5).N("length",2).T("palette","mono")
          .T("marking","laced").N("markAmt",-1).N("markSize",0.4).N("markSoft",0.1).N("brightness",0.35).N("variation",0.1).N("sheenHue",0.55));
      // The only preset that sets shaft, and one of the two plume-type entries, the other being
      // the ostrich plume.
      p.Add(R("Peacock train", "eyes on loose plumes")
          .T("type","plume").T("size","4").N("length",2.4).N("width",1.6).T("palette","peacock")
          .T("marking","eye").N("markAmt",1).N("markSize",0.45).N("markSoft",0.15).N("brightness",0.05).N("shaft",0.9)
          .N("sheenHue",0.6).N("splits",0.1));
      p.Add(R("Starling (winter)", "pale spangles on black")
          .T("type","hackle").T("size","12").T("palette","starling")
          .T("marking","spangled").N("markAmt",1).N("markSize",0.2).N("brightness",-0.15).N("sheenHue",0.25));
      // Positive markAmt 0.9 with the tipped marking matches the pale-tips hint, while Griffin
      // uses the same marking at -0.85 for dark tips.
      p.Add(R("Mallard wing coverts", "pale tips")
          .T("type","covert").T("size","8").N("length",1.7).T("palette","mallard")
          .T("marking","tipped").N("markAmt",0.9).N("markSize",0.25).N("brightness",0.05).N("splits",0.1).N("ragged",0.2));
      p.Add(R("Northern cardinal", "plain red, soft")
          .T("type","contour").T("size","12").T("palette","cardinal")
          .T("marking","none").N("variation",0.4).N("brightness",0.1).N("ragged",0.55).N("fluff",0.7));
      p.Add(R("Blue jay wing", "barred flight feathers")
          .T("type","flight").T("size","6").N("length",2.6).T("palette","bluejay")
          .T("marking","barred").N("markAmt",-0.9).N("markSize",0.7).N("markSoft",0.2).N("curve",0.1).N("splits",0.15));
      p.Add(R("Snowy owl", "white with dark crescents")
          .T("type","contour").T("size","8").T("palette","mono")
          .T("marking","crescent").N("markAmt",-0.9).N("markSize",0.15).N("brightness",0.55)
          .T("body","random").N("bodyAmt",0.3).N("fluff",0.8).N("ragged",0.6));
      p.Add(R("Pheasant flank", "copper with half moons")
          .T("type","contour").T("size","8").N("width",1.45).T("palette","pheasant")
          .T("marking","crescent").N("markAmt",-1).N("markSize",0.35).N("markSoft",0.1).N("sheenHue",0.85));
      // Sets irregular, ragged and splits all at once, with larger ragged and splits values than
      // any other entry.
      p.Add(R("Ostrich plume", "loose white plumes")
          .T("type","plume").T("size","4").N("length",2.8).N("width",1.8).T("palette","ostrich")
          .T("marking","none").N("brightness",0.2).N("curve",0.6)
          .N("irregular",0.6).N("ragged",0.8).N("splits",0.5));
      p.Add(R("Gosling down", "yellow fluff")
          .T("type","down").T("size","12").N("length",1.8).N("width",1.6).T("palette","gosling")
          .T("marking","none").N("relief",0.9).N("ragged",0.8).N("irregular",0.7));

      // The two hummingbird entries are the only ones that set hueSpread, hueDrift and sheenPart,
      // and the gorget uses larger values than the back for each of these and for sheenBake.
      p.Add(R("Hummingbird gorget", "every feather its own hue, iridescence baked in")
          .T("type","contour").T("size","12").N("length",1.9).N("width",1.45).T("palette","hummer")
          .T("marking","none").N("hueSpread",0.12).N("hueDrift",0.2).N("sheenHue",0.93).N("sheenPart",0.45).N("sheenBake",0.85)
          .N("edgeSoft",0.15).N("ragged",0.25).N("fluff",0.6).N("shadow",0.8).N("barbs",0.6));
      p.Add(R("Hummingbird back", "green bronze sheen")
          .T("type","contour").T("size","16").N("length",2).T("palette","hummer")
          .T("marking","none").N("hueSpread",0.05).N("hueDrift",0.1).N("sheenHue",0.4).N("sheenPart",0.3).N("sheenBake",0.7)
          .N("edgeSoft",0.25).N("shadow",0.7));
      p.Add(R("Budgie wing (green)", "dark cores, yellow margins")
          .T("type","covert").T("size","8").N("length",1.8).N("width",1.5).T("palette","budgieyel")
          .T("marking","scalloped").N("markAmt",-1).N("markSize",0.4).N("markSoft",0.15).N("brightness",0.25)
          .N("ragged",0.2).N("splits",0.15).N("edgeSoft",0.2));
      // Identical to the green variant except for the mono palette and brightness 0.35 instead of
      // 0.25.
      p.Add(R("Budgie wing (blue)", "dark cores, white margins")
          .T("type","covert").T("size","8").N("length",1.8).N("width",1.5).T("palette","mono")
          .T("marking","scalloped").N("markAmt",-1).N("markSize",0.4).N("markSoft",0.15).N("brightness",0.35)
          .N("ragged",0.2).N("splits",0.15).N("edgeSoft",0.2));
      p.Add(R("Budgie head barring", "fine dark half moons")
          .T("type","contour").T("size","16").N("width",1.8).N("length",1.8).T("palette","mono")
          .T("marking","crescent").N("markAmt",-0.95).N("markSize",0.5).N("markSoft",0.2).N("brightness",0.5)
          .N("edgeSoft",0.4).N("irregular",0.2));
      // The only preset that sets markCover; its low value of 0.14 pairs with the hint of just a
      // few spots.
      p.Add(R("Budgie throat spots", "a few black spots")
          .T("type","contour").T("size","12").T("palette","budgieyel")
          .T("marking","spangled").N("markAmt",-1).N("markSize",0.4).N("markSoft",0.1).N("markCover",0.14).N("brightness",0.45)
          .N("edgeSoft",0.5).N("relief",0.5));
      // The only preset that sets barbRelief.
      p.Add(R("Rose-ringed parakeet", "smooth green")
          .T("type","contour").T("size","16").T("palette","parakeet")
          .T("marking","none").N("variation",0.15)
          .N("edgeSoft",0.75).N("ragged",0.6).N("relief",0.4).N("barbRelief",0.3).N("shadow",0.4).N("brightness",0.1));
      p.Add(R("Galah breast", "pink with pale lace")
          .T("type","contour").T("size","12").N("width",1.6).T("palette","galah")
          .T("marking","laced").N("markAmt",0.55).N("markSize",0.25).N("markSoft",0.6)
          .N("edgeSoft",0.5).N("relief",0.6).N("variation",0.2));

      // Shares the pheasant palette with the pheasant flank entry but uses the hackle type and
      // shaft marking.
      p.Add(R("Rooster hackle", "long pointed copper")
          .T("type","hackle").T("size","8").N("length",3).N("width",0.9).T("palette","pheasant")
          .T("marking","shaft").N("markAmt",-0.9).N("markSize",0.35).N("brightness",0.15).N("curve",0.45).N("sheenHue",0.75));

      // Fictional entries start here through F; the phoenix is the only preset that sets wave.
      p.Add(F("Phoenix", "flame hackles, light lace")
          .T("type","hackle").T("size","6").N("length",3.2).T("palette","phoenix")
          .T("marking","laced").N("markAmt",1).N("markSize",0.35).N("curve",0.6).N("wave",0.4).N("sheenHue",0.92));
      p.Add(F("Griffin", "gold, dark tips, banded rows")
          .T("type","contour").T("size","6").T("palette","griffin")
          .T("marking","tipped").N("markAmt",-0.85).N("markSize",0.3).T("body","rows").N("bodyAmt",0.4));
      p.Add(F("Thunderbird", "blue flight feathers, light bars")
          .T("type","flight").T("size","6").N("length",2.8).T("palette","thunder")
          .T("marking","barred").N("markAmt",1).N("markSize",0.8).N("markSoft",0.05).N("sheenHue",0.4));
      p.Add(F("Angel wing", "white flight feathers")
          .T("type","flight").T("size","4").N("length",3).T("palette","ostrich")
          .T("marking","none").N("brightness",0.35).N("curve",0.3).N("splits",0.2));
      // Pairs the raven palette with a small sheenBake, the one sheenBake entry outside the
      // hummingbirds.
      p.Add(F("Raven of the old gods", "black with a gold film")
          .T("type","contour").T("size","12").T("palette","raven")
          .T("marking","none").N("variation",0.15).N("sheenHue",0.18).N("sheenBake",0.35));
      p.Add(F("Frost roc", "icy coverts, light lace")
          .T("type","covert").T("size","8").T("palette","frost")
          .T("marking","laced").N("markAmt",1).N("markSize",0.3).N("brightness",0.1).N("sheenHue",0.45));

      // The caller receives the full list in the order added.
      return p;
    }
  }
}
