using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Press Space to run an On / Off round trip of the tick marks on copies of
/// the current line. Each case reports OK when the line's signature after Off
/// matches the one before On, and DIFF otherwise. The whole run ends in PASS
/// or FAIL.
///
/// It works on copies, so the live line is untouched. The report also lists
/// what the library, the baker and the channel write mask say about the live
/// line. It is written to the console and to the tool's message line.
/// </summary>
public class TickMarksSelfTest : MonoBehaviour
{
    public RibbonPathTool tool;
    public TickMarksBrushMaker maker;
    public int runs;

    // Which brush to round-trip in case B.
    public string testBrush = "Rivet Row";

    // The last report, for the Inspector.
    public string lastReport = "";

    void Update()
    {
        if (tool == null || maker == null) return;
        // Only while the tool is active and not placing a point, so a Space press meant for
        // placing never starts a test.
        if (!tool.active || tool.placing) return;
        Keyboard kb = Keyboard.current;
        if (kb == null || !kb.spaceKey.wasPressedThisFrame) return;
        // Space typed into a text field is text, not a test request.
        if (tool.TextFieldHasFocus()) return;
        Run();
    }

    public void Run()
    {
        // The run counter only labels each report so successive log lines can be told apart.
        runs++;
        var sb = new StringBuilder();
        bool pass = true;

        RibbonPathData cur = tool.Current;
        sb.Append("[TickTest] run ").Append(runs)
          .Append(" cur=").Append(tool.selected != null ? "selected" : "next");

        // A. the line as it is, with any ticks switched off first.
        RibbonPathData a = Copy(cur); if (a.tickMarks) maker.SetOn(a, false);
        pass &= RoundTrip("A", a, sb);

        // B. the test brush with its defaults, and the mecha line cleared.
        RibbonPathData b = Copy(cur);
        if (b.tickMarks)
        {
            maker.SetOn(b, false);
        }
        // A missing library or a missing brush skips case B without failing the run.
        RibbonBrush other = tool.library != null ? tool.library.Find(testBrush) : null;
        if (other != null)
        {
            // The mecha line is cleared so the signature's ml digit starts at 0 for this brush.
            b.mechaLine = "";
            b.brushName = other.brushName;
            b.fitMode = other.defaultFit;
            b.tiling = other.defaultTiling;
            b.colorFill = false;
            // The &= keeps pass false once any case reports DIFF.
            pass &= RoundTrip("B", b, sb);
        }
        else
        {
            sb.Append(" | B: no brush named ").Append(testBrush);
        }

        // The live part reports on the selected line only, not on Current, so with nothing
        // selected it says so.
        sb.Append(" | LIVE ").Append(Live(tool.selected));
        sb.Append(" | chips ").Append(Chips());
        sb.Append(" | ").Append(pass ? "PASS" : "FAIL");

        lastReport = sb.ToString();
        Debug.Log(lastReport);
        tool.Say("Tick test: " + (pass ? "PASS" : "FAIL") + " - the [TickTest] line is in the log.");
    }

    // ----------------------------------------------------- round trip helpers

    // A clone without its points, normals and sharp flags, which the
    // signature does not read.
    RibbonPathData Copy(RibbonPathData d)
    {
        // The copy is a clone, so changes made by SetOn stay off the live line.
        RibbonPathData c = d.Clone();
        c.points.Clear();
        c.normals.Clear();
        c.sharp.Clear();
        return c;
    }

    bool RoundTrip(string tag, RibbonPathData d, StringBuilder sb)
    {
        string before = Sig(d);
        // The On signature is kept only to show in the report when the case fails.
        maker.SetOn(d, true);
        string on = Sig(d);
        maker.SetOn(d, false);
        string off = Sig(d);
        // Only before and after Off are compared; the On state may differ freely.
        bool ok = before == off;
        sb.Append(" | ").Append(tag).Append(ok ? " OK " : " DIFF ").Append("before{").Append(before).Append("}");
        if (!ok) sb.Append(" on{").Append(on).Append("} after{").Append(off).Append("}");
        return ok;
    }

    // The settings a tick toggle may touch, as one comparable string.
    public static string Sig(RibbonPathData d)
    {
        // A null line still yields a string, so a comparison with it never throws.
        if (d == null) return "null";
        StringBuilder sb = new StringBuilder();
        sb.Append("brush=").Append(d.brushName)
          .Append(" fit=").Append(d.fitMode)
          .Append(" tile=").Append(d.tiling)
          .Append(" fill=").Append(d.colorFill ? 1 : 0)
          .Append(" tint=").Append(ColorUtility.ToHtmlStringRGB(d.tint))
          .Append(" ch=");
        // A null channel array adds no digits, so it reads the same as an empty one.
        if (d.channelOn != null)
        {
            for (int i = 0; i < d.channelOn.Length; i++) sb.Append(d.channelOn[i] ? '1' : '0');
        }
        // Only whether a mecha line is set is recorded, not its text.
        sb.Append(" ml=").Append(!string.IsNullOrEmpty(d.mechaLine) ? 1 : 0)
          .Append(" ticks=").Append(d.tickMarks ? 1 : 0);
        return sb.ToString();
    }

    // The signature plus what the library, the baker and the curve report
    // about the live line.
    string Live(RibbonPathData d)
    {
        if (d == null) return "(nothing selected)";
        StringBuilder sb = new StringBuilder();
        sb.Append(Sig(d));
        RibbonBrush brush = tool.library != null ? tool.library.Find(d.brushName) : null;
        sb.Append(" found=").Append(brush != null ? 1 : 0);
        if (brush != null)
        {
            sb.Append(" usable=").Append(brush.IsUsable() ? 1 : 0)
              .Append(" hidden=").Append(brush.hiddenFromMenu ? 1 : 0)
              .Append(" gen=").Append(brush.generatedFrom);
        }
        // Active channels are asked for only when the brush was found and a baker exists.
        if (brush != null && tool.baker != null)
        {
            List<JalnoNor.PBR.PaintChannel> ch = tool.baker.ActiveChannels(d, brush);
            sb.Append(" writes=");
            for (int i = 0; i < ch.Count; i++) sb.Append(i > 0 ? "," : "").Append(ch[i]);
            // NOTHING marks a line whose bake would write no channel.
            if (ch.Count == 0) sb.Append("NOTHING");
        }
        sb.Append(" rev=").Append(d.revision)
          .Append(" baked=").Append(d.bakedRevision)
          .Append(" layer=").Append(d.layerName);
        if (tool.baker != null)
        {
            sb.Append(" passes=").Append(tool.baker.lastPasses)
              .Append(" problem=").Append(tool.baker.lastProblem);
        }
        RibbonPathCurve rc = tool.GetCurve(d);
        sb.Append(" curve=").Append(rc != null && rc.Usable ? "ok" : "none");
        return sb.ToString();
    }

    // One digit per channel: whether the write mask lets it be painted.
    string Chips()
    {
        // The true argument makes the search include inactive objects too.
        ChannelWriteMask mask = FindObjectOfType<ChannelWriteMask>(true);
        if (mask == null) return "(no mask)";
        // The order of this array fixes the order of the digits in the chips string.
        JalnoNor.PBR.PaintChannel[] all = new JalnoNor.PBR.PaintChannel[]
        {
            JalnoNor.PBR.PaintChannel.Albedo,
            JalnoNor.PBR.PaintChannel.Normal,
            JalnoNor.PBR.PaintChannel.Metallic,
            JalnoNor.PBR.PaintChannel.Rough,
            JalnoNor.PBR.PaintChannel.AO,
            JalnoNor.PBR.PaintChannel.Height,
            JalnoNor.PBR.PaintChannel.Opacity
        };
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < all.Length; i++) sb.Append(mask.IsWriting(all[i]) ? '1' : '0');
        return sb.ToString();
    }
}
