/// A named gate: whether work that was started may go on, and why not.
public enum ViewportGateScope { ReviewStill, ReviewVideo, Menu, Assist, Both }

/// <summary>
/// Holds one gate's identity, fixed at construction, and its current state, which Clear, Set or
/// SetUnknown replace as a whole.
/// </summary>
public class ViewportGate {
    public string            code = "";
    public string            title = "";
    public ViewportGateScope scope = ViewportGateScope.Both;

    public string            detail = "";
    public bool              blocking;
    /// <summary>
    /// After Set or SetUnknown, blocking and unknown are never both true; Clear makes both false.
    /// </summary>
    public bool              unknown;

    public ViewportGate(string gateCode, string gateTitle, ViewportGateScope gateScope) {
        code = gateCode; title = gateTitle; scope = gateScope;
    }
    public void Clear() { blocking = false; unknown = false; detail = ""; }
    public void Set(bool isBlocking, string why) { blocking = isBlocking; unknown = false; detail = why; }
    /// <summary>
    /// An undetermined gate does not block.
    /// </summary>
    public void SetUnknown(string why) { blocking = false; unknown = true; detail = why; }
}
