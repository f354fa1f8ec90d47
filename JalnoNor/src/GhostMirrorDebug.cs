using UnityEngine;

/// <summary>
/// On-screen proof of hidden-side mirror painting: the brush and the reference projector report
/// how many hidden parts the mirrored point could reach and how many they actually painted.
/// </summary>
public class GhostMirrorDebug : MonoBehaviour
{
    public bool logToConsole;
    public int candidates;
    public int painted;
    public Vector3 mirrorPoint;
    public string info = "";
    public int reports;

    /// <summary>Keeps the latest report; it is logged when logToConsole is on.</summary>
    public void ReportGhostMirror(int hiddenCandidates, int paintedParts, Vector3 point, string detail)
    {
        candidates = hiddenCandidates;
        painted = paintedParts;
        mirrorPoint = point;
        info = detail ?? "";
        reports++;
        if (logToConsole)
            Debug.Log("[GhostMirror] candidates " + candidates + ", painted " + painted + " at " + point + " " + info);
    }

    void OnGUI()
    {
        if (reports == 0) return;
        GUI.Label(new Rect(10, 10, 520, 22), "Ghost mirror: " + painted + "/" + candidates + " hidden parts  " + info);
    }
}
