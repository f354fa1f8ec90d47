// Stand-in for the XDPaint package's trackers (XDPaint package, not available here): makes and releases the full layer snapshots of the undo history and reports them to the product's hooks.
using UnityEngine;

namespace XDPaint.Trackers
{
    public static class SnapshotTracker
    {
        public static RenderTexture Create(RenderTexture source, string name)
        {
            var snapshot = new RenderTexture(source.width, source.height, 0, source.format);
            snapshot.name = name;
            snapshot.Create();
            Graphics.CopyTexture(source, snapshot);
            JalnoNorHooks.FullSnapshotCreated?.Invoke(snapshot);
            return snapshot;
        }

        public static void Release(RenderTexture snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            JalnoNorHooks.FullSnapshotReleased?.Invoke(snapshot);
            snapshot.Release();
            Object.Destroy(snapshot);
        }
    }
}
