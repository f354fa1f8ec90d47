/*
 * Keeps a list of text decals, each a texture rendered once from text and a font asset, and pushes
 * the current one into StampManager as an external stamp. Create renders through
 * TextStampGenerator using a font from RuntimeFontLibrary, Apply and Delete drive the stamp
 * manager, and SaveToFile/LoadFromFile persist the list as PNGs plus a tab-separated manifest.
 * currentIndex is the shared selection, and OnChanged fires after each public mutation so UI can
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Owns a list of user-authored TextDecals. A TextDecal is generated once from the current
// text + font, stored, then applied to StampManager as an external stamp without touching
// the loaded stamp library. Edit window hands text + fontIndex back; Create always
// calls Generate() fresh.
public class TextDecalManager : MonoBehaviour
{
    public TextStampGenerator generator;
    public RuntimeFontLibrary fontLibrary;
    public StampManager stampManager;
    public PaintEngine paintEngine;

    public System.Action OnChanged;

    const string ManifestName = "textdecals.txt";

    public bool HasAny => decals.Count > 0;
    public TextDecal Current => (currentIndex >= 0 && currentIndex < decals.Count) ? decals[currentIndex] : null;

    // Generates a fresh texture from text+font and returns its new index.
    public int Create(string text, int fontIndex)
    {
        // Returns -1 without adding anything when a dependency is missing, the text is empty, or
        // the font asset or texture cannot be produced.
        if (generator == null || fontLibrary == null || string.IsNullOrEmpty(text)) return -1;
        TMPro.TMP_FontAsset font = fontLibrary.GetFontAsset(fontIndex);
        if (font == null) return -1;

        Texture2D tex = generator.Generate(text, font, Color.white);
        if (tex == null) return -1;

        // Label starts equal to the text; both are kept because the manifest stores them as
        // separate columns.
        TextDecal d = new TextDecal { label = text, text = text, fontIndex = fontIndex, texture = tex };
        decals.Add(d);
        // The new decal becomes current but is not pushed to the stamp manager; a caller must
        // still call Apply.
        currentIndex = decals.Count - 1;
        OnChanged?.Invoke();
        return currentIndex;
    }

    public bool Apply(int index)
    {
        if (index < 0 || index >= decals.Count || stampManager == null) return false;
        currentIndex = index;
        stampManager.ApplyExternalStamp(decals[index].texture, keepBrushSettings: false);
        stampManager.SetStampMode(true); // hardness 0 blends poorly with text tips
        if (paintEngine != null) paintEngine.SetBrushHardness(1f);
        OnChanged?.Invoke();
        return true;
    }

    public bool ApplyCurrent() => Apply(currentIndex);

    public bool Delete(int index)
    {
        if (index < 0 || index >= decals.Count) return false;
        TextDecal d = decals[index];
        // The manager owns each decal texture, so it destroys it here instead of leaving it to
        // leak.
        if (d != null && d.texture != null) Destroy(d.texture);
        decals.RemoveAt(index);
        // Keeps the selection on the same decal where possible. With 5 decals, current 3 and index
        // 1 deleted, current becomes 2. Deleting the current one leaves the index pointing at its
        // successor, or at the new last item if it was last.
        if (decals.Count == 0) currentIndex = -1;
        else if (currentIndex >= decals.Count) currentIndex = decals.Count - 1;
        else if (currentIndex > index) currentIndex--;

        // Re-applies so the stamp manager never keeps the destroyed texture; unlike Apply, brush
        // hardness is not reset here.
        if (currentIndex >= 0 && stampManager != null)
        {
            stampManager.ApplyExternalStamp(decals[currentIndex].texture, keepBrushSettings: false);
            stampManager.SetStampMode(true);
        }
        else if (stampManager != null)
        {
            stampManager.ClearStamp();
            stampManager.SetStampMode(false);
        }
        OnChanged?.Invoke();
        return true;
    }

    public void SaveToFile(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try
        {
            Directory.CreateDirectory(dir);
            // Wipe old PNGs so deletions don't leave orphans.
            foreach (string old in Directory.GetFiles(dir, "textdecal_*.png"))
            {
                try { File.Delete(old); } catch { }
            }

            List<string> lines = new List<string>();
            // Manifest layout: a version line, then count and current index, then one line per
            // decal of label, text, font index and PNG file name.
            lines.Add("v1");
            lines.Add(decals.Count.ToString() + "\t" + currentIndex.ToString());
            for (int i = 0; i < decals.Count; i++)
            {
                TextDecal d = decals[i];
                if (d == null) continue;
                // Names use the list position, so skipped null entries leave gaps; the loader
                // reads each name from the manifest, so gaps do not matter.
                string fileName = "textdecal_" + i.ToString() + ".png";
                if (d.texture != null)
                {
                    try { File.WriteAllBytes(Path.Combine(dir, fileName), d.texture.EncodeToPNG()); }
                    catch (Exception e) { Debug.LogWarning($"[TextDecalManager] PNG save failed: {e.Message}"); }
                }
                // Tabs and line breaks would split columns or lines on reload, so they become
                // spaces.
                string label = Sanitize(d.label);
                string text = Sanitize(d.text);
                lines.Add(label + "\t" + text + "\t" + d.fontIndex.ToString() + "\t" + fileName);
            }
            File.WriteAllLines(Path.Combine(dir, ManifestName), lines.ToArray());
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TextDecalManager] SaveToFile failed: {ex.Message}");
        }
    }

    public void LoadFromFile(string dir)
    {
        // Existing textures are destroyed first, and OnChanged fires even when there is nothing to
        // load.
        ClearAll();
        if (string.IsNullOrEmpty(dir)) { OnChanged?.Invoke(); return; }

        string manifestPath = Path.Combine(dir, ManifestName);
        if (!File.Exists(manifestPath)) { OnChanged?.Invoke(); return; }

        try
        {
            string[] lines = File.ReadAllLines(manifestPath);
            int savedCurrent = -1;

            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (i == 0) continue;   // version header

                if (i == 1)
                {
                    string[] meta = ln.Split('\t');
                    // Only the saved current index is read; the decal count is ignored.
                    if (meta.Length >= 2) int.TryParse(meta[1], out savedCurrent);
                    continue;
                }

                string[] parts = ln.Split('\t');
                if (parts.Length < 4) continue;
                string label = parts[0];
                string text = parts[1];
                // An unparsable font index becomes 0.
                int.TryParse(parts[2], out int fontIndex);
                string file = parts[3];

                Texture2D tex = LoadPng(Path.Combine(dir, file));
                // A missing or unreadable PNG drops that decal, shifting later decals down, so the
                // saved current index then refers to a different one.
                if (tex == null) continue;
                decals.Add(new TextDecal { label = label, text = text, fontIndex = fontIndex, texture = tex });
            }

            // An out-of-range saved index falls back to the first decal, or -1 when empty; loading
            // does not apply a stamp.
            currentIndex = (savedCurrent >= 0 && savedCurrent < decals.Count) ? savedCurrent : (decals.Count > 0 ? 0 : -1);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TextDecalManager] LoadFromFile failed: {ex.Message}");
        }
        OnChanged?.Invoke();
    }

    public void ClearAll()
    {
        foreach (TextDecal d in decals)
        {
            if (d != null && d.texture != null) Destroy(d.texture);
        }
        decals.Clear();
        currentIndex = -1;
    }

    static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    static Texture2D LoadPng(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            Texture2D tex = ImageFileLoader.Load(path);
            // Failures are reported through ImageLoadAlert and then treated like a missing file.
            if (tex == null) { ImageLoadAlert.Failure(path); return null; }
            tex.name = "TextDecal";
            // Clamp: decal is a single region, not tiled.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch { return null; }
    }

    void OnDestroy()
    {
        // Releases all owned textures when the component goes away.
        ClearAll();
    }

    public List<TextDecal> decals = new List<TextDecal>();
    /// <summary>
    /// -1 means nothing is selected.
    /// </summary>
    public int currentIndex = -1;

    public class TextDecal
    {
        public string label;
        public string text;
        public int fontIndex;
        public Texture2D texture;
    }
}
