// The project's shared plumbing for web requests: GET requests with a timeout and the app's user agent, and plain-language failure text.
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Every online feature makes its requests through here, so they identify the app the same way
/// and report failures the same way.
/// </summary>
public static class OnlineHttp
{
    public const int DefaultTimeoutSeconds = 30;

    public static string UserAgent()
    {
        return "JalnoNor/" + Application.version + " (" + Application.platform + ")";
    }

    public static UnityWebRequest Get(string url)
    {
        return Get(url, DefaultTimeoutSeconds);
    }

    /// <summary>A GET with the user agent set; <paramref name="timeoutSeconds"/> of 0 or less means the default.</summary>
    public static UnityWebRequest Get(string url, int timeoutSeconds)
    {
        UnityWebRequest req = UnityWebRequest.Get(url);
        req.timeout = timeoutSeconds > 0 ? timeoutSeconds : DefaultTimeoutSeconds;
        req.SetRequestHeader("User-Agent", UserAgent());
        return req;
    }

    /// <summary>True when the request did not end in a 2xx answer (network error, HTTP error or still running).</summary>
    public static bool Failed(UnityWebRequest req)
    {
        if (req == null) return true;
        if (req.result != UnityWebRequest.Result.Success) return true;
        return req.responseCode < 200 || req.responseCode >= 300;
    }

    /// <summary>What went wrong, worded for the user, naming the site.</summary>
    public static string Describe(UnityWebRequest req, string site)
    {
        string where = string.IsNullOrEmpty(site) ? "the server" : site;
        if (req == null) return "No request was made to " + where + ".";
        switch (req.result)
        {
            case UnityWebRequest.Result.ConnectionError:
                return "Could not reach " + where + " (" + (req.error ?? "no connection") + "). Check the internet connection.";
            case UnityWebRequest.Result.ProtocolError:
                if (req.responseCode == 404) return where + " has no such item (HTTP 404).";
                if (req.responseCode == 429) return where + " asks to slow down (HTTP 429); try again in a minute.";
                if (req.responseCode >= 500) return where + " is having trouble (HTTP " + req.responseCode + "); try again later.";
                return where + " refused the request (HTTP " + req.responseCode + ").";
            case UnityWebRequest.Result.DataProcessingError:
                return "The answer from " + where + " could not be read (" + (req.error ?? "bad data") + ").";
            case UnityWebRequest.Result.InProgress:
                return "The request to " + where + " did not finish.";
            default:
                return req.responseCode >= 200 && req.responseCode < 300
                    ? "" : where + " answered HTTP " + req.responseCode + ".";
        }
    }
}
