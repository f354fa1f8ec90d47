// A small seeded random number generator, so the same craters come out for the same seed anywhere.
public class CraterRng
{
    public uint state;
    /// <summary>
    /// A negative seed is cast bit for bit, so -1 starts from state 4294967295.
    /// </summary>
    public CraterRng(int seed) { state = (uint)seed; }

    // Returns a number from 0 to 1; the same seed always gives the same sequence.
    public float Next()
    {
        // Each call adds a fixed odd step to the state, so the state goes through all 2^32 values
        // before it repeats.
        state += 0x6D2B79F5;
        uint t = state;
        t = (t ^ (t >> 15)) * (t | 1);
        t ^= t + (t ^ (t >> 7)) * (t | 61);
        // Dividing by 2^32 gives a value from 0 up to but never reaching 1, though the float cast
        // can round values near the top to 1.
        return (float)((t ^ (t >> 14)) / 4294967296.0);     // 0..1
    }
}
