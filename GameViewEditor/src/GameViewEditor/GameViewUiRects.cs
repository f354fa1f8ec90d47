using System.Collections.Generic;
using UnityEngine;

namespace GameViewEditor
{
    /// <summary>
    /// Registered GUI rectangles (screen space, y-down) for panels that must
    /// swallow editor clicks. A rectangle only counts while it has been
    /// re-registered within the last two frames.
    /// </summary>
    public static class GameViewUiRects
    {
        /// <summary>
        /// Keyed by owner so each panel re-registering replaces its earlier rectangle instead of
        /// adding another.
        /// </summary>
        public static readonly Dictionary<Object, Rect> rects = new Dictionary<Object, Rect>();
        public static readonly Dictionary<Object, int> frames = new Dictionary<Object, int>();

        public static void Register(Object owner, Rect guiRect)
        {
            if (owner == null) return;
            rects[owner] = guiRect;
            frames[owner] = Time.frameCount;
        }

        public static bool ContainsMouse(Vector2 mouse)
        {
            // Mouse input is y-up from the bottom, but the registered rects are GUI y-down, so y
            // is flipped with the screen height.
            var screen = new Vector2(mouse.x, Screen.height - mouse.y);
            int frame = Time.frameCount;
            foreach (var kv in rects)
            {
                // Destroyed Unity objects compare equal to null, so their stale entries are
                // skipped.
                if (kv.Key == null) continue;
                if (!frames.TryGetValue(kv.Key, out int f)) continue;
                // Rectangles older than two frames are skipped but never removed from the
                // dictionaries.
                if (frame - f > 2) continue;
                if (kv.Value.Contains(screen)) return true;
            }
            return false;
        }
    }
}
