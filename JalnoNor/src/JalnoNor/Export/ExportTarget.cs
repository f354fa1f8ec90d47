/*
 * Numbers each export target explicitly, so each keeps its integer value.
 */
namespace JalnoNor.Export
{
    public enum ExportTarget
    {
        CompositePng = 0,
        Pbr = 1,
        RobloxPbr = 2,
        PrintGlb = 3
    }
}
