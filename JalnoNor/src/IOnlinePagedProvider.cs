/// <summary>
/// Describes a catalog fetched by page index, capped at MaxPages, with checks for whether more
/// pages follow.
/// </summary>
public interface IOnlinePagedProvider {
    string PageSeparator { get; }
    int MaxPages { get; }
    UnityEngine.Networking.UnityWebRequest BuildPageRequest(int pageIndex);
    bool HasMorePages(string pageBody);
    bool IsCompleteCatalog(string body);
}
