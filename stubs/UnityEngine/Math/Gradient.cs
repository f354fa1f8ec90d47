// Stand-in for UnityEngine.Gradient (Unity engine, not available here): a new gradient is opaque white at every time, and the project sets no keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
        public Color Evaluate(float time)
        {
            return Color.white;
        }
    }
}
