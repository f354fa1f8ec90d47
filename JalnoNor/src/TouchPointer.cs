using UnityEngine;
using UnityEngine.InputSystem;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

/// <summary>
/// The touch model: direct fingers navigate (one finger, or the centre and spread of two),
/// while a one-contact indirect touch is the stylus that paints. Contacts are read once a
/// frame, from the injected arrays while injectTouches is on (the self test), else from the
/// touchscreen; deltas compare this frame's contacts with the same ids last frame.
/// </summary>
public static class TouchPointer
{
    public const int MaxTouches = 10;

    /// <summary>Touch input is on (mobile platforms by default).</summary>
    public static bool useTouch = Application.isMobilePlatform;
    /// <summary>Read the injected* arrays instead of the device.</summary>
    public static bool injectTouches;
    public static int injectedCount;
    public static int[] injectedIds = new int[MaxTouches];
    public static Vector2[] injectedPositions = new Vector2[MaxTouches];
    public static TouchPhase[] injectedPhases = new TouchPhase[MaxTouches];
    public static bool[] injectedIndirect = new bool[MaxTouches];
    /// <summary>How often a one-finger contact was joined by more fingers.</summary>
    public static int multiFingerCancels;

    struct Contact
    {
        public int id;
        public Vector2 pos;
        public TouchPhase phase;
        public bool indirect;
        public bool Live => phase != TouchPhase.Ended && phase != TouchPhase.Canceled && phase != TouchPhase.None;
    }

    static Contact[] cur = new Contact[MaxTouches], prev = new Contact[MaxTouches];
    static int curCount, prevCount;
    static int readFrame = -1;

    public static void ResetState()
    {
        curCount = prevCount = 0;
        readFrame = -1;
        multiFingerCancels = 0;
    }

    public static bool HasDevice()
    {
        return useTouch && (injectTouches || Touchscreen.current != null);
    }

    static void Read()
    {
        if (readFrame == Time.frameCount) return;
        readFrame = Time.frameCount;
        int liveBefore = LiveDirect(cur, curCount);
        var t = prev; prev = cur; cur = t;
        prevCount = curCount;
        curCount = 0;
        if (useTouch && injectTouches)
        {
            int n = Mathf.Clamp(injectedCount, 0, MaxTouches);
            for (int i = 0; i < n; i++)
                cur[curCount++] = new Contact
                {
                    id = injectedIds[i],
                    pos = injectedPositions[i],
                    phase = injectedPhases[i],
                    indirect = injectedIndirect[i],
                };
        }
        if (liveBefore == 1 && LiveDirect(cur, curCount) > 1) multiFingerCancels++;
    }

    static int LiveDirect(Contact[] c, int n)
    {
        int k = 0;
        for (int i = 0; i < n; i++)
            if (c[i].Live && !c[i].indirect) k++;
        return k;
    }

    /// <summary>The k-th live direct finger of a frame, or -1.</summary>
    static int Direct(Contact[] c, int n, int k)
    {
        for (int i = 0; i < n; i++)
            if (c[i].Live && !c[i].indirect && k-- == 0) return i;
        return -1;
    }

    static int Find(Contact[] c, int n, int id)
    {
        for (int i = 0; i < n; i++)
            if (c[i].id == id && !c[i].indirect) return i;
        return -1;
    }

    /// <summary>Live direct fingers this frame.</summary>
    public static int ContactCount()
    {
        Read();
        return LiveDirect(cur, curCount);
    }

    /// <summary>The stylus (a lone indirect contact) is down.</summary>
    public static bool IsPressed()
    {
        Read();
        return curCount == 1 && cur[0].indirect && cur[0].Live;
    }

    public static Vector2 PrimaryPosition()
    {
        Read();
        int i = Direct(cur, curCount, 0);
        return i >= 0 ? cur[i].pos : Vector2.zero;
    }

    /// <summary>Motion of the first finger since last frame; zero on the frame it lands.</summary>
    public static Vector2 PrimaryDelta()
    {
        Read();
        int i = Direct(cur, curCount, 0);
        if (i < 0) return Vector2.zero;
        int j = Find(prev, prevCount, cur[i].id);
        return j >= 0 ? cur[i].pos - prev[j].pos : Vector2.zero;
    }

    /// <summary>Motion of the midpoint of the first two fingers since last frame.</summary>
    public static Vector2 CenterDelta()
    {
        Vector2 a0, b0, a1, b1;
        if (!Pair(out a0, out b0, out a1, out b1)) return Vector2.zero;
        return (a1 + b1) * 0.5f - (a0 + b0) * 0.5f;
    }

    /// <summary>Change of the distance between the first two fingers since last frame.</summary>
    public static float PinchDelta()
    {
        Vector2 a0, b0, a1, b1;
        if (!Pair(out a0, out b0, out a1, out b1)) return 0f;
        return Vector2.Distance(a1, b1) - Vector2.Distance(a0, b0);
    }

    static bool Pair(out Vector2 a0, out Vector2 b0, out Vector2 a1, out Vector2 b1)
    {
        Read();
        a0 = b0 = a1 = b1 = Vector2.zero;
        int i = Direct(cur, curCount, 0), k = Direct(cur, curCount, 1);
        if (i < 0 || k < 0) return false;
        int pi = Find(prev, prevCount, cur[i].id), pk = Find(prev, prevCount, cur[k].id);
        if (pi < 0 || pk < 0) return false;
        a0 = prev[pi].pos; b0 = prev[pk].pos; a1 = cur[i].pos; b1 = cur[k].pos;
        return true;
    }

    /// <summary>Copies this frame's direct fingers (lifted ones included) and returns how many.</summary>
    public static int ReadDirectFingers(int[] ids, Vector2[] pos, TouchPhase[] phase)
    {
        Read();
        int n = 0;
        for (int i = 0; i < curCount && n < ids.Length && n < pos.Length && n < phase.Length; i++)
        {
            if (cur[i].indirect) continue;
            ids[n] = cur[i].id;
            pos[n] = cur[i].pos;
            phase[n] = cur[i].phase;
            n++;
        }
        return n;
    }
}
