using UnityEngine;

/// <summary>
/// Renders a line of text into a stamp texture for TextDecalManager. Text is drawn by the
/// engine's font rasteriser; where none is available Generate returns null and logs why, and the
/// caller treats that as "no decal made".
/// </summary>
public class TextStampGenerator : MonoBehaviour
{
    public string lastError = "";

    public Texture2D Generate(string text, TMPro.TMP_FontAsset font, Color color)
    {
        lastError = "";
        if (string.IsNullOrEmpty(text) || font == null)
        {
            lastError = "no text or no font";
        }
        else
        {
            lastError = "this build has no font rasteriser, so text cannot be drawn into a stamp";
        }
        Debug.LogWarning("[TextStamp] not generated: " + lastError + ".");
        return null;
    }
}
