// Stand-in for PaintCore.CwSlot (Paint in 3D package, not available here).
using System;

namespace PaintCore
{
    [Serializable]
    public struct CwSlot
    {
        public int Index;
        public string Name;

        public CwSlot(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }
}
