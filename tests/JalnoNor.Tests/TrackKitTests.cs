using UnityEngine;
using Xunit;

public class TrackKitTests
{
    [Fact]
    public void AKitTrackLaysItsCornerAndAccentPieces()
    {
        // The start installs the track pieces this way; the baker lays the kit through what it is handed.
        RibbonPathInstaller track = RibbonPathInstaller.Install(null, null, null, null, null, null, null, null, null, null);
        track.library.EnsureLoaded();
        var d = new RibbonPathData { brushName = "Weld Bead", kitCornerL = "Rivet Row", kitAccent = "Rivet Row", symmetry = false };
        // A zig-zag: one sharp dot in the middle, a smooth dot on each side of it.
        float[] x = { -0.35f, -0.18f, 0f, 0.18f, 0.35f }, y = { -0.2f, 0.2f, -0.2f, 0.2f, -0.2f };
        for (int i = 0; i < x.Length; i++) d.AddPoint(new Vector3(x[i], y[i], 0f), Vector3.back, i == 2);
        var root = new GameObject("kit track model").transform;

        Bounds reach;
        Assert.True(track.baker.ReachOf(d, RibbonPathCurve.Build(d, root, 0, false), root, out reach));
        Assert.Equal(3, track.baker.lastKitPieces);
        Object.DestroyImmediate(root.gameObject);
    }
}
