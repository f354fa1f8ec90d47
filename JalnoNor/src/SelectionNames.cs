using UnityEngine;

/// <summary>
/// Names for selections - funny single words drawn at random, avoiding the words
/// that live selections are already using.
///
/// Uniqueness is checked against the LIVE names in the store rather than a history,
/// so deleting a selection frees its word for the next prompt - otherwise a long
/// session would quietly run out of it.
/// </summary>
public class SelectionNames : MonoBehaviour
{
    public string[] words = new string[]
    {
        "Incredible", "Amazing", "Astounding", "Stupendous", "Marvelous",
        "Fabulous", "Phenomenal", "Wondrous", "Remarkable", "Prodigious",
        "Staggering", "Sensational", "Tremendous", "Spectacular", "Unbelievable",
        "Magnificent", "Extraordinary", "Breathtaking", "Astonishing", "Stunning",
        "Awesome", "Fantastic", "Superb", "Miraculous", "Mindblowing",
        "Outstanding", "Formidable", "Epic", "Legendary", "Glorious"
    };

    /// <summary>
    /// A word no live selection is already using, drawn at random. Falls back to
    /// "Amazing 2", "Amazing 3" ... when twelve draws in a row all hit words in use.
    /// </summary>
    public string PickName(SelectionStore store)
    {
        // Random probing - cheap and unbiased while the list is mostly free.
        for (int tries = 0; tries < 12; tries++)
        {
            // Random.Range with integers excludes the maximum, so every index in the words array
            // can be drawn.
            string w = words[Random.Range(0, words.Length)];
            if (!InUse(store, w)) return w;
        }

        // The fallback suffix runs from 2 to 99, and it is never checked against names in use, so
        // a duplicate name is possible.
        return words[Random.Range(0, words.Length)] + " " + Random.Range(2, 100);
    }

    static bool InUse(SelectionStore store, string w)
    {
        // With no store, every word counts as free.
        if (store == null) return false;
        for (int i = 0; i < store.items.Count; i++)
            if (store.items[i] != null && store.items[i].name == w) return true;
        return false;
    }
}
