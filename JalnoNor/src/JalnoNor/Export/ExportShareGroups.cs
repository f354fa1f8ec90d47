using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace JalnoNor.Export
{
    /// <summary>
    /// Which submeshes share one set of exported texture files.
    ///
    /// FORMAT - one character per submesh, positional: 'A'..'Z' is a share group letter,
    /// '-' is no group. A letter is a group, not a surface: every visible surface carrying
    /// the same letter shares one set of files. A group needs two or more visible members;
    /// a lone member keeps files of its own.
    /// </summary>
    public class ExportShareGroups : MonoBehaviour
    {
        /// <summary>Prefix of a share group's file subgroup, e.g. "_MapB".</summary>
        public const string GroupSubPrefix = "_Map";

        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;

        /// <summary>The model these letters were recorded for. Checked before every use.</summary>
        public GameObject boundModel;

        /// <summary>The letter per submesh for this model. Index = submesh.</summary>
        public int[] letterOf = new int[0];

        /// <summary>The name of the model these letters belong to.</summary>
        public string boundModelName = "";

        /// <summary>Log every change.</summary>
        public bool logChanges = true;

        /// <summary>
        /// Record the letters for the model now displayed. `letters` is indexed by submesh.
        /// </summary>
        public void Record(GameObject model, int[] letters)
        {
            // Null, missing or empty letters forget any earlier recording rather than keep letters
            // bound to another model.
            if (model == null || letters == null || letters.Length == 0) { Clear(); return; }

            // The array is cloned so later changes by the caller cannot alter the recorded
            // letters.
            letterOf = (int[])letters.Clone();
            // A negative letter is stored as unset.
            for (int i = 0; i < letterOf.Length; i++)
                if (letterOf[i] < 0) letterOf[i] = 0;
            // The model reference is kept because HasLetters compares by object, not by name; a
            // reloaded model with the same name still counts as different.
            boundModel = model;
            boundModelName = model.name;
            if (logChanges) Debug.Log("[ExportShareGroups] " + boundModelName + ": " + ToText(letterOf));
        }

        public void RecordText(GameObject model, string text)
        {
            // FromText returns null for empty text or any character outside '-' and 'A'..'Z', e.g.
            // "AB-a" gives null and clears.
            int[] parsed = FromText(text);
            if (parsed == null) { Clear(); return; }
            Record(model, parsed);
        }

        public void Clear()
        {
            letterOf = new int[0];
            boundModel = null;
            boundModelName = "";
        }

        /// <summary>
        /// Do we actually know share letters for the CURRENT model?
        ///
        /// False when nothing has been recorded, when the letters were recorded for a model
        /// that is no longer the current one, or when the submesh count no longer matches.
        /// </summary>
        public bool HasLetters()
        {
            if (boundModel == null || letterOf.Length == 0) return false;
            GameObject model = CurrentModel();
            // Letters recorded for one model are never applied to another, even if the submesh
            // counts match.
            if (model == null || model != boundModel) return false;
            if (paintEngine == null) return false;
            // A changed submesh count makes every position ambiguous, so all letters are ignored
            // rather than partly reused.
            return paintEngine.GetSubmeshCount() == letterOf.Length;
        }

        /// <summary>
        /// The letters as text, via the same writer the project save uses (ToText).
        /// Empty unless HasLetters.
        /// </summary>
        public string ToTextForCurrent()
        {
            if (!HasLetters()) return "";
            return ToText(letterOf);
        }

        // -- format ----------------------------------------------------------

        /// <summary>
        /// One character per submesh: 'A'.. for a share group letter, '-' for no group.
        /// </summary>
        public static string ToText(int[] letters)
        {
            if (letters == null) return "";
            StringBuilder sb = new StringBuilder(letters.Length);
            for (int i = 0; i < letters.Length; i++)
                sb.Append(letters[i] > 0 ? (char)('A' + letters[i] - 1) : '-');
            return sb.ToString();
        }

        /// <summary>
        /// Parse the form ToText writes; null = not recognised. Malformed text never
        /// defaults to a share group.
        /// </summary>
        public static int[] FromText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int[] parsed = new int[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Parsing mirrors ToText: 'A' gives 1 and 'C' gives 3, so "A-C" parses to {1, 0,
                // 3}.
                if (c == '-') parsed[i] = 0;
                else if (c >= 'A' && c <= 'Z') parsed[i] = c - 'A' + 1;
                else return null;
            }
            return parsed;
        }

        // -- the maths -------------------------------------------------------

        /// <summary>Submesh indices that are actually on screen.</summary>
        public List<int> VisibleSubmeshes()
        {
            List<int> visible = new List<int>();
            // Without an active paint session no surface counts, so every group question below
            // answers "no groups".
            if (paintEngine == null || !paintEngine.isPainting) return visible;
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                // A hidden submesh is off screen, so it must not earn a set of files.
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;

                // Only submeshes with something to paint and export count.
                XDPaint.PaintManager paint = paintEngine.GetPaintManagerByIndex(i);
                // A submesh lacking a paint manager, target object or mesh has nothing to write,
                // so it cannot join or complete a group.
                if (paint == null || paint.ObjectForPainting == null || PaintEngine.GetPaintManagerMesh(paint) == null) continue;

                visible.Add(i);
            }
            return visible;
        }

        /// <summary>
        /// The letter of one submesh. Without letters for the current model every surface
        /// counts as letter 1; out of range is unset.
        /// </summary>
        public int LetterOf(int positional)
        {
            // With no valid letters every surface shares letter 1, so all visible surfaces form
            // one group when there are two or more.
            if (!HasLetters()) return 1;
            // An index beyond the recorded letters reads as unset instead of throwing.
            if (positional < 0 || positional >= letterOf.Length) return 0;
            return letterOf[positional];
        }

        /// <summary>Visible submeshes carrying this letter, in submesh order.</summary>
        public List<int> Members(int letter)
        {
            List<int> members = new List<int>();
            // Letter 0 means no group and never has members.
            if (letter <= 0) return members;
            List<int> visible = VisibleSubmeshes();
            for (int i = 0; i < visible.Count; i++)
                if (LetterOf(visible[i]) == letter) members.Add(visible[i]);
            return members;
        }

        /// <summary>
        /// The letters that are ACTUALLY a share group: two or more visible members.
        /// Ordered by letter, so the groups come out in the same order every export.
        /// </summary>
        public List<int> GroupLetters()
        {
            List<int> groups = new List<int>();
            Dictionary<int, int> counts = CountVisible();
            List<int> letters = new List<int>(counts.Keys);
            // Dictionary key order is not guaranteed, so letters are sorted to keep file subgroups
            // in the same order on every export.
            letters.Sort();
            for (int i = 0; i < letters.Count; i++)
                if (letters[i] > 0 && counts[letters[i]] >= 2) groups.Add(letters[i]);
            return groups;
        }

        /// <summary>
        /// 0 when this submesh is written with its OWN file set, including a letter whose
        /// group has fewer than two visible members.
        /// </summary>
        public int GroupOf(int positional)
        {
            int letter = LetterOf(positional);
            if (letter <= 0) return 0;
            List<int> members = Members(letter);
            // Example: letters "AAB-" with all four visible give A to submeshes 0 and 1, while 2
            // (lone B) and 3 get 0 and keep their own files.
            return members.Count >= 2 && members.Contains(positional) ? letter : 0;
        }

        /// <summary>Visible submeshes that are NOT in any share group - they keep files of their own.</summary>
        public List<int> OwnSubmeshes()
        {
            List<int> own = new List<int>();
            List<int> visible = VisibleSubmeshes();
            List<int> groups = GroupLetters();
            for (int i = 0; i < visible.Count; i++)
                if (!groups.Contains(LetterOf(visible[i]))) own.Add(visible[i]);
            return own;
        }

        /// <summary>True when at least one visible share group has 2+ members.</summary>
        public bool AnyGroup() { return GroupLetters().Count > 0; }

        /// <summary>
        /// True when a single share group covers every visible submesh, with no surface
        /// keeping files of its own.
        /// </summary>
        public bool SingleWholeGroup()
        {
            List<int> groups = GroupLetters();
            if (groups.Count != 1) return false;
            // One group alone is not enough; a surface with its own files beside it still needs
            // suffixed names.
            return OwnSubmeshes().Count == 0;
        }

        /// <summary>
        /// The file subgroup for one share group: "_MapB". Empty when the group covers the
        /// whole model, so the set is named without a suffix.
        /// </summary>
        public string GroupSub(int letter)
        {
            // A group covering the whole model writes unsuffixed names; otherwise letter 2 gives
            // "_MapB".
            if (letter <= 0 || SingleWholeGroup()) return "";
            return GroupSubPrefix + Letter(letter);
        }

        /// <summary>The letter a group is: A, B, C. "Own" for unset.</summary>
        public static string Letter(int letter)
        {
            return letter > 0 ? ((char)('A' + letter - 1)).ToString() : "Own";
        }

        /// <summary>The one sentence the person sees - the UI, the console, the load
        /// message.</summary>
        public string Describe()
        {
            List<int> groups = GroupLetters();
            if (groups.Count == 0)
                return HasLetters()
                    ? "The UV rebuild gave every surface its own map - nothing to share."
                    : "Fewer than 2 visible surfaces - nothing to share.";

            if (SingleWholeGroup())
                return "One set of files, no _1 _2 _3. Every surface's material points at it.";

            List<string> groupNames = new List<string>();
            for (int g = 0; g < groups.Count; g++)
                groupNames.Add(Names(Members(groups[g])) + " share " + GroupSubPrefix.TrimStart('_') + Letter(groups[g]));
            string message = string.Join("; ", groupNames.ToArray());

            List<int> own = OwnSubmeshes();
            if (own.Count > 0) message += "; own sets: " + Names(own);
            return message + ".";
        }

        string Names(List<int> positionals)
        {
            List<string> names = new List<string>(positionals.Count);
            for (int i = 0; i < positionals.Count; i++)
                names.Add(paintEngine != null
                    ? paintEngine.GetSubmeshDisplayName(positionals[i])
                    : "Mesh " + (positionals[i] + 1));
            return string.Join(", ", names.ToArray());
        }

        Dictionary<int, int> CountVisible()
        {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            List<int> visible = VisibleSubmeshes();
            for (int i = 0; i < visible.Count; i++)
            {
                int letter = LetterOf(visible[i]);
                int current;
                // A missing key leaves current at 0, so the first sighting stores 1.
                counts.TryGetValue(letter, out current);
                counts[letter] = current + 1;
            }
            return counts;
        }

        GameObject CurrentModel()
        {
            return appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
        }
    }
}
