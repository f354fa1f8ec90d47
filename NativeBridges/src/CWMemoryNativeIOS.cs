/*
 * Reports no native memory data: Available is false and every query returns zero.
 */
using UnityEngine;
public static class CWMemoryNativeIOS
{
    public static bool Available { get { return false; } }
    public static long PhysFootprint() { return 0; }
    public static long AvailableBytes() { return 0; }
    public static int MemoryWarningCount() { return 0; }
    public static void ResetMemoryWarningCount() { }
}
