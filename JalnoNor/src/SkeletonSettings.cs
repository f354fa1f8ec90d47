/*
 * Stores the tuning values for a skeleton pattern and moves them between these fields, Unity
 * PlayerPrefs keys that share the prefix P, and a semicolon-separated key=value string. Load and
 * FromText read their values and then call Clamp, while Save and ToText call Clamp before writing,
 * so values pass through the same ranges on every path in and out. The text form uses some key
 * names that differ from the PlayerPrefs ones, such as "bar" against "barwidthfit". flatAngleDeg
 * and fenceBrightness are stored in PlayerPrefs but not in the text form.
 */
using UnityEngine;

public class SkeletonSettings : MonoBehaviour
{
    /// <summary>
    /// Clamp limits this to a valid index into SkeletonPattern.LayoutNames.
    /// </summary>
    public int layout;
    public float chamfer = 0.45f;
    public float cornerCut = 0.5f;
    public bool roundCorners = true;
    public float barWidth = 0.22f;
    public float density = 5f;
    public float turnDeg = 0f;
    public float openShare = 0.5f;
    public float solidShare = 0.1f;
    public float openDepth = 1.0f;
    public float filledDepth = 0.35f;
    /// <summary>
    /// Clamp keeps colorMode within 0..3, the range these four constants cover.
    /// </summary>
    public const int ColorOff = 0;
    public const int ColorPockets = 1;
    public const int ColorFrame = 2;
    public const int ColorInset = 3;

    public int colorMode;
    public bool insetLine = true;
    public float reliefScale = 0.6f, heightAmount = 1f, normalAmount = 1f, maxAngleDeg = 80f;
    public bool copyOpacity = false;
    public int detail = 1024;
    public float flatAngleDeg = 25f;
    /// <summary>
    /// Clamp keeps source within 0..2, the range these three constants cover.
    /// </summary>
    public const int SourceFaces = 0, SourceTrack = 1, SourceFence = 2;
    public int source = 0;
    public bool hideTrackPaint = true;
    public int wrapMode = 0;
    public float wrapLength = 2f;
    public float fenceBrightness = 0.8f;
    /// <summary>
    /// Prefix shared by every PlayerPrefs key read in Load and written in Save.
    /// </summary>
    private const string P = "smp.skeleton.";
    /// <summary>
    /// Each getter receives the field's current value as its default, so a key that was never saved
    /// leaves that field unchanged. Booleans are stored as ints, and any nonzero int reads back as
    /// true.
    /// </summary>
    public void Load() {
        layout=PlayerPrefs.GetInt(P+"layout",layout);chamfer=PlayerPrefs.GetFloat(P+"edgechamfer",chamfer);cornerCut=PlayerPrefs.GetFloat(P+"corner",cornerCut);
        roundCorners=PlayerPrefs.GetInt(P+"round",roundCorners?1:0)!=0;barWidth=PlayerPrefs.GetFloat(P+"barwidthfit",barWidth);density=PlayerPrefs.GetFloat(P+"density",density);
        turnDeg=PlayerPrefs.GetFloat(P+"turn",turnDeg);openShare=PlayerPrefs.GetFloat(P+"open",openShare);solidShare=PlayerPrefs.GetFloat(P+"solid",solidShare);
        openDepth=PlayerPrefs.GetFloat(P+"opendepth",openDepth);filledDepth=PlayerPrefs.GetFloat(P+"filleddepth",filledDepth);insetLine=PlayerPrefs.GetInt(P+"inset",insetLine?1:0)!=0;
        reliefScale=PlayerPrefs.GetFloat(P+"relief",reliefScale);heightAmount=PlayerPrefs.GetFloat(P+"height",heightAmount);normalAmount=PlayerPrefs.GetFloat(P+"normal",normalAmount);
        maxAngleDeg=PlayerPrefs.GetFloat(P+"maxangle",maxAngleDeg);detail=PlayerPrefs.GetInt(P+"detail",detail);
        colorMode=PlayerPrefs.GetInt(P+"colormode",colorMode);copyOpacity=PlayerPrefs.GetInt(P+"copyopacity",copyOpacity?1:0)!=0;
        flatAngleDeg=PlayerPrefs.GetFloat(P+"flatangle",flatAngleDeg);source=PlayerPrefs.GetInt(P+"source",source);
        hideTrackPaint=PlayerPrefs.GetInt(P+"hidetrack",hideTrackPaint?1:0)!=0;wrapMode=PlayerPrefs.GetInt(P+"wrap",wrapMode);wrapLength=PlayerPrefs.GetFloat(P+"wraplength",wrapLength);
        fenceBrightness=PlayerPrefs.GetFloat(P+"fencebright",fenceBrightness);
        Clamp();
    }
    /// <summary>
    /// Clamping first ensures out-of-range values are never written. PlayerPrefs.Save then writes
    /// the pending changes to disk.
    /// </summary>
    public void Save() {
        Clamp();
        PlayerPrefs.SetInt(P+"layout",layout);PlayerPrefs.SetFloat(P+"edgechamfer",chamfer);PlayerPrefs.SetFloat(P+"corner",cornerCut);PlayerPrefs.SetInt(P+"round",roundCorners?1:0);
        PlayerPrefs.SetFloat(P+"barwidthfit",barWidth);PlayerPrefs.SetFloat(P+"density",density);
        PlayerPrefs.SetFloat(P+"turn",turnDeg);PlayerPrefs.SetFloat(P+"open",openShare);PlayerPrefs.SetFloat(P+"solid",solidShare);PlayerPrefs.SetFloat(P+"opendepth",openDepth);PlayerPrefs.SetFloat(P+"filleddepth",filledDepth);PlayerPrefs.SetInt(P+"inset",insetLine?1:0);
        PlayerPrefs.SetFloat(P+"relief",reliefScale);PlayerPrefs.SetFloat(P+"height",heightAmount);PlayerPrefs.SetFloat(P+"normal",normalAmount);PlayerPrefs.SetFloat(P+"maxangle",maxAngleDeg);PlayerPrefs.SetInt(P+"detail",detail);
        PlayerPrefs.SetInt(P+"colormode",colorMode);PlayerPrefs.SetInt(P+"copyopacity",copyOpacity?1:0);
        PlayerPrefs.SetFloat(P+"flatangle",flatAngleDeg);PlayerPrefs.SetInt(P+"source",source);PlayerPrefs.SetInt(P+"hidetrack",hideTrackPaint?1:0);
        PlayerPrefs.SetInt(P+"wrap",wrapMode);PlayerPrefs.SetFloat(P+"wraplength",wrapLength);PlayerPrefs.SetFloat(P+"fencebright",fenceBrightness);
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Every read and write path calls this, so the ranges set here are the only limits the fields
    /// keep.
    /// </summary>
    public void Clamp() {
        layout=Mathf.Clamp(layout,0,SkeletonPattern.LayoutNames.Length-1);
        chamfer=Mathf.Clamp(chamfer,0f,1.5f);cornerCut=Mathf.Clamp01(cornerCut);barWidth=Mathf.Clamp(barWidth,0.01f,1f);density=Mathf.Clamp(density,1f,10f);
        // Repeat wraps the angle into [0,180) instead of clamping it. For example, 200 becomes 20
        // and -30 becomes 150.
        turnDeg=Mathf.Repeat(turnDeg,180f);openShare=Mathf.Clamp01(openShare);solidShare=Mathf.Clamp(solidShare,0f,0.6f);
        openDepth=Mathf.Clamp01(openDepth);filledDepth=Mathf.Clamp01(filledDepth);reliefScale=Mathf.Clamp(reliefScale,0.05f,3f);
        heightAmount=Mathf.Clamp(heightAmount,0f,3f);normalAmount=Mathf.Clamp(normalAmount,0f,3f);maxAngleDeg=Mathf.Clamp(maxAngleDeg,5f,90f);
        // detail snaps up to the next of 64, 256, 512 or 1024, and anything from 2048 up becomes
        // 2048. For example, 100 gives 256, 300 gives 512, 1500 gives 1024 and 5000 gives 2048.
        colorMode=Mathf.Clamp(colorMode,0,3);detail=detail<=64?64:detail<=256?256:detail<=512?512:detail>=2048?2048:1024;flatAngleDeg=Mathf.Clamp(flatAngleDeg,1f,89f);
        source=Mathf.Clamp(source,0,2);fenceBrightness=Mathf.Clamp01(fenceBrightness);
        wrapMode=Mathf.Clamp(wrapMode,0,3);wrapLength=Mathf.Clamp(wrapLength,0f,50f);
    }
    /// <summary>
    /// Floats use the "R" round-trip format with the invariant culture, so the decimal separator is
    /// always '.' and F in FromText reads back the same value.
    /// </summary>
    public string ToText() {
        Clamp();
        System.Globalization.CultureInfo iv=System.Globalization.CultureInfo.InvariantCulture;
        return "layout="+layout+";chamfer="+chamfer.ToString("R",iv)+";corner="+cornerCut.ToString("R",iv)+";round="+(roundCorners?1:0)
            +";bar="+barWidth.ToString("R",iv)+";density="+density.ToString("R",iv)
            +";turn="+turnDeg.ToString("R",iv)+";open="+openShare.ToString("R",iv)+";solid="+solidShare.ToString("R",iv)+";opendepth="+openDepth.ToString("R",iv)+";filleddepth="+filledDepth.ToString("R",iv)+";inset="+(insetLine?1:0)
            +";relief="+reliefScale.ToString("R",iv)+";colormode="+colorMode+";copyopacity="+(copyOpacity?1:0)+";height="+heightAmount.ToString("R",iv)+";normal="+normalAmount.ToString("R",iv)+";maxangle="+maxAngleDeg.ToString("R",iv)+";detail="+detail
            +";source="+source+";hidetrack="+(hideTrackPaint?1:0)
            +";wrap="+wrapMode+";wraplength="+wrapLength.ToString("R",iv);
    }
    /// <summary>
    /// A null or empty string returns at once and leaves every field untouched.
    /// </summary>
    public void FromText(string text) {
        if (string.IsNullOrEmpty(text)) return;
        // These two fields reset to 0 before parsing, so text that lacks "source" or "wrap" yields
        // 0. Every other missing key keeps the field's current value.
        source=0;wrapMode=0;
        string[] parts=text.Split(';');
        for (int i=0;i<parts.Length;i++) {
            // Segments with no '=' or an empty key are skipped. The value is everything after the
            // first '='. Keys the switch does not know are ignored, and when a key repeats, the
            // last occurrence wins.
            int eq=parts[i].IndexOf('='); if (eq<=0) continue;
            string key=parts[i].Substring(0,eq); string val=parts[i].Substring(eq+1);
            switch(key){
                // A boolean becomes true only when its value is exactly "1". Any other value,
                // including "true", sets it to false.
                case "layout": layout=I(val,layout);break;case "chamfer": chamfer=F(val,chamfer);break;case "corner": cornerCut=F(val,cornerCut);break;case "round": roundCorners=val=="1";break;
                case "bar": barWidth=F(val,barWidth);break;case "density": density=F(val,density);break;case "turn": turnDeg=F(val,turnDeg);break;case "open": openShare=F(val,openShare);break;case "solid": solidShare=F(val,solidShare);break;case "opendepth": openDepth=F(val,openDepth);break;case "filleddepth": filledDepth=F(val,filledDepth);break;case "inset": insetLine=val=="1";break;
                case "relief": reliefScale=F(val,reliefScale);break;case "colormode": colorMode=I(val,colorMode);break;case "copyopacity": copyOpacity=val=="1";break;case "height": heightAmount=F(val,heightAmount);break;case "normal": normalAmount=F(val,normalAmount);break;case "maxangle": maxAngleDeg=F(val,maxAngleDeg);break;
                case "detail": detail=I(val,detail);break;
                case "source": source=I(val,source);break;case "hidetrack": hideTrackPaint=val=="1";break;
                case "wrap": wrapMode=I(val,wrapMode);break;case "wraplength": wrapLength=F(val,wrapLength);break;
            }
        }
        // Clamping afterwards brings parsed values that are out of range back into their limits.
        Clamp();
    }
    /// <summary>
    /// Parses with the invariant culture and returns the fallback fb when parsing fails, so
    /// malformed text keeps the field's previous value.
    /// </summary>
    static int I(string s,int fb){int v;return int.TryParse(s,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out v)?v:fb;}
    static float F(string s,float fb){float v;return float.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)?v:fb;}
}
