/*
 * Describes an online asset source that builds a catalog request and parses its JSON into assets.
 * Where NeedsFileLookup is set, it then requests and parses the files of each returned asset.
 */
using System.Collections.Generic;
using UnityEngine.Networking;

public interface IOnlineProvider {
    string Name { get; }
    string SiteUrl { get; }
    bool NeedsFileLookup { get; }
    UnityWebRequest BuildCatalogRequest();
    List<OnlineAsset> ParseCatalog(string json, out string error);
    UnityWebRequest BuildFilesRequest(OnlineAsset asset);
    bool ParseFiles(OnlineAsset asset, string json, out string error);
}
