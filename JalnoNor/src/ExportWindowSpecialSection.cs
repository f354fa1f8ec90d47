/*
 * Builds the export window's special-exports area as a column of buttons plus two setting rows,
 * and wires each button to an exporter or dialog held by the owning window. Build must run first:
 * it stores the owner, creates the root, appends rows in screen order, runs Sync and only then
 * attaches the root to the parent. Sync asks the readiness checks, which null-check the owner and
 * its fields, and sets each row's enabled state, opacity and tooltip; each click handler repeats
 * its check before acting. The web address field and the decal size strip write into their
 * exporters on change, and Sync copies the exporter values back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The "Special exports" area of ExportWindow: platform writers that do not
// fit the regular export settings. Each one has its own dialog or its own
// folder, so this section is just buttons - Sync() keeps them enabled only
// when the thing it exports is actually loaded, and each handler checks again.
public class ExportWindowSpecialSection
{
    /// <summary>
    /// Set by Build; every readiness check treats a null owner as not ready, so nothing can be
    /// exported before Build has run.
    /// </summary>
    public ExportWindow owner;
    /// <summary>
    /// Created in Build before any row is added, because AddRow and both row builders append
    /// straight to it.
    /// </summary>
    public VisualElement root;

    /// <summary>
    /// Kept so Sync can toggle them later; they stay null until Build, and SetRow ignores a null
    /// button.
    /// </summary>
    Button skyboxBtn;
    Button robloxBtn;
    Button r15Btn;
    Button polyClothingBtn;
    Button polyFaceBtn;
    Button pbrDecalBtn;
    Button webBtn;

    // One-line editor of the web exporter's public site address.
    VisualElement webUrlRow;
    TextField webUrlField;

    // Output-size segment of the PBR Decal writer, 512 by default.
    VisualElement pbrDecalSizeRow;
    SegmentedControl pbrDecalSizeSeg;

    /// <summary>
    /// Rows appear in the order they are added here, so the web address row sits under its button
    /// and the size row under the PBR Decal button.
    /// </summary>
    public void Build(VisualElement parent, ExportWindow win)
    {
        owner = win;
        root = new VisualElement();
        root.style.marginLeft = 12;
        root.style.marginRight = 12;
        root.style.marginTop = 6;

        root.Add(ExportWindow.SectionLabel("SPECIAL EXPORTS", 10));
        var lead = new Label("Platform-shaped writers. Each opens its own dialog or writes to its own folder; they ignore the settings above.");
        lead.style.whiteSpace = WhiteSpace.Normal;
        lead.style.fontSize = 10;
        lead.style.color = win.textDimColor;
        lead.style.marginBottom = 4;
        root.Add(lead);

        webBtn = AddRow("Export Web Page...",
            "One folder that is a finished web page: the model on a turntable with its PBR materials, or the panorama / skybox panning from the inside. Opens by double click and uploads to any site as is.",
            OnWeb);
        BuildWebUrlRow(win);

        skyboxBtn = AddRow("Export Skybox...",
            "Six cube faces at the platform maximum, or one equirectangular panorama, per the loaded sky's target preset.",
            OnSkybox);
        robloxBtn = AddRow("Export Roblox Clothing...",
            "An upload-ready 585x559 classic-clothing template PNG for create.roblox.com. Opens a Shirt / Pants picker.",
            OnRoblox);
        r15Btn = AddRow("Export Roblox R15...",
            "Shirt or Pants PNGs, the head's face texture, or a 15-part body kit for Studio. The picker says which are sellable as-is.",
            OnR15);
        polyClothingBtn = AddRow("Export Polytoria Clothing...",
            "Composites the painted parts into one 1024x1024 Polytoria clothing template PNG for polytoria.com/create.",
            OnPolytoriaClothing);
        polyFaceBtn = AddRow("Export Polytoria Face...",
            "The head's face texture alone, as a Polytoria face PNG.",
            OnPolytoriaFace);
        pbrDecalBtn = AddRow("Export PBR Decal",
            "Saves what is painted on the current submesh as a PBR Decal (Color, Mask and every painted channel) into your PbrDecals folder under a new name, trimmed to the paint and shrunk to the size below. The Decal tool lists it at once.",
            OnPbrDecal);
        BuildPbrDecalSizeRow(win);

        // Runs before the root joins the parent, so the section first shows with the right buttons
        // already dimmed.
        Sync();
        parent.Add(root);
    }

    // Dim the rows by what is currently loaded, so a scene with nothing
    // loaded shows greyed buttons instead of buttons that pop an error.
    public void Sync()
    {
        SetRow(webBtn, WebReady(), "Load a model or a panorama first.");
        // SetValueWithoutNotify refreshes the field without firing its change callback, so a
        // refresh does not call SetSiteUrl again.
        if (webUrlField != null && owner != null && owner.webExporter != null)
            webUrlField.SetValueWithoutNotify(owner.webExporter.siteUrl);
        SetRow(skyboxBtn, SkyboxReady(), "No skybox is loaded. File > New > Skybox builds one.");
        SetRow(robloxBtn, RobloxReady(), "No Roblox R6 avatar is loaded. New Project > Roblox R6 builds one.");
        SetRow(r15Btn, R15Ready(), "No Roblox R15 avatar is loaded. New Project > Roblox R15 builds one.");
        // Both Polytoria rows depend on the same avatar, so the check is made once and shared.
        bool poly = PolytoriaReady();
        SetRow(polyClothingBtn, poly, "No Polytoria avatar is loaded. New Project > Polytoria builds one.");
        SetRow(polyFaceBtn, poly, "No Polytoria avatar is loaded. New Project > Polytoria builds one.");
        bool decal = PbrDecalReady();
        SetRow(pbrDecalBtn, decal, "Load a model and paint something first.");
        // The size row is only faded, not disabled, so a size can still be picked before anything
        // is painted.
        if (pbrDecalSizeRow != null) pbrDecalSizeRow.style.opacity = decal ? 1f : 0.45f;
        if (pbrDecalSizeSeg != null && owner != null && owner.pbrDecalExporter != null)
            pbrDecalSizeSeg.SetValue(owner.pbrDecalExporter.maxSize.ToString());
    }

    bool SkyboxReady()
    {
        // The null checks come first so && stops before IsSkyboxLoaded is called on a missing
        // controller; the exporter must also exist because OnSkybox calls it.
        return owner != null && owner.skyboxController != null && owner.skyboxExporter != null
            && owner.skyboxController.IsSkyboxLoaded();
    }

    bool RobloxReady()
    {
        // The dialog is part of the check because OnRoblox shows it, not just the avatar.
        return owner != null && owner.robloxAvatar != null && owner.robloxExportDialog != null
            && owner.robloxAvatar.IsRobloxAvatarLoaded();
    }

    bool R15Ready()
    {
        return owner != null && owner.r15Avatar != null && owner.r15ExportDialog != null
            && owner.r15Avatar.IsR15AvatarLoaded();
    }

    bool PolytoriaReady()
    {
        return owner != null && owner.polytoriaAvatar != null && owner.polytoriaExporter != null
            && owner.polytoriaAvatar.IsPolytoriaAvatarLoaded();
    }

    bool WebReady()
    {
        // Whether a page can be made is left wholly to the exporter's CanExport.
        return owner != null && owner.webExporter != null && owner.webExporter.CanExport();
    }

    bool PbrDecalReady()
    {
        return owner != null && owner.pbrDecalExporter != null && owner.pbrDecalExporter.CanExport();
    }

    void OnWeb()
    {
        if (!WebReady()) return;
        // Close the window first, as the other rows do for the platform dialogs.
        owner.Close();
        owner.webExporter.ExportWebPage();
    }

    void OnSkybox()
    {
        // Re-checked at click time, in case the loaded state changed.
        if (!SkyboxReady()) return;
        // Close before the exporter's dialogs open, so the window does not
        // sit over them.
        owner.Close();
        owner.skyboxExporter.ExportSkybox();
    }

    void OnRoblox()
    {
        if (!RobloxReady()) return;
        // Closed before Show, as in the other platform rows.
        owner.Close();
        owner.robloxExportDialog.Show();
    }

    void OnR15()
    {
        if (!R15Ready()) return;
        owner.Close();
        owner.r15ExportDialog.Show();
    }

    void OnPolytoriaClothing()
    {
        if (!PolytoriaReady()) return;
        owner.Close();
        // Clothing and face share one readiness check, so both are enabled or both dimmed.
        owner.polytoriaExporter.ExportClothing();
    }

    void OnPolytoriaFace()
    {
        if (!PolytoriaReady()) return;
        owner.Close();
        owner.polytoriaExporter.ExportFace();
    }

    void OnPbrDecal()
    {
        if (!PbrDecalReady()) return;
        // No window close here: the writer saves straight into the
        // PbrDecals folder, at the size picked in the segment above.
        owner.pbrDecalExporter.ExportDecal();
    }

    // One-line editor of the web exporter's siteUrl - the public http(s)
    // address the page will live at once uploaded. Empty is allowed.
    void BuildWebUrlRow(ExportWindow win)
    {
        webUrlRow = new VisualElement();
        webUrlRow.style.flexDirection = FlexDirection.Row;
        webUrlRow.style.alignItems = Align.Center;
        webUrlRow.style.marginTop = 3;
        var label = new Label("Web address");
        label.style.width = 84;
        label.style.flexShrink = 0;
        label.style.fontSize = 11;
        label.style.color = win.textColor;
        webUrlRow.Add(label);
        webUrlField = new TextField();
        // With delay off the callback runs on every keystroke, so siteUrl follows the text as it
        // is typed.
        webUrlField.isDelayed = false;
        webUrlField.tooltip = "Optional. The web address the page will live at, for example https://www.site.example/showoff/ - upload the CONTENTS of the export folder there. With it, a link posted on Facebook, X / Twitter or Discord shows the model's screenshot. Leave empty if you do not know yet; the page itself works either way.";
        webUrlField.style.flexGrow = 1;
        webUrlField.style.minWidth = 0;
        ToolbarNumberField.Apply(webUrlField);
        // With no web exporter the field starts empty.
        webUrlField.SetValueWithoutNotify(win.webExporter != null ? win.webExporter.siteUrl : "");
        webUrlField.RegisterValueChangedCallback(evt =>
        {
            // Edits are dropped while no web exporter exists; the field keeps the text but nothing
            // stores it.
            if (owner != null && owner.webExporter != null)
                owner.webExporter.SetSiteUrl(evt.newValue);
        });
        webUrlRow.Add(webUrlField);
        root.Add(webUrlRow);
    }

    // Output-size strip for the PBR Decal writer, 512 by default.
    void BuildPbrDecalSizeRow(ExportWindow win)
    {
        pbrDecalSizeRow = new VisualElement();
        pbrDecalSizeRow.style.flexDirection = FlexDirection.Row;
        pbrDecalSizeRow.style.alignItems = Align.Center;
        pbrDecalSizeRow.style.marginTop = 3;

        var label = new Label("Decal size");
        label.style.width = 84;
        label.style.flexShrink = 0;
        label.style.fontSize = 11;
        label.style.color = win.textColor;
        pbrDecalSizeRow.Add(label);

        pbrDecalSizeSeg = new SegmentedControl(win.theme);
        pbrDecalSizeSeg.onChange = v =>
        {
            // Any value that does not parse as an integer is ignored; option values are built from
            // integers, so they always parse.
            if (owner != null && owner.pbrDecalExporter != null && int.TryParse(v, out int sz))
                owner.pbrDecalExporter.SetMaxSize(sz);
        };
        var options = new List<SegmentedControl.Option>();
        // One option per entry in Sizes, with value and label the same decimal text, for example
        // 512 becomes "512", which is the form Sync and Build use to select it.
        foreach (int sz in PbrDecalExporter.Sizes)
        {
            var o = new SegmentedControl.Option();
            o.value = sz.ToString();
            o.label = sz.ToString();
            o.tooltip = SizeTip(sz);
            options.Add(o);
        }
        // Without an exporter the strip starts on 512 so that option is highlighted.
        int current = win.pbrDecalExporter != null ? win.pbrDecalExporter.maxSize : 512;
        var strip = pbrDecalSizeSeg.Build(options, current.ToString());
        strip.style.flexGrow = 1;
        pbrDecalSizeRow.Add(strip);

        root.Add(pbrDecalSizeRow);
    }

    /// <summary>
    /// Maps a size to its tooltip; any size other than 256, 512 or 1024, for example 2048, gets the
    /// last line.
    /// </summary>
    static string SizeTip(int size)
    {
        switch (size)
        {
            case 256: return "Small parts: screws, rivets, small bolts.";
            case 512: return "The default. Bolts, vents, ports, small hatches.";
            case 1024: return "Big pieces: hatches, grills, panels, insignia.";
            default: return "Hero detail that fills much of the model.";
        }
    }

    Button AddRow(string label, string tooltip, System.Action onClick)
    {
        // The click is wrapped with ?. so a null action gives a button that does nothing instead
        // of throwing.
        var b = new Button(() => onClick?.Invoke());
        b.text = label;
        b.AddToClassList("mesh-btn-row");
        b.tooltip = tooltip;
        // The normal description is copied into userData because SetRow overwrites tooltip with
        // the reason when the row is unavailable.
        b.userData = tooltip;
        b.style.marginTop = 3;
        b.style.marginBottom = 0;
        root.Add(b);
        return b;
    }

    void SetRow(Button b, bool available, string whyNot)
    {
        if (b == null) return;
        b.SetEnabled(available);
        b.style.opacity = available ? 1f : 0.45f;
        // A disabled button still shows its row tooltip, so name the reason.
        string desc = b.userData as string;
        // Example: a dimmed skybox row shows "No skybox is loaded…"; once a sky loads, the next
        // Sync restores the description from userData, and if userData holds no string the current
        // tooltip is kept.
        b.tooltip = available ? (desc != null ? desc : b.tooltip) : whyNot;
    }
}
