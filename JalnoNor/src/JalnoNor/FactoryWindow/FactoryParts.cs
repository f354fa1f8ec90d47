using System.Collections.Generic;
using XDPaint;

namespace JalnoNor.FactoryWindow
{
    // The "do it to the parts" convention, shared by every Factory window.
    //
    // Collect walks PaintEngine.activePaintManagers: hidden positional pieces are
    // skipped (the hide state names managers by activePaintManagers index, which is
    // handed back alongside each manager), paint-blocked pieces are excluded and
    // counted, and dead or uninitialised pieces are skipped silently.
    public static class FactoryParts
    {
        public static void Collect(PaintEngine pe, LayerManager lm, List<PaintManager> pms, List<int> pmPos, out int lockedSkipped)
        {
            lockedSkipped = 0;
            pms.Clear();
            pmPos.Clear();
            if (pe == null) return;
            // The index i is the positional id the hide state uses, which is why it is recorded in
            // pmPos, not a count of the kept managers.
            for (var i = 0; i < pe.activePaintManagers.Count; i++)
            {
                var pm = pe.activePaintManagers[i];
                // Dead or uninitialised managers are skipped without being counted as locked.
                if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
                // Hidden parts are dropped before the lock check, so a hidden locked part never
                // adds to lockedSkipped.
                if (lm != null && lm.IsPositionalSubmeshHidden(i)) continue;
                // Only visible locked parts count, which lets NoneMessage tell "all locked" apart
                // from "none visible".
                if (pe.IsSubmeshPaintBlocked(pm)) { lockedSkipped++; continue; }
                pms.Add(pm);
                pmPos.Add(i);
            }
        }

        // The uniform failure message when nothing could be grown on. lockedSkipped
        // names the cause when visible parts were there but locked, else the plain
        // case (no paintable part visible).
        public static string NoneMessage(string what, int lockedSkipped)
        {
            // A null or empty `what` gives "grow on it" rather than a doubled space.
            var pre = string.IsNullOrEmpty(what) ? "" : what + " ";
            if (lockedSkipped > 0)
                return "Every visible part is locked - unlock a part in Meshes to grow " + pre + "on it.";
            return "No visible paintable parts to grow " + pre + "on.";
        }
    }
}
