using System;
using System.Globalization;
using System.Text;

/// <summary>
/// Pulls the returned image out of the service's reply.
///
/// The picture sits on a "data" field, but "data" is not unique in the reply.
/// The image is always the LONG base64 one by far, so only values above
/// MinImageChars count.
/// </summary>
public static class NanoBananaResponse
{
    /// <summary>
    /// Real images are always well above this; anything shorter is noise we must not grab.
    /// </summary>
    public const int MinImageChars = 256;

    /// <summary>
    /// The base64 image, or empty string when the JSON has no usable image.
    /// Callers must not treat a non-empty string as proof the bytes decode.
    /// </summary>
    public static string ExtractBase64Image(string json)
    {
        if (string.IsNullOrEmpty(json)) return "";

        // Prefer the first long "data" value that follows an outputImage key.
        int searchFrom = IndexOfAny(json, 0, "\"outputImage\"", "\"output_image\"");
        while (searchFrom >= 0)
        {
            int dataKey = json.IndexOf("\"data\"", searchFrom, StringComparison.Ordinal);
            if (dataKey < 0) break;
            string value = ReadStringValueAfterKey(json, dataKey);
            // Strictly longer than MinImageChars, so exactly 256 characters is rejected.
            if (value.Length > MinImageChars) return value;
            // Skips past this "data" key and looks for the next image key after it.
            searchFrom = IndexOfAny(json, dataKey + 6, "\"outputImage\"", "\"output_image\"");
        }

        // Backup: take the last long "data" anywhere.
        return LastLongDataValue(json);
    }

    /// <summary>
    /// Last "data" key whose string value is long enough to be a base64 image.
    /// </summary>
    static string LastLongDataValue(string json)
    {
        string best = "";
        for (int dataKey = json.IndexOf("\"data\"", StringComparison.Ordinal);
             dataKey >= 0;
             dataKey = json.IndexOf("\"data\"", dataKey + 6, StringComparison.Ordinal))
        {
            string value = ReadStringValueAfterKey(json, dataKey);
            if (value.Length > MinImageChars) best = value;
        }
        return best;
    }

    /// <summary>Earliest match of either key, or -1.</summary>
    static int IndexOfAny(string s, int from, string a, string b)
    {
        // A start at or past the end gives -1 and ends the caller's loop.
        if (from < 0 || from >= s.Length) return -1;
        int ia = s.IndexOf(a, from, StringComparison.Ordinal);
        int ib = s.IndexOf(b, from, StringComparison.Ordinal);
        if (ia < 0) return ib;
        if (ib < 0) return ia;
        return Mathf_Min(ia, ib);
    }

    static int Mathf_Min(int a, int b)
    {
        return a < b ? a : b;
    }

    /// <summary>
    /// Human-readable reason when there is no image: API error text, a
    /// blockReason, or finishReason. Never returns the raw image data.
    /// </summary>
    public static string FailureReason(string json)
    {
        if (string.IsNullOrEmpty(json)) return "The image service sent nothing back.";

        string blockReason = ValueOfKey(json, "blockReason");
        if (blockReason.Length > 0)
            return "The image service declined this request (" + blockReason + "). Try a different prompt, or aim the square somewhere else.";

        string finishReason = ValueOfKey(json, "finishReason");
        // STOP is the normal finish, so only other reasons count as an early stop.
        if (finishReason.Length > 0 && finishReason != "STOP")
            return "The image service stopped early (" + finishReason + ") and sent no image back.";

        string finishSnake = ValueOfKey(json, "finish_reason");
        if (finishSnake.Length > 0 && finishSnake != "STOP" && finishSnake != "stop")
            return "The image service stopped early (" + finishSnake + ") and sent no image back.";

        // The first "message" anywhere in the text is taken; error text is checked last, after
        // block and finish reasons.
        string apiMessage = ValueOfKey(json, "message");
        if (apiMessage.Length > 0) return "The image service answered: " + apiMessage;

        return "The image service answered, but with no image in it.";
    }

    /// <summary>
    /// Value of the first JSON string for "key". Lenient about the colon:
    /// "message":"x" and "message" : "x" both work.
    /// </summary>
    static string ValueOfKey(string json, string key)
    {
        string token = "\"" + key + "\"";
        int at = json.IndexOf(token, StringComparison.Ordinal);
        if (at < 0) return "";
        return ReadStringValueAfterKey(json, at);
    }

    /// <summary>
    /// Reads the JSON string that follows <paramref name="keyStart"/>, which
    /// must point at a '"' opening a key: skips the closing quote of the key,
    /// the colon and any spaces, then consumes one string value.
    /// Empty string if there is no value where expected (object/array/null/number).
    /// </summary>
    static string ReadStringValueAfterKey(string json, int keyStart)
    {
        // Finds the first colon after the key; it assumes the key itself has no colon.
        int colon = json.IndexOf(':', keyStart);
        if (colon < 0) return "";
        int i = colon + 1;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        // A non-string value such as a number, null, object or array gives empty.
        if (i >= json.Length || json[i] != '"') return "";
        i++;

        StringBuilder sb = new StringBuilder(MinImageChars);
        while (i < json.Length)
        {
            char c = json[i];
            if (c == '\\')
            {
                i++;
                // A trailing backslash at the end of the text stops the read and keeps what was
                // gathered.
                if (i >= json.Length) break;
                char esc = json[i];
                if (esc == 'n') sb.Append('\n');
                else if (esc == 'r') sb.Append('\r');
                else if (esc == 't') sb.Append('\t');
                else if (esc == 'b') sb.Append('\b');
                else if (esc == 'f') sb.Append('\f');
                else if (esc == 'u' && i + 4 < json.Length)
                {
                    if (int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out int cp))
                        sb.Append((char)cp);
                    i += 4;
                }
                else sb.Append(esc); // \" \\ \/ and anything unknown
                i++;
            }
            else if (c == '"') break;
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }
}
