/*
 * Gives an out-of-plane offset in millimetres for a point in photo units, from a fold about the
 * base-to-tip axis plus a droop that grows toward the tip.
 */
using UnityEngine;

namespace JalnoNor.Leaf
{
    public class LeafBend
    {
        public Vector2 basePu;
        public Vector2 axis = new Vector2(0f, 1f);
        public float lengthPu = 1f;
        public float mmPerPu = 1f;
        public float foldDeg;
        public float droop;

        public bool IsFlat() => Mathf.Abs(foldDeg) < 0.01f && Mathf.Abs(droop) < 0.0001f;

        /// <summary>
        /// A zero-length axis gets a tiny length; clamping the fold to ±80 degrees keeps its
        /// tangent finite.
        /// </summary>
        public static LeafBend For(Vector2 basePu, Vector2 tipPu, float mmPerPu, float foldDeg, float droop)
        {
            var b = new LeafBend();
            b.basePu = basePu;
            Vector2 d = tipPu - basePu;
            b.lengthPu = Mathf.Max(1e-6f, d.magnitude);
            b.axis = d / b.lengthPu;
            b.mmPerPu = mmPerPu;
            b.foldDeg = Mathf.Clamp(foldDeg, -80f, 80f);
            b.droop = droop;
            return b;
        }

        public float OffsetMm(Vector2 pu)
        {
            Vector2 r = pu - basePu;
            float along = Vector2.Dot(r, axis);
            float side = LeafTriangulator.Cross(axis, r);
            float u = Mathf.Clamp01(along / lengthPu);
            float L = lengthPu * mmPerPu;
            // Distance from the axis times tan(fold) lifts both sides alike; droop subtracts 0.4 x
            // droop x length x u², so with 10 mm length, droop 1 and u 1, that is -4 mm.
            return Mathf.Abs(side) * mmPerPu * Mathf.Tan(foldDeg * Mathf.Deg2Rad) - droop * 0.4f * L * u * u;
        }
    }
}
