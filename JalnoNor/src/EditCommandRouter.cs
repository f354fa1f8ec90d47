using System;
using System.Collections.Generic;

/// <summary>
/// Routes Edit > Copy and Paste to whichever tool has something to act on, before the image
/// clipboard gets them. Tools register under a key (registering the key again replaces it);
/// the first registered handler whose check passes wins.
/// </summary>
public static class EditCommandRouter
{
    private class Handler
    {
        public string key;
        public Func<bool> canCopy;
        public Action copy;
        public Func<bool> canPaste;
        public Action paste;
    }

    private static readonly List<Handler> handlers = new List<Handler>();

    public static void Register(string key, Func<bool> canCopy, Action copy, Func<bool> canPaste, Action paste)
    {
        handlers.RemoveAll(h => h.key == key);
        handlers.Add(new Handler { key = key, canCopy = canCopy, copy = copy, canPaste = canPaste, paste = paste });
    }

    /// <summary>True when some tool would take a paste now, so the image paste should stand aside.</summary>
    public static bool ClaimsPaste()
    {
        return Find(false) != null;
    }

    public static bool TryCopy()
    {
        Handler h = Find(true);
        if (h == null) return false;
        h.copy();
        return true;
    }

    public static bool TryPaste()
    {
        Handler h = Find(false);
        if (h == null) return false;
        h.paste();
        return true;
    }

    private static Handler Find(bool copy)
    {
        for (int i = 0; i < handlers.Count; i++)
        {
            Handler h = handlers[i];
            Func<bool> check = copy ? h.canCopy : h.canPaste;
            Action act = copy ? h.copy : h.paste;
            if (act != null && check != null && check()) return h;
        }
        return null;
    }
}
