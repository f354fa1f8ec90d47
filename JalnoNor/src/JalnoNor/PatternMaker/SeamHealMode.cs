using UnityEngine;
using XDPaint;

namespace JalnoNor.PatternMaker
{
    /// <summary>
    /// How the seam between two UV shells is healed.
    /// </summary>
    public enum SeamHealMode { Blend, Mirror }
}
