// The tutor endpoint's reply: a status word, the answer text, and why it could not be read if it could not.

using System;
using UnityEngine;

/// <summary>
/// A reply is { "status": "ok" | "off" | "rate" | "auth" | "resting" | ..., "answer": "..." }. Parse never
/// throws: an empty or malformed body leaves status empty and says why in parseError.
/// </summary>
public class TutorResponse
{
    public string status = "";
    public string answer = "";
    public string parseError = "";

    public bool Ok
    {
        get { return status == "ok" && !string.IsNullOrEmpty(answer); }
    }

    [Serializable]
    private class Body
    {
        public string status;
        public string answer;
    }

    public static TutorResponse Parse(string json)
    {
        var r = new TutorResponse();
        if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
        {
            r.parseError = "The reply was empty.";
            return r;
        }
        try
        {
            Body body = JsonUtility.FromJson<Body>(json);
            if (body == null)
            {
                r.parseError = "The reply was not a JSON object.";
                return r;
            }
            r.status = body.status ?? "";
            r.answer = body.answer ?? "";
            if (r.status == "ok" && r.answer.Length == 0) r.parseError = "The reply said ok but held no answer.";
        }
        catch (Exception ex)
        {
            r.parseError = "The reply could not be read: " + ex.Message;
        }
        return r;
    }
}
