/// <summary>
/// One HTTP reply's status code, its body as text or bytes, and failure details.
/// </summary>
public class ComfyUiHttpResult
{
    public long code;
    public string text = "";
    public byte[] bytes;
    public bool failed;
    public bool unreachable;
    public string error = "";
}
