using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Notices when the loaded model's file is saved again on disk (edited in another program):
/// polls its write time and size every pollSeconds and raises OnFileChanged once the file has
/// been stable for a poll, so a half-written save is not reported.
/// </summary>
public class ModelFileWatcher : MonoBehaviour
{
    public ModelImporter modelImporter;
    public float pollSeconds = 1.5f;
    public bool watching = true;

    public event Action<string> OnFileChanged;

    string path = "";
    DateTime knownWrite;
    long knownSize;
    DateTime pendingWrite;
    long pendingSize = -1;
    float nextPoll;

    /// <summary>Starts watching a file from its current state (a new load calls this).</summary>
    public void Watch(string filePath)
    {
        path = filePath ?? "";
        pendingSize = -1;
        Read(out knownWrite, out knownSize);
    }

    bool Read(out DateTime write, out long size)
    {
        write = DateTime.MinValue;
        size = -1;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var info = new FileInfo(path);
            write = info.LastWriteTimeUtc;
            size = info.Length;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    void Update()
    {
        if (!watching || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + Mathf.Max(0.2f, pollSeconds);
        if (modelImporter != null && modelImporter.currentFilePath != path) Watch(modelImporter.currentFilePath);
        DateTime write;
        long size;
        if (!Read(out write, out size)) return;
        if (write == knownWrite && size == knownSize) { pendingSize = -1; return; }
        if (pendingSize == size && pendingWrite == write)
        {
            knownWrite = write;
            knownSize = size;
            pendingSize = -1;
            if (OnFileChanged != null) OnFileChanged(path);
            return;
        }
        pendingWrite = write;
        pendingSize = size;
    }
}
