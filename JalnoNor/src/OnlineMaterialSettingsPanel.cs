/*
 * Builds the section's controls into the layout's "section-online-materials" element and keeps
 * them in step with the catalogue, applier and credits components. Each toggle reads its start
 * value from its component when one is found and otherwise from UserPreferences, and writes
 * changes back the same way. The credit list follows OnCreditsChanged from Initialize until
 * OnDestroy, while the cache label is recomputed from disk on Initialize and after every Clear
 * Cache.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The PBR Materials Settings section: the master switch of the free CC0 material browser, what an
/// Apply covers (the selected part or every visible part), whether exports write the credits file,
/// the project's material credits (Credits... lists who made each downloaded material and where it
/// came from), and the download cache with its size and a Clear button.
/// </summary>
public class OnlineMaterialSettingsPanel : MonoBehaviour
{
    public OnlineMaterialCatalog catalog;
    public OnlineMaterialApplier applier;
    public OnlineMaterialCredits credits;

    private Toggle enabledToggle;
    private Toggle allPartsToggle;
    private Toggle creditsToggle;
    private Label cacheLabel;
    private Label creditsList;

    public void Initialize(UIDocument doc)
    {
        // Missing references are looked up in the scene, inactive objects included.
        if (catalog == null) catalog = FindObjectOfType<OnlineMaterialCatalog>(true);
        if (applier == null) applier = FindObjectOfType<OnlineMaterialApplier>(true);
        if (credits == null) credits = FindObjectOfType<OnlineMaterialCredits>(true);
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement host = doc.rootVisualElement.Q("section-online-materials");
        CollapsibleSection section = host as CollapsibleSection;
        // A CollapsibleSection takes the controls in its content area; any other element gets them
        // directly.
        if (section != null) host = section.Content;
        if (host == null) return;

        enabledToggle = AddToggle(host, "Online Materials",
            "Allow the material browser to reach the CC0 libraries. Off, no request leaves the app.",
            catalog != null ? catalog.enabledByUser : UserPreferences.GetOnlineMaterialsEnabled(true),
            on =>
            {
                if (catalog != null) catalog.SetEnabled(on);
                else UserPreferences.SaveOnlineMaterialsEnabled(on);
            });
        allPartsToggle = AddToggle(host, "Apply To All Visible Parts",
            "On, Apply covers every visible part of the model; off, only the selected part.",
            applier != null ? applier.allVisibleParts : UserPreferences.GetOnlineAllParts(false),
            on =>
            {
                if (applier != null) applier.SetAllVisibleParts(on);
                else UserPreferences.SaveOnlineAllParts(on);
            });
        creditsToggle = AddToggle(host, "Write Credits On Export",
            "Write a credits file naming each material's source beside exported textures.",
            credits != null ? credits.writeOnExport : UserPreferences.GetOnlineCredits(true),
            on =>
            {
                if (credits != null) credits.SetWriteOnExport(on);
                else UserPreferences.SaveOnlineCredits(on);
            });
        creditsToggle.name = "online-write-credits";
        Button creditsBtn = new Button(ToggleCredits) { name = "online-credits-btn", text = "Credits...", tooltip = "Every material downloaded into this project, who made it, and where it came from." };
        host.Add(creditsBtn);
        creditsList = new Label { name = "online-credits-list" };
        creditsList.style.whiteSpace = WhiteSpace.Normal;
        // The list starts hidden; ToggleCredits shows it.
        creditsList.style.display = DisplayStyle.None;
        host.Add(creditsList);
        if (credits != null) credits.OnCreditsChanged += RefreshCredits;

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        cacheLabel = new Label();
        cacheLabel.style.flexGrow = 1f;
        row.Add(cacheLabel);
        Button clear = new Button(ClearCache) { text = "Clear Cache", tooltip = "Delete the downloaded materials, catalogues and thumbnails. They download again when needed." };
        row.Add(clear);
        host.Add(row);
        RefreshCache();
    }

    private static Toggle AddToggle(VisualElement host, string label, string tip, bool value, System.Action<bool> changed)
    {
        Toggle t = new Toggle(label) { tooltip = tip };
        // Setting the start value without notifying keeps the callback from firing and saving it
        // straight back.
        t.SetValueWithoutNotify(value);
        t.RegisterValueChangedCallback(e => changed(e.newValue));
        host.Add(t);
        return t;
    }

    /// <summary>Shows or hides the credit list under the Credits... button.</summary>
    public void ToggleCredits()
    {
        if (creditsList == null) return;
        // Flips between None and Flex; the text is rebuilt on both showing and hiding.
        bool show = creditsList.style.display == DisplayStyle.None;
        creditsList.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        RefreshCredits();
    }

    private void RefreshCredits()
    {
        if (creditsList == null) return;
        if (credits == null || !credits.HasAny)
        {
            creditsList.text = "No downloaded materials in this project yet.";
            return;
        }
        var lines = new System.Text.StringBuilder();
        foreach (OnlineMaterialCredit c in credits.credits)
            if (c != null) lines.AppendLine(c.OneLine() + (string.IsNullOrEmpty(c.sourceUrl) ? "" : " - " + c.sourceUrl));
        creditsList.text = lines.ToString().TrimEnd();
    }

    private void OnDestroy()
    {
        if (credits != null) credits.OnCreditsChanged -= RefreshCredits;
    }

    /// <summary>Bytes held by the material and thumbnail caches.</summary>
    public static long CacheBytes()
    {
        // A folder that does not exist counts as 0.
        return FolderBytes(OnlineMaterialPaths.RootDirectory()) + FolderBytes(OnlineThumbnailDiskCache.Directory());
    }

    private static long FolderBytes(string dir)
    {
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        // Every file in every subfolder is measured on each call.
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
        return total;
    }

    public void ClearCache()
    {
        foreach (string dir in new[] { OnlineMaterialPaths.RootDirectory(), OnlineThumbnailDiskCache.Directory() })
        {
            try
            {
                // The two folders are deleted one at a time; only an IOException is caught and
                // logged, and the other folder is still tried.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (IOException e) { Debug.LogWarning("[OnlineMaterials] Could not clear " + dir + ": " + e.Message); }
        }
        RefreshCache();
    }

    public void RefreshCache()
    {
        if (cacheLabel == null) return;
        // 5,767,168 bytes / 1,048,576 = 5.5, shown as "Download cache: 5.5 MB".
        double mb = CacheBytes() / (1024.0 * 1024.0);
        cacheLabel.text = "Download cache: " + mb.ToString("0.0") + " MB";
    }
}
