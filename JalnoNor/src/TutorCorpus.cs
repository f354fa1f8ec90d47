using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// One entry in the manual. The corpus is a JSON array of these; the text is what gets quoted
/// back to the model and shown to the user, <see cref="keywords" /> exists only to be matched
/// against.
/// </summary>
public class TutorChunk
{
    public string id = "";
    public string title = "";
    public string section = "";
    public string source = "";
    public string text = "";
    public string keywords = "";
    public string reveal = "";
}

/// <summary>
/// Loads the tutor's manual and picks the few passages a question needs.
///
/// Sending the whole manual as context with every question is too large, so the corpus is
/// only read for the passages that match.
///
/// Each query word scores by where it is found in a chunk (title, keywords, section, body),
/// and a chunk that contains every query word gets a bonus on top.
/// </summary>
public class TutorCorpus : MonoBehaviour
{
    public List<TutorChunk> chunks = new List<TutorChunk>();
    public string corpusVersion = "";
    public string loadNote = "Not loaded yet.";
    public bool loaded;

    public bool EnsureLoaded()
    {
        // Loading is attempted once; after a failure later calls return false without retrying the
        // file.
        if (loaded) return chunks.Count > 0;
        loaded = true;

        string path = TutorPaths.CorpusFilePath();
        string text;
        try
        {
            if (!File.Exists(path))
            {
                loadNote = "JalnoNor could not find its manual file, so the Tutor has nothing to read. Details: tutor_corpus.json";
                return false;
            }
            text = File.ReadAllText(path);
        }
        catch (Exception e)
        {
            loadNote = "JalnoNor could not read its manual file. Details: " + e.Message;
            return false;
        }
        return Parse(text);
    }

    /// <summary>
    /// Accepts either a bare array of chunks or an object with a `chunks` array, so the same
    /// file can carry a version stamp.
    /// </summary>
    public bool Parse(string text)
    {
        chunks.Clear();
        corpusVersion = "";
        JsonValue root = JsonValue.Parse(text);
        if (root == null)
        {
            loadNote = "JalnoNor could not read its manual file. Details: " + JsonValue.LastError;
            return false;
        }
        // A root object without a chunks member, or with a non-array one, is rejected as the wrong
        // shape.
        JsonValue arr = root.IsArray ? root : root.Member("chunks");
        if (arr == null || !arr.IsArray)
        {
            loadNote = "JalnoNor's manual file is not in the shape the Tutor expects.";
            return false;
        }
        if (root.IsObject) corpusVersion = root.Str("version", "");
        for (int i = 0; i < arr.Count; i++)
        {
            JsonValue it = arr.At(i);
            if (it == null || !it.IsObject) continue;
            TutorChunk c = new TutorChunk();
            c.id = it.Str("id", "");
            c.title = it.Str("title", "");
            c.section = it.Str("section", "");
            c.source = it.Str("source", "");
            c.text = it.Str("text", "");
            c.keywords = it.Str("keywords", "");
            c.reveal = it.Str("reveal", "");
            // Entries without text are skipped, since text is the only part quoted back.
            if (!string.IsNullOrEmpty(c.text)) chunks.Add(c);
        }
        if (chunks.Count == 0)
        {
            loadNote = "JalnoNor's manual file is empty.";
            return false;
        }
        loadNote = "Manual loaded: " + chunks.Count + " entries" + (string.IsNullOrEmpty(corpusVersion) ? "" : ", version " + corpusVersion) + ".";
        return true;
    }

    /// <summary>
    /// Content words from a question, stop words removed. If a query is nothing but stop
    /// words the full list is returned instead, so a one-word answer like "yes" still has
    /// something to match with.
    /// </summary>
    public List<string> QueryWords(string query)
    {
        var words = new List<string>();
        var all = new List<string>();
        if (string.IsNullOrEmpty(query)) return words;

        var cur = new StringBuilder();
        string low = query.ToLowerInvariant();
        // Runs one past the end with a space so the final word is flushed like any other.
        for (int i = 0; i <= low.Length; i++)
        {
            char ch = i < low.Length ? low[i] : ' ';
            // Only ASCII letters and digits build words; accented letters and punctuation act as
            // separators.
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
            {
                cur.Append(ch);
                continue;
            }
            if (cur.Length == 0) continue;
            string w = cur.ToString();
            cur.Length = 0;
            if (w.Length < 2) continue; // single letters match too much
            all.Add(w);
            if (IsStopWord(w)) continue;
            // Content words are de-duplicated, but the fallback list keeps repeats, which count
            // once each when scoring.
            if (!words.Contains(w)) words.Add(w);
        }
        return words.Count > 0 ? words : all;
    }

    /// <summary>
    /// Words that occur in most chunks and so score nothing, or occur in the question
    /// without the question being about them. Short answers ("where is the logo?") are
    /// exactly where these crowd out the one word that matters.
    /// </summary>
    public static bool IsStopWord(string w)
    {
        switch (w)
        {
            case "the": case "an": case "is": case "are": case "was": case "were":
            case "be": case "been": case "am": case "of": case "to": case "in": case "on": case "at":
            case "for": case "and": case "or": case "but": case "if": case "then": case "it":
            case "its": case "this": case "that": case "these": case "those": case "my":
            case "me": case "you": case "your": case "yours": case "we": case "our":
            case "they": case "them": case "their": case "there": case "here":
            case "with": case "from": case "by": case "as": case "how": case "what":
            case "why": case "where": case "when": case "which": case "who": case "do":
            case "does": case "did": case "can": case "could": case "will": case "would":
            case "should": case "have": case "has": case "had": case "get": case "got":
            case "make": case "want": case "need": case "use": case "using":
            case "into": case "onto": case "out": case "up": case "down": case "please":
            case "just": case "very": case "really": case "about": case "again": case "still":
            case "also": case "than": case "so": case "no": case "not": case "yes": case "any":
            case "some": case "all": case "jalnonor":
                return true;
        }
        return false;
    }

    /// <summary>
    /// Best first. Ties keep corpus order. Chunks that score nothing are left out.
    /// </summary>
    public List<TutorChunk> Search(string question, int maxResults)
    {
        var hits = new List<TutorChunk>();
        if (!EnsureLoaded()) return hits;
        List<string> words = QueryWords(question);
        if (words.Count == 0) return hits;

        var scores = new List<int>();
        for (int i = 0; i < chunks.Count; i++)
        {
            int s = ScoreChunk(chunks[i], words);
            if (s <= 0) continue;
            // Insertion sort: walks back only past strictly lower scores, so equal scores stay in
            // corpus order.
            int at = hits.Count;
            while (at > 0 && scores[at - 1] < s) at--;
            hits.Insert(at, chunks[i]);
            scores.Insert(at, s);
        }
        // Zero or negative maxResults returns every scoring chunk.
        if (maxResults > 0 && hits.Count > maxResults)
            hits.RemoveRange(maxResults, hits.Count - maxResults);
        return hits;
    }

    /// <summary>
    /// Title outranks keywords outranks section outranks body. A chunk that misses every
    /// query word scores nothing, so a sentence with no overlap with the manual produces an
    /// empty list, not a random chunk. On top of that, a chunk containing every query word
    /// rather than just one of them scores higher - "where is the logo" has to prefer the one
    /// chunk that is about the logo and where it is over any chunk that mentions either word
    /// in passing.
    /// </summary>
    public int ScoreChunk(TutorChunk c, List<string> words)
    {
        if (c == null) return 0;
        string t = c.title ?? "";     t = t.ToLowerInvariant();
        string k = c.keywords ?? "";  k = k.ToLowerInvariant();
        string s = c.section ?? "";   s = s.ToLowerInvariant();
        string b = c.text ?? "";      b = b.ToLowerInvariant();

        int v = 0, cov = 0;
        for (int i = 0; i < words.Count; i++)
        {
            string w = words[i];
            int p;
            // Each word takes only its best placement; example: "logo" starting the title scores 5
            // even if it is also in the body.
            if (t.StartsWith(w, System.StringComparison.Ordinal)) p = 5;
            else if (t.Contains(w)) p = 4;
            else if (k.Contains(w)) p = 3;
            else if (s.Contains(w)) p = 2;
            else if (b.Contains(w)) p = 1;
            else p = 0;
            if (p > 0) cov++;
            v += p;
        }
        if (cov == 0) return 0;
        // Example: two words, one in a title start and one only in the body, give 5 + 1 + 3 = 9.
        if (cov == words.Count) v += 3;
        return v;
    }

    public TutorChunk ById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < chunks.Count; i++)
            if (chunks[i].id == id) return chunks[i];
        return null;
    }
}
