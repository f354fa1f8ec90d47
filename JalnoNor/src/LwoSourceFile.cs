using UnityEngine;

/// <summary>
/// Kept on an imported LWO's root: the file it came from and its bytes, so an export can write
/// the painted maps back into the original rather than rebuild it.
/// </summary>
public class LwoSourceFile : MonoBehaviour
{
    public string path = "";
    public byte[] bytes;
}
