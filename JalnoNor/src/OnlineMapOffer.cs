using System.Collections.Generic;
using System.Globalization;
using JalnoNor.PBR;

/// <summary>One downloadable resolution of an online material: either a single archive or one address per map.</summary>
public class OnlineMapOffer
{
    /// <summary>
    /// One offer per resolution. An archive offer needs archiveUrl; a per-map offer needs at least
    /// one entry in mapUrls.
    /// </summary>
    public string resolution = "1K";
    public long totalBytes;
    public bool isArchive;
    public string archiveUrl = "";
    public Dictionary<PaintChannel, string> mapUrls;

    public bool IsUsable()
    {
        if (isArchive)
        {
            return !string.IsNullOrEmpty(archiveUrl);
        }
        return mapUrls != null && mapUrls.Count > 0;
    }

    public string SizeText()
    {
        if (totalBytes <= 0L)
        {
            return "size unknown";
        }
        // Binary megabytes with one decimal: 1572864 bytes shows as "1.5 MB". The invariant
        // culture keeps the point a point.
        return (totalBytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB";
    }
}
