using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Applies maps placed beside an imported model. They are found by name, not by drag-and-drop.
///
/// A model can arrive naming no textures at all, with its maps lying in the
/// same folder, for example:
///
///   Bamboo_Stack_6K.fbx
///   Bamboo_Stack_6K_normal.webp
///   Bamboo_Stack_6K_roughness.tif
///
/// The folder is searched only once the model is paintable, and only if the
/// model brought no maps of its own. The search covers the model's folder and
/// its subfolders, looking for images named after the model or after a
/// Megascans id declared by a json beside it. What is found goes to the folder
/// importer.
/// </summary>
public class ModelSidecarMaps : MonoBehaviour
{
    [Tooltip("Look for same-named maps beside a model that loads carrying no textures.")]
    public bool searchBesideImportedModels = true;

    [Tooltip("Give up waiting for the model to become paintable after this many seconds.")]
    public float paintReadyTimeoutSeconds = 180f;

    [Tooltip("Frames to wait after the model becomes paintable before looking,\n" +
             "so that the call which raised the event can finish first.")]
    public int framesAfterPaintReady = 3;

    [Tooltip("A file is treated as an actual sidecar only when its material part is at least this long.\n" +
             "Guards against files that merely share a short name.")]
    public int minNameKeyLength = 4;

    [Tooltip("Trailing words that mark a quality variant of the same model.\n" +
             "A second name key without them is also tried.")]
    public string[] qualityTails = new string[] { "low", "mid", "med", "medium", "high", "hi", "lowpoly", "highpoly" };

    /// <summary>Model path the component is currently watching for, or empty.</summary>
    public string armedModelPath = "";
    /// <summary>Model path the last check ran against.</summary>
    public string lastModelPath = "";
    /// <summary>What the last check decided and why.</summary>
    public string lastDecision = "";
    /// <summary>Name keys derived from the last model.</summary>
    public List<string> lastNameKeys = new List<string>();
    /// <summary>Maps found and handed to the folder importer during the last check.</summary>
    public List<string> lastMatchedFiles = new List<string>();

    public PaintEngine paintEngine;
    public ImportedPbrMapCapture capture;
    public MaterialFolderImporter folderImporter;
    public MegascansSuffixMap suffixMap;
    public StatusBarController statusBar;

    bool subscribed;
    bool paintReadySeen;
    int armToken;

    void OnDestroy()
    {
        if (subscribed && paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
        }
        subscribed = false;
    }

    /// <summary>
    /// Starts watching for a just-loaded model to become paintable, then checks
    /// for sidecar maps. Call this once per imported model path.
    /// </summary>
    public void ArmForLoadedModel(string modelPath)
    {
        if (!searchBesideImportedModels)
        {
            return;
        }
        // Every call bumps the token, even one that is rejected below, so a coroutine from an
        // earlier arm always stops waiting and never checks.
        armToken++;
        if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
        {
            armedModelPath = "";
            lastDecision = "Not armed - the loaded model has no file on disk.";
            return;
        }

        EnsureSubscribed();
        armedModelPath = modelPath;
        // Cleared here because the flag is shared: a paint-ready event raised for the previous
        // model must not release the wait for this one.
        paintReadySeen = false;

        // Captures the token by value; the coroutine compares it against the field to learn that
        // it has been superseded.
        StartCoroutine(WaitThenCheck(armToken, modelPath));
    }

    void EnsureSubscribed()
    {
        if (subscribed || paintEngine == null)
        {
            return;
        }
        paintEngine.OnPaintReady += HandlePaintReady;
        subscribed = true;
    }

    void HandlePaintReady()
    {
        // A paint-ready event that arrives while nothing is armed is ignored, so it cannot release
        // a later wait early.
        if (!string.IsNullOrEmpty(armedModelPath))
        {
            paintReadySeen = true;
        }
    }

    /// <summary>
    /// Waits until the loaded model is paintable AND a few frames have passed,
    /// then checks. See <see cref="framesAfterPaintReady"/>.
    /// </summary>
    IEnumerator WaitThenCheck(int token, string modelPath)
    {
        // Real time, so a paused or scaled game clock cannot stretch the wait. The one-second
        // floor keeps a zero or negative setting from giving up on the first frame.
        float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, paintReadyTimeoutSeconds);
        // Three ways out: paint-ready was seen, a newer arm took over, or the deadline passed. The
        // checks below tell them apart.
        while (!paintReadySeen && token == armToken && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        // Tested before the paint-ready flag because a newer arm resets that flag to false, which
        // would otherwise be reported as a timeout.
        if (token != armToken)
        {
            yield break;
        }
        if (!paintReadySeen)
        {
            armedModelPath = "";
            lastDecision = "Gave up - the model never became paintable within " +
                Mathf.RoundToInt(paintReadyTimeoutSeconds) + " seconds.";
            Debug.Log("[ModelSidecarMaps] " + lastDecision + " " + modelPath);
            yield break;
        }

        // A zero or negative setting skips this delay entirely and checks on the frame the wait
        // ended.
        for (int i = 0; i < framesAfterPaintReady; i++)
        {
            yield return null;
        }

        // A newer load started while we waited; its own arm call owns the check.
        if (token != armToken)
        {
            yield break;
        }

        // Disarmed before checking, so a paint-ready event raised during the check does not set
        // the flag for nothing.
        armedModelPath = "";
        CheckNow(modelPath);
    }

    /// <summary>
    /// Looks for same-named maps beside <paramref name="modelPath"/> and hands
    /// what it finds to the folder importer.
    ///
    /// Every skip is written to the Console. Without that, "looked and found
    /// nothing" could not be told apart from "never looked".
    /// </summary>
    public int CheckNow(string modelPath)
    {
        lastModelPath = modelPath ?? "";
        lastMatchedFiles.Clear();

        // Missing references are looked up lazily, including inactive objects, so this public
        // entry point also works when it is called directly without arming first.
        if (folderImporter == null)
        {
            folderImporter = FindObjectOfType<MaterialFolderImporter>(true);
        }
        if (suffixMap == null)
        {
            suffixMap = FindObjectOfType<MegascansSuffixMap>(true);
        }
        if (capture == null)
        {
            capture = FindObjectOfType<ImportedPbrMapCapture>(true);
        }
        if (statusBar == null)
        {
            statusBar = FindObjectOfType<StatusBarController>(true);
        }

        if (folderImporter == null || suffixMap == null)
        {
            lastDecision = "Not wired - no MaterialFolderImporter or MegascansSuffixMap.";
            Debug.LogWarning("[ModelSidecarMaps] " + lastDecision);
            return 0;
        }
        // The suffix map is built before it is used by the map-suffix gate in the search.
        suffixMap.EnsureBuilt();

        // A model that brought its own maps needs nothing else. Checking this
        // matters: everything else in the model's folder is a candidate under
        // the name test.
        if (ModelBroughtOwnMaps())
        {
            lastDecision = "The model file carried its own maps; the folder was not searched.";
            Debug.Log("[ModelSidecarMaps] " + lastDecision + " " + modelPath);
            return 0;
        }

        // The list comes back either empty or holding at least one file with a recognised map
        // suffix, and sorted case-insensitively.
        List<string> sidecar = FindSidecarMaps(modelPath);
        if (sidecar.Count == 0)
        {
            lastDecision = "No maps named after the model were found beside it.";
            Debug.Log("[ModelSidecarMaps] " + lastDecision + " " + modelPath);
            return 0;
        }

        lastMatchedFiles.AddRange(sidecar);
        string directory = Path.GetDirectoryName(modelPath);
        string modelName = Path.GetFileNameWithoutExtension(modelPath);
        string modelFile = Path.GetFileName(modelPath);

        var sb = new StringBuilder();
        sb.Append("[ModelSidecarMaps] ").Append(modelFile)
          .Append(" named no textures; found ").Append(sidecar.Count).Append(" map(s) beside it by name:");
        for (int i = 0; i < sidecar.Count; i++)
        {
            sb.Append("\n  ").Append(Path.GetFileName(sidecar[i]));
        }
        Debug.Log(sb.ToString());

        if (statusBar != null)
        {
            statusBar.SetStatus($"Found {sidecar.Count} maps beside {modelFile} - applying them.");
        }

        folderImporter.ImportMapsBesideModel(directory, sidecar, modelName);
        lastDecision = "Handed " + sidecar.Count + " map(s) to the folder importer.";
        return sidecar.Count;
    }

    /// <summary>
    /// True if the model file carried texture slots that loaded. In that case
    /// the file is trusted and the folder is not searched.
    /// </summary>
    public bool ModelBroughtOwnMaps()
    {
        // With no capture component, or nothing captured, the model counts as bringing no maps and
        // the folder is searched.
        if (capture == null || capture.captured == null)
        {
            return false;
        }
        for (int i = 0; i < capture.captured.Count; i++)
        {
            ImportedPbrMapSet set = capture.captured[i];
            if (set == null)
            {
                continue;
            }
            // A single real map on any captured set is enough. Placeholder textures the importer
            // substitutes do not count.
            if (IsReal(set.baseColorMap) || IsReal(set.normalMap) || IsReal(set.roughnessMap) ||
                IsReal(set.metallicRoughnessMap) || IsReal(set.occlusionMap))
            {
                return true;
            }
        }
        return false;
    }

    static bool IsReal(Texture t)
    {
        return t != null && !NormalMapLayoutProbe.IsPlaceholder(t);
    }

    /// <summary>
    /// Finds the image files in <paramref name="modelPath"/>'s folder, and in
    /// each of its subfolders, that are named after the model.
    ///
    /// A file counts when its name extends one of the model's name keys, or when
    /// it carries one of the Megascans ids declared beside the model. If none of
    /// the counted files has a recognised map suffix, nothing is returned.
    /// </summary>
    public List<string> FindSidecarMaps(string modelPath)
    {
        var found = new List<string>();
        lastNameKeys.Clear();
        // Every early return below leaves the name keys cleared, so lastNameKeys never shows keys
        // from an earlier model.
        if (string.IsNullOrEmpty(modelPath))
        {
            return found;
        }

        string directory;
        // The path syntax can make GetDirectoryName throw; in that case the result is simply
        // "nothing found".
        try
        {
            directory = Path.GetDirectoryName(modelPath);
        }
        catch (Exception)
        {
            return found;
        }
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return found;
        }

        // Two independent ways to recognise a sidecar, and a file may match either.
        List<string> modelTokens = RawTokens(Path.GetFileNameWithoutExtension(modelPath));
        List<string> prefixKeys = PrefixKeysFor(modelTokens);
        // Ids come only from json files in the model's own folder, not from its subfolders,
        // although images are gathered from both.
        List<string> megascansIds = MegascansIdsFor(directory, modelTokens);

        lastNameKeys.AddRange(prefixKeys);
        // Recorded too, prefixed, so a log shows WHICH route matched a file.
        for (int i = 0; i < megascansIds.Count; i++)
        {
            lastNameKeys.Add("id:" + megascansIds[i]);
        }

        // With no usable key, every image would be a candidate for nothing, so the search stops
        // before touching the disk.
        if (prefixKeys.Count == 0 && megascansIds.Count == 0)
        {
            return found;
        }

        var candidates = new List<string>();
        AddImagesIn(directory, candidates);

        // Only one level of subfolders is searched. Deeper folders are never looked at.
        string[] subfolders;
        try
        {
            subfolders = Directory.GetDirectories(directory);
        }
        catch (Exception)
        {
            // An unreadable folder list still lets the images in the model's own folder through.
            subfolders = new string[0];
        }
        for (int i = 0; i < subfolders.Length; i++)
        {
            AddImagesIn(subfolders[i], candidates);
        }

        bool foundMap = false;
        for (int c = 0; c < candidates.Count; c++)
        {
            string file = candidates[c];
            List<string> fileTokens = RawTokens(Path.GetFileNameWithoutExtension(file));
            if (!NamedAfterModel(fileTokens, prefixKeys, megascansIds))
            {
                continue;
            }
            found.Add(file);

            // Only a recognised suffix may open the door. Once it is open, every
            // file carrying the name is kept.
            if (suffixMap != null && suffixMap.Match(file).matched)
            {
                foundMap = true;
            }
        }

        // Files that match only by name, without a single recognised suffix, are all dropped
        // together. This keeps an unrelated image that happens to share the prefix from being
        // applied on its own.
        if (!foundMap)
        {
            found.Clear();
        }
        // Sorted so the importer and the log see a stable order whatever order the file system
        // returned.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>
    /// True when a texture's filename names the same model the model file does.
    ///
    /// Either of two tests settles it:
    ///
    ///   * PREFIX: the file's joined words start with one of the model's name
    ///     keys and go on beyond it ("Bamboo_Stack_6K" + "_roughness").
    ///
    ///   * ID: one of the file's words is a Megascans id declared by a json
    ///     beside the model.
    /// </summary>
    bool NamedAfterModel(List<string> fileTokens, List<string> prefixKeys, List<string> idKeys)
    {
        // Words are joined with the separators removed, so "Bamboo-Stack 6K" and "bamboo_stack_6k"
        // give the same key "bamboostack6k".
        string fileKey = string.Concat(fileTokens.ToArray());

        for (int i = 0; i < prefixKeys.Count; i++)
        {
            string key = prefixKeys[i];
            // Strictly longer: an exact match is the model file itself, never a map.
            if (fileKey.Length <= key.Length)
            {
                continue;
            }
            if (fileKey.StartsWith(key, StringComparison.Ordinal))
            {
                return true;
            }
        }

        for (int i = 0; i < idKeys.Count; i++)
        {
            // The id test works on whole words, so an id that merely appears inside a longer word
            // does not match.
            if (fileTokens.Contains(idKeys[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Name prefixes that may vouch for a texture on the model's behalf. The
    /// first is the whole name. The second is the name with quality tails
    /// ("LOD0", "High") trimmed off.
    /// </summary>
    List<string> PrefixKeysFor(List<string> modelTokens)
    {
        var keys = new List<string>();
        if (modelTokens.Count == 0)
        {
            return keys;
        }

        // Whole name: "filename" + "_suffix" - the original, strictest form.
        AddKey(keys, string.Concat(modelTokens.ToArray()));

        // Same stem at a different quality: "filename" from "filename_high".
        int end = modelTokens.Count;
        // Stops at one word, so a name made only of tails such as "high_lod0" keeps its first word
        // and never trims down to an empty key. Example: "rock_wall_lod0" gives "rockwalllod0" and
        // then "rockwall".
        while (end > 1 && IsTailToken(modelTokens[end - 1]))
        {
            end--;
        }
        // The trimmed key is added only when at least one tail was actually removed.
        if (end < modelTokens.Count)
        {
            AddKey(keys, string.Concat(modelTokens.GetRange(0, end).ToArray()));
        }

        return keys;
    }

    void AddKey(List<string> keys, string key)
    {
        // Keys shorter than minNameKeyLength are dropped, so a short model name such as "box" may
        // yield no prefix key at all.
        if (string.IsNullOrEmpty(key) || key.Length < minNameKeyLength)
        {
            return;
        }
        // When the trimmed key is the same as one already present, it is not added a second time.
        if (!keys.Contains(key))
        {
            keys.Add(key);
        }
    }

    /// <summary>
    /// True for a word that only says which quality a model is. "high" is one;
    /// "bamboo" is not, and neither is a word that merely contains one.
    /// </summary>
    bool IsTailToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        for (int i = 0; i < qualityTails.Length; i++)
        {
            // Compared exactly against lower-case tails, which works because RawTokens has already
            // lower-cased every word. Tails entered with capitals would never match.
            if (token == qualityTails[i])
            {
                return true;
            }
        }
        // "LOD0", "LOD1" - Megascans' own spelling of a level of detail.
        if (!token.StartsWith("lod", StringComparison.Ordinal))
        {
            return false;
        }
        // A bare "lod" with no digits also counts as a tail, since this loop then has nothing to
        // reject.
        for (int i = 3; i < token.Length; i++)
        {
            if (!char.IsDigit(token[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The Megascans identifiers declared in <paramref name="folder"/> that also
    /// appear in the model's name. A declaration is a json file named by nothing
    /// but the id.
    /// </summary>
    List<string> MegascansIdsFor(string folder, List<string> modelTokens)
    {
        var ids = new List<string>();
        string[] files;
        try
        {
            files = Directory.GetFiles(folder, "*.json");
        }
        catch (Exception)
        {
            return ids;
        }

        for (int f = 0; f < files.Length; f++)
        {
            List<string> tokens = RawTokens(Path.GetFileNameWithoutExtension(files[f]));
            // A Megascans json is named by nothing but its id. Anything that says
            // more than the id is not one.
            if (tokens.Count != 1)
            {
                continue;
            }
            string token = tokens[0];
            // An id is kept only when the model's own name carries it as a word, so a json that
            // belongs to some other asset in the folder is ignored.
            if (token.Length >= minNameKeyLength && modelTokens.Contains(token) && !ids.Contains(token))
            {
                ids.Add(token);
            }
        }
        return ids;
    }

    static void AddImagesIn(string folder, List<string> into)
    {
        string[] files;
        try
        {
            // An unreadable folder adds nothing, and the scan carries on with the other folders.
            files = Directory.GetFiles(folder);
        }
        catch (Exception)
        {
            return;
        }
        for (int i = 0; i < files.Length; i++)
        {
            if (ImageFileExtensions.Matches(files[i]))
            {
                into.Add(files[i]);
            }
        }
    }

    /// <summary>
    /// Splits a file stem into lower-cased letter/digit words, e.g.
    /// "Bamboo_Stack_6K" -> "bamboo", "stack", "6k".
    /// </summary>
    public static List<string> RawTokens(string stem)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(stem))
        {
            return tokens;
        }
        var current = new StringBuilder();
        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];
            if (char.IsLetterOrDigit(c))
            {
                // ToLowerInvariant keeps the keys the same on every machine culture. Any character
                // that is not a letter or digit ends the current word, and runs of them produce no
                // empty words.
                current.Append(char.ToLowerInvariant(c));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Length = 0;
            }
        }
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }
        return tokens;
    }
}
