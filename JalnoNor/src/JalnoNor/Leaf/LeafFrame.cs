using UnityEngine;

namespace JalnoNor.Leaf
{
    // How the leaf photo maps onto the built leaf. Photo units (pu) run
    // 0..aspect across and 0..1 up the photo; the leaf's local frame is in
    // metres with its origin at the base pin, x and y along the photo and z
    // through the leaf.
    public class LeafFrame
    {
        // Photo width over height.
        public float aspect = 1f;
        // Millimetres of leaf per photo unit.
        public float mmPerPu = 100f;
        // The base pin, in photo units: the local origin.
        public Vector2 originPu;

        public static LeafFrame For(float aspect, Vector2 basePu, Vector2 tipPu, float lengthMm)
        {
            float span = Mathf.Max(1e-4f, (tipPu - basePu).magnitude);
            return new LeafFrame { aspect = Mathf.Max(1e-4f, aspect), originPu = basePu, mmPerPu = Mathf.Max(1e-3f, lengthMm) / span };
        }

        // A photo point, lifted offMm millimetres off the photo plane, in the
        // leaf's local metres.
        public Vector3 ToLocal(Vector2 pu, float offMm)
        {
            Vector2 d = (pu - originPu) * (mmPerPu * 0.001f);
            return new Vector3(d.x, d.y, offMm * 0.001f);
        }

        // The inverse on the photo plane: a local point back to photo units.
        public Vector2 ToPu(Vector3 local)
        {
            return originPu + new Vector2(local.x, local.y) / (mmPerPu * 0.001f);
        }
    }
}
