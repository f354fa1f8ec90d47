// One map a Smart Delete stroke painted into: its paint manager, channel, layer texture and a copy of what was there.

using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// The layer texture to write the fill into, and sourceCopy, a temporary snapshot of the texture the fill
/// samples from ("layer" or "visible", as sourceName says). Release returns the snapshot.
/// </summary>
public class SmartDeleteTarget
{
    public PaintManager pm;
    public PaintChannel channel;
    public RenderTexture target;
    public RenderTexture sourceCopy;
    public string sourceName = "";

    public void Release()
    {
        if (sourceCopy != null)
        {
            RenderTexture.ReleaseTemporary(sourceCopy);
            sourceCopy = null;
        }
        target = null;
        pm = null;
    }
}
