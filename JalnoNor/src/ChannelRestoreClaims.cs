using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;

/// The set of per-submesh channel texture sets a project file is ABOUT TO RESTORE, so
/// the source-texture fill can leave them alone. Keyed by submesh index and channel token.
public class ChannelRestoreClaims : MonoBehaviour
{
    readonly HashSet<string> claims = new HashSet<string>();

    public bool HasAny { get { return claims.Count > 0; } }
    public int Count { get { return claims.Count; } }

    public void Clear() { claims.Clear(); }

    public void Claim(int submesh, PaintChannel ch) { claims.Add(Key(submesh, ch)); }

    public bool IsClaimed(int submesh, PaintChannel ch) { return claims.Contains(Key(submesh, ch)); }

    static string Key(int submesh, PaintChannel ch)
    {
        // Claims and lookups both build their keys through ChannelToken, so the same submesh and
        // channel always produce the same string.
        return submesh + "|" + ChannelLayerManager.ChannelToken(ch);
    }
}
