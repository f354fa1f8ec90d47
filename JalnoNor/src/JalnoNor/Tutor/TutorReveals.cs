// The Tutor's reveals: points the user at the controls an answer names.

using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>
    /// A passage's reveal names a feature registry entry. Reveal prepares the entry's panel and outlines its
    /// control (FeatureRevealHighlighter), as the search's reveal does; an entry with no control to outline
    /// (a dock tool) is run, which selects it.
    /// </summary>
    public class TutorReveals : MonoBehaviour
    {
        public FeatureRegistry registry;
        public FeatureRevealHighlighter revealer;

        public string lastReport = "";

        public bool Reveal(string featureName)
        {
            if (registry == null) registry = FindObjectOfType<FeatureRegistry>(true);
            if (revealer == null) revealer = FindObjectOfType<FeatureRevealHighlighter>(true);
            FeatureEntry entry = registry != null ? registry.entries.Find(e => e != null && e.displayName == featureName) : null;
            if (entry == null)
            {
                lastReport = "'" + featureName + "' is not a feature of this build.";
                return false;
            }
            if (!string.IsNullOrEmpty(entry.revealElement) && revealer != null)
            {
                if (entry.revealPrepare != null) entry.revealPrepare();
                revealer.RevealElement(entry.revealElement);
                lastReport = revealer.lastReport;
                return true;
            }
            if (entry.invoke == null)
            {
                lastReport = "'" + featureName + "' has no control to show.";
                return false;
            }
            entry.invoke();
            lastReport = "Ran '" + featureName + "'.";
            return true;
        }
    }
}
