using UnityEngine;

/// <summary>
/// How long each stage of a long job took on this machine, as seconds per unit of work, kept
/// in PlayerPrefs per job and stage. A new timing is blended into the stored one (a moving
/// average weighted toward the newest run), so one odd run does not swing the next estimate.
/// </summary>
public static class TaskProgressHistory
{
    /// <summary>The share a new timing gets against the stored average.</summary>
    public const float NewWeight = 0.35f;

    static string Key(string job, string stage)
    {
        return "smp.taskprogress." + (job ?? "") + "." + (stage ?? "");
    }

    /// <summary>The stored rate, or fallback (known false) when this stage was never timed here.</summary>
    public static float SecondsPerUnit(string job, string stage, float fallback, out bool known)
    {
        string k = Key(job, stage);
        known = PlayerPrefs.HasKey(k);
        return known ? PlayerPrefs.GetFloat(k, fallback) : fallback;
    }

    public static void Record(string job, string stage, float secondsPerUnit)
    {
        if (float.IsNaN(secondsPerUnit) || float.IsInfinity(secondsPerUnit) || secondsPerUnit < 0f) return;
        string k = Key(job, stage);
        float v = PlayerPrefs.HasKey(k) ? Mathf.Lerp(PlayerPrefs.GetFloat(k, secondsPerUnit), secondsPerUnit, NewWeight) : secondsPerUnit;
        PlayerPrefs.SetFloat(k, v);
        PlayerPrefs.Save();
    }
}
