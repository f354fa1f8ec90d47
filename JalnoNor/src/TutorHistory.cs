// The last few tutor questions and answers, sent along with a new question so it can refer back.

using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps up to maxTurns question/answer pairs, each clipped, and writes them out oldest first for the
/// request's history field.
/// </summary>
public class TutorHistory : MonoBehaviour
{
    public int maxTurns = 4;
    public int maxChars = 400;

    private readonly List<KeyValuePair<string, string>> turns = new List<KeyValuePair<string, string>>();

    public int Count
    {
        get { return turns.Count; }
    }

    public void Add(string question, string answer)
    {
        turns.Add(new KeyValuePair<string, string>(Clip(question, maxChars), Clip(answer, maxChars)));
        while (turns.Count > Mathf.Max(0, maxTurns)) turns.RemoveAt(0);
    }

    public void Clear()
    {
        turns.Clear();
    }

    public string Text()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < turns.Count; i++)
        {
            sb.Append("Q: ").Append(turns[i].Key).Append('\n');
            sb.Append("A: ").Append(turns[i].Value).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The text on one line, cut to at most max characters with "..." marking a cut.</summary>
    public static string Clip(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string line = text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (max <= 0) return "";
        if (line.Length <= max) return line;
        if (max <= 3) return line.Substring(0, max);
        return line.Substring(0, max - 3) + "...";
    }
}
