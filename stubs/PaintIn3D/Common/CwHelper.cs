// Stand-in for CW.Common.CwHelper (Paint in 3D package, not available here).
using UnityEngine;

namespace CW.Common
{
    public static class CwHelper
    {
        public static Color ToLinear(Color gamma)
        {
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? gamma.linear : gamma;
        }
    }
}
