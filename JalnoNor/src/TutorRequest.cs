using System;
using System.Text;

/// <summary>
/// The JSON the tutor service is asked with: who asks (registration code and device id), the
/// app version, the question, a summary of the app's state, the recent conversation and when
/// (Unix milliseconds). Strings are escaped the way NanoBananaRequest escapes them.
/// </summary>
public static class TutorRequest
{
    public static string Body(string code, string deviceId, string version, string question, string state,
        string history, long nowMs)
    {
        var sb = new StringBuilder(256 + (question ?? "").Length + (state ?? "").Length + (history ?? "").Length);
        sb.Append('{');
        Field(sb, "code", code).Append(',');
        Field(sb, "device", deviceId).Append(',');
        Field(sb, "version", version).Append(',');
        Field(sb, "question", question).Append(',');
        Field(sb, "state", state).Append(',');
        Field(sb, "history", history).Append(',');
        sb.Append("\"ts\":").Append(nowMs);
        sb.Append('}');
        return sb.ToString();
    }

    static StringBuilder Field(StringBuilder sb, string name, string value)
    {
        return sb.Append('"').Append(name).Append("\":\"").Append(NanoBananaRequest.Escape(value)).Append('"');
    }

    /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
    public static long NowMs()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
