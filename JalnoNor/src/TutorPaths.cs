using System.IO;
using UnityEngine;

/// <summary>Where the Tutor's files are: the manual corpus ships with the program, in StreamingAssets.</summary>
public static class TutorPaths
{
    public const string CorpusFileName = "tutor_corpus.json";

    public static string CorpusFilePath()
    {
        return Path.Combine(Application.streamingAssetsPath, CorpusFileName);
    }
}
