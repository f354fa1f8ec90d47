// The project's topology helpers for the retopo cage.
public static class RetopoTopologyProbe
{
    /// <summary>One key per undirected edge: the smaller index in the high 32 bits, the larger in the low.</summary>
    public static long Key(int a, int b)
    {
        int lo = a < b ? a : b;
        int hi = a < b ? b : a;
        return ((long)lo << 32) | (uint)hi;
    }
}
