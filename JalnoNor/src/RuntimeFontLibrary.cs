using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using TMPro;
using UnityEngine;

// Source of truth for selectable TMP fonts. Lists (in order): bundled Resources/Fonts
// (listed first so project fonts are front-and-center), then the OS-installed fonts
// exposed by Unity. Fonts the user imported via the file dialog are copied to
// persistentDataPath/<importFolderName>/ and kept across list rebuilds.
public class RuntimeFontLibrary : MonoBehaviour
{
    // Order = display order (bundled at top).
    public List<string> bundledResourceNames = new List<string>
    {
        "Fonts/SpaceGrotesk",
        "Fonts/JetBrainsMono",
        "Fonts/Arvo-Regular",
        "Fonts/Arvo-Bold",
        "Fonts/BlackOpsOne-Regular",
        "Fonts/StardosStencil-Regular",
        "Fonts/StardosStencil-Bold",
        "Fonts/SairaStencilOne-Regular",
        "Fonts/ChakraPetch-Regular",
        "Fonts/ChakraPetch-Bold",
        "Fonts/Graduate-Regular",
    };
    /// <summary>
    /// Sampling size for imported and bundled atlases, and the point size requested for OS fonts.
    /// </summary>
    public int samplingPointSize = 90;
    /// <summary>
    /// Imported entries store full paths, so changing this affects only later imports.
    /// </summary>
    public string importFolderName = "SimpleMeshFonts";

    public List<FontEntry> entries = new List<FontEntry>();

    // Live Font objects kept alive for the lazily-created TMP_FontAsset atlases.
    readonly List<Font> liveFonts = new List<Font>();
    /// <summary>
    /// Nothing shown here releases these. They live as long as the component.
    /// </summary>
    readonly List<TMP_FontAsset> liveAssets = new List<TMP_FontAsset>();

    // Repopulates entries in display order: bundled then OS-installed, then previously-imported.
    // Bundled-from-Resources fonts are pinned to the top so project fonts front the list.
    public void BuildList()
    {
        // Preserve previously imported (sourceKind 2) entries across rebuilds.
        List<FontEntry> prevImported = new List<FontEntry>();
        foreach (FontEntry old in entries)
        {
            // Imported entries keep their cached asset across rebuilds. Bundled and OS entries are
            // recreated and load their asset again on demand.
            if (old != null && old.sourceKind == 2) prevImported.Add(old);
        }
        // Indices into entries can change meaning after a rebuild. Any stored fontIndex then
        // resolves to whatever now sits at that position.
        entries.Clear();

        if (bundledResourceNames != null)
        {
            foreach (string resName in bundledResourceNames)
            {
                if (string.IsNullOrEmpty(resName)) continue;
                // Loaded only to confirm the resource exists. The entry stores the resource name,
                // not the Font.
                Font probe = Resources.Load<Font>(resName);
                if (probe == null) continue;
                entries.Add(new FontEntry
                {
                    displayName = "[Bundled] " + Path.GetFileName(resName),
                    sourceKind = 1,
                    sourceRef = resName
                });
            }
        }

        string[] osNames = null;
        try
        {
            // On failure the list holds only bundled and imported fonts.
            osNames = Font.GetOSInstalledFontNames();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[RuntimeFontLibrary] OS font list failed: {ex.Message}");
        }

        if (osNames != null)
        {
            // Uses the default culture-sensitive string order.
            Array.Sort(osNames);
            foreach (string n in osNames)
            {
                if (string.IsNullOrEmpty(n)) continue;
                entries.Add(new FontEntry
                {
                    displayName = n,
                    sourceKind = 0,
                    sourceRef = n
                });
            }
        }

        // Re-append imported fonts so user imports survive a rebuild.
        foreach (FontEntry imp in prevImported) entries.Add(imp);

        Debug.Log($"[RuntimeFontLibrary] Built {entries.Count} font entries.");
    }

    public List<string> GetDisplayNames()
    {
        List<string> names = new List<string>(entries.Count);
        foreach (FontEntry e in entries) names.Add(e != null ? e.displayName : "(null)");
        return names;
    }

    // Lazily creates and caches a TMP_FontAsset for the entry. For OS fonts, uses TMP's
    // engine-provided dynamic asset creator with automatic style fallback.
    public TMP_FontAsset GetFontAsset(int index)
    {
        if (index < 0 || index >= entries.Count) return null;
        FontEntry e = entries[index];
        if (e == null) return null;
        // Only successes are cached. A failed load is retried on every call.
        if (e.asset != null) return e.asset;

        TMP_FontAsset created = null;

        if (e.sourceKind == 0)
        {
            created = CreateOSFontAsset(e.sourceRef);
            if (created == null)
            {
                Debug.LogWarning($"[RuntimeFontLibrary] OS font failed to load: {e.displayName}");
                return null;
            }
            // OS assets are built from a name, so there is no Font to keep alive.
            liveAssets.Add(created);
            e.asset = created;
            return created;
        }

        Font font = null;
        if (e.sourceKind == 1)
        {
            font = Resources.Load<Font>(e.sourceRef);
        }
        else if (e.sourceKind == 2)
        {
            if (File.Exists(e.sourceRef))
            {
                try { font = new Font(e.sourceRef); }
                catch (Exception ex) { Debug.LogWarning($"[RuntimeFontLibrary] Imported font '{e.sourceRef}' failed: {ex.Message}"); }
            }
        }

        if (font == null)
        {
            Debug.LogWarning($"[RuntimeFontLibrary] Could not load Font for: {e.displayName}");
            return null;
        }

        // Dynamic population adds glyphs on demand. Multi-atlas support opens further 1024x1024
        // pages when one fills up.
        created = TMP_FontAsset.CreateFontAsset(
            font,
            samplingPointSize: samplingPointSize,
            atlasPadding: 9,
            renderMode: UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
            atlasWidth: 1024,
            atlasHeight: 1024,
            atlasPopulationMode: AtlasPopulationMode.Dynamic,
            enableMultiAtlasSupport: true);

        if (created == null)
        {
            Debug.LogWarning($"[RuntimeFontLibrary] CreateFontAsset returned null for: {e.displayName}");
            return null;
        }

        liveFonts.Add(font);
        liveAssets.Add(created);
        e.asset = created;
        return created;
    }

    TMP_FontAsset CreateOSFontAsset(string osName)
    {
        if (string.IsNullOrEmpty(osName)) return null;

        TMP_FontAsset created = null;
        try
        {
            created = TMP_FontAsset.CreateFontAsset(osName, "Regular", samplingPointSize);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[RuntimeFontLibrary] OS '{osName}' threw: {ex.Message}");
        }

        if (created != null) return created;

        // Fallback: many OS names embed style in the family name ("Times New Roman Bold").
        // Peel a trailing style token and retry.
        string[] styles = { "Bold Italic", "Italic", "Bold", "Light", "Medium", "SemiBold", "Semibold", "Black", "Thin", "Regular" };
        string parsedFamily = osName;
        string parsedStyle = "Regular";
        foreach (string s in styles)
        {
            if (osName.EndsWith(" " + s, StringComparison.OrdinalIgnoreCase))
            {
                // "Times New Roman Bold" gives family "Times New Roman" and style "Bold".
                parsedFamily = osName.Substring(0, osName.Length - s.Length - 1).Trim();
                parsedStyle = s;
                break;
            }
        }

        // A name with no recognised suffix is not retried.
        if (parsedFamily != osName)
        {
            try
            {
                created = TMP_FontAsset.CreateFontAsset(parsedFamily, parsedStyle, samplingPointSize);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[RuntimeFontLibrary] OS '{parsedFamily}/{parsedStyle}' threw: {ex.Message}");
            }
        }
        return created;
    }

    // Native font-file picker. Returns the index of the newly added entry, or -1.
    public int ImportFontFromDialog()
    {
        ExtensionFilter[] filters = new ExtensionFilter[]
        {
            new ExtensionFilter("Font Files", "ttf", "otf"),
            new ExtensionFilter("All Files", "*"),
        };
        IList<ItemWithStream> selected = NativeDialogs.OpenFilePanel("Import Font", "", filters, false);
        // Only the first selection is used.
        if (selected == null || selected.Count == 0 || !selected[0].HasData) return -1;
        return ImportFontFromFile(selected[0].Name);
    }

    // Copies the picked font into persistentDataPath/<importFolderName>/ and adds an
    // Imported-kind entry pointing at the local copy.
    public int ImportFontFromFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return -1;

        try
        {
            string destDir = Path.Combine(Application.persistentDataPath, importFolderName);
            Directory.CreateDirectory(destDir);
            string destPath = Path.Combine(destDir, Path.GetFileName(filePath));

            // Re-importing the stored copy itself skips the copy, since copying a file onto itself
            // throws.
            if (Path.GetFullPath(destPath) != Path.GetFullPath(filePath))
            {
                // Importing another file with the same name replaces the earlier copy. Entries
                // already pointing there load the new file next time.
                File.Copy(filePath, destPath, overwrite: true);
            }

            if (!File.Exists(destPath))
            {
                Debug.LogWarning($"[RuntimeFontLibrary] Imported font missing after copy: {destPath}");
                return -1;
            }

            // No duplicate check: each import appends a new entry even for an already listed path.
            entries.Add(new FontEntry
            {
                displayName = "[Imported] " + Path.GetFileNameWithoutExtension(destPath),
                sourceKind = 2,
                sourceRef = destPath
            });

            Debug.Log($"[RuntimeFontLibrary] Imported font: {destPath}");
            return entries.Count - 1;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RuntimeFontLibrary] Import failed: {ex.Message}");
            return -1;
        }
    }

    // 0 = OS, 1 = Resources, 2 = Imported (absolute path in sourceRef).
    public class FontEntry
    {
        public string displayName;
        public int sourceKind;
        public string sourceRef;
        /// <summary>
        /// Null until the first successful GetFontAsset.
        /// </summary>
        public TMP_FontAsset asset;
    }
}
