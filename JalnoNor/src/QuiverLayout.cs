using UnityEngine;

// Ring geometry of the quiver. Angles are in degrees, right-handed:
// 0 = right, 90 = straight above the center. Left-handed mode mirrors the
// layout left-to-right; sy flips it to fan downward.
public class QuiverLayout : MonoBehaviour
{
    public const int HitNone = 0;
    public const int HitTool = 1;
    public const int HitColor = 2;
    public const int HitSize = 3;
    public const int HitBackdrop = 4;
    public const int HitSwatch = 5;
    public const int HitChip = 6;

    public const int RingSize = 0;
    public const int RingColor = 1;
    public const int RingTool = 2;
    public const int RingChip = 3;
    public const int RingCount = 4;

    // Rings of the block. Slots run from ringStartDeg down to ringEndDeg.
    public float[] ringInner = new float[] { 122f, 158f, 204f, 246f };
    public float[] ringOuter = new float[] { 152f, 198f, 240f, 276f };
    public float[] ringStartDeg = new float[] { 172f, 180f, 180f, 180f };
    public float[] ringEndDeg = new float[] { 124f, 94f, 96f, 96f };
    public int[] ringSlots = new int[] { 5, 10, 7, 8 };
    public float slotGapDeg = 1.2f;

    // Vertical offset used to place the color ring's first slot relative to the pen.
    public float firstColorGap = 50f;

    // The swatch position, in ring radius and degrees.
    public float swatchRadius = 178f;
    public float swatchDeg = 86f;
    public float swatchSize = 28f;

    // Screen space and handedness.
    public float edgeMargin = 8f;
    public float sx = 1f;   // +1 right-handed, -1 mirrored (left-handed)
    public float sy = 1f;   // +1 fan up, -1 fan down

    public Vector2 cursor;            // pen position (screen)
    public Vector2 center;            // ring-space origin
    public bool fannedDown;
    public bool leftHanded;

    public Vector2 swatchPos;

    public int toolSlots { get { return ringSlots[2]; } }
    public int colorSlots { get { return ringSlots[1]; } }
    public int sizeSlots { get { return ringSlots[0]; } }
    public int chipSlots { get { return ringSlots[3]; } }

    // ----- geometry (screen px, Y up) -----

    public void Compute(Vector2 pen, Rect area, bool isLeftHanded)
    {
        cursor = pen;
        leftHanded = isLeftHanded;
        sx = isLeftHanded ? -1f : 1f;

        // Place the center so the color ring's first slot sits relative to the
        // pen, then fan up if the block fits above the pen, down if it fits
        // below, otherwise toward the side with more room.
        float ogm = (SlotDegA(1, 0) + SlotDegB(1, 0)) * 0.5f * Mathf.Deg2Rad; // mid-lane bisector
        float cc = RingMid(1) * Mathf.Cos(ogm);
        float cs = RingMid(1) * Mathf.Sin(ogm);
        // fgy is the vertical distance from the pen to the center that puts the first color slot
        // firstColorGap above the pen.
        float fgy = firstColorGap - cs;
        float ctop = fgy + CanonicalTop();
        float seam = pen.y - area.yMin - edgeMargin;
        float seamDown = area.yMax - pen.y - edgeMargin;
        if (seam >= ctop)
            sy = 1f;
        else if (seamDown >= ctop)
            sy = -1f;
        else
            sy = (seam >= seamDown) ? 1f : -1f;
        fannedDown = sy < 0f;
        // The center is placed horizontally so the first color slot lines up with the pen,
        // mirrored when left-handed.
        center = pen + new Vector2(sx * -cc, -sy * fgy);

        Place();
        // Shift the block back inside the area on each axis where it fits.
        Rect fp = Bounds();
        Vector2 clamp = Vector2.zero;
        float gl = area.xMin + edgeMargin, gr = area.xMax - edgeMargin;
        float gb = area.yMin + edgeMargin, gt = area.yMax - edgeMargin;
        // An axis where the block is larger than the area is left alone instead of being pushed
        // past the other edge.
        if (fp.width <= gr - gl)
        {
            if (fp.xMin < gl) clamp.x = gl - fp.xMin;
            else if (fp.xMax > gr) clamp.x = gr - fp.xMax;
        }
        if (fp.height <= gt - gb)
        {
            if (fp.yMin < gb) clamp.y = gb - fp.yMin;
            else if (fp.yMax > gt) clamp.y = gt - fp.yMax;
        }
        if (clamp != Vector2.zero)
        {
            center += clamp;
            // Place runs again because the swatch position depends on the center.
            Place();
        }
    }

    void Place()
    {
        swatchPos = Point(swatchRadius, swatchDeg);
    }

    // Topmost extent of the block in canonical space.
    float CanonicalTop()
    {
        float t = 0f;
        for (int r = 0; r < 4; r++)
        {
            // Sampling every 2 degrees from the end angle approximates the top of each arc; the
            // sweep ends at or below the start angle.
            for (float d = ringEndDeg[r]; d <= ringStartDeg[r]; d += 2f)
                t = Mathf.Max(t, ringOuter[r] * Mathf.Sin(d * Mathf.Deg2Rad));
        }
        t = Mathf.Max(t, swatchRadius * Mathf.Sin(swatchDeg * Mathf.Deg2Rad) + swatchSize * 0.5f);
        return t;
    }

    public Rect Bounds()
    {
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        for (int r = 0; r < 4; r++)
        {
            // The 0.01 allowance and the extra points after the loop make sure each ring's start
            // angle is included even when the 2 degree sweep skips it.
            for (float d = ringEndDeg[r]; d <= ringStartDeg[r] + 0.01f; d += 2f)
            {
                // Points 2 px outside each ring edge give the footprint a small margin.
                Grow(ref min, ref max, Point(ringOuter[r] + 2f, d), 0f);
                Grow(ref min, ref max, Point(ringInner[r] - 2f, d), 0f);
            }
            Grow(ref min, ref max, Point(ringOuter[r] + 2f, ringStartDeg[r]), 0f);
            Grow(ref min, ref max, Point(ringInner[r] - 2f, ringStartDeg[r]), 0f);
        }
        Grow(ref min, ref max, swatchPos, swatchSize * 0.5f + 2f);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    static void Grow(ref Vector2 min, ref Vector2 max, Vector2 p, float pad)
    {
        min = Vector2.Min(min, p - new Vector2(pad, pad));
        max = Vector2.Max(max, p + new Vector2(pad, pad));
    }

    // ----- slot helpers (ring 0 size, 1 color, 2 tool, 3 chip) -----

    public float RingMid(int ring) { return (ringInner[ring] + ringOuter[ring]) * 0.5f; }
    public float SlotStep(int ring) { return (ringStartDeg[ring] - ringEndDeg[ring]) / Mathf.Max(1, ringSlots[ring]); }
    public float SlotDegA(int ring, int i) { return ringStartDeg[ring] - i * SlotStep(ring); }
    public float SlotDegB(int ring, int i) { return ringStartDeg[ring] - (i + 1) * SlotStep(ring); }
    public Vector2 SlotCenter(int ring, int i) { return Point(RingMid(ring), (SlotDegA(ring, i) + SlotDegB(ring, i)) * 0.5f); }

    public Vector2 Point(float r, float deg)
    {
        float a = deg * Mathf.Deg2Rad;
        // Y is negated with sy, so with sy at 1 a positive angle ends up at a smaller screen y;
        // Canonical undoes the same mapping.
        return center + new Vector2(sx * r * Mathf.Cos(a), -sy * r * Mathf.Sin(a));
    }

    // kind: 0 none, 1 tool, 2 color, 3 size, 4 backdrop, 5 swatch, 6 chip; index = slot
    public int HitTest(Vector2 p, out int index)
    {
        index = -1;
        float sr = swatchSize * 0.5f + 2f;
        // The swatch is tested first, so it takes the hit wherever it overlaps a ring.
        if ((p - swatchPos).sqrMagnitude <= sr * sr)
        {
            index = 0;
            return 5;   // swatch = one item list
        }

        Canonical(p, out float r, out float d);
        for (int ring = 0; ring < 4; ring++)
        {
            if (r < ringInner[ring] || r > ringOuter[ring] || d > ringStartDeg[ring] || d < ringEndDeg[ring])
                continue;
            // The clamp keeps the exact end angle in the last slot instead of one past it.
            index = Mathf.Clamp(Mathf.FloorToInt((ringStartDeg[ring] - d) / SlotStep(ring)), 0, ringSlots[ring] - 1);
            if (ring == 0)
                return 3;
            if (ring == 1)
                return 2;
            if (ring == 2)
                return 1;
            return 6;
        }
        // Within the color ring's angles, from the color ring's inner edge to the
        // chip ring's outer edge, anything not on a slot is backdrop.
        if (d <= ringStartDeg[1] + 1f && d >= ringEndDeg[1] - 1f && r >= ringInner[1] - 4f && r <= ringOuter[3] + 4f)
        {
            index = -1;
            return 4;
        }
        index = -1;
        return 0;
    }

    // Mirror p into the right-handed frame the ring angles are written in.
    public void Canonical(Vector2 p, out float r, out float deg)
    {
        Vector2 d = p - center;
        float x = sx * d.x, y = -sy * d.y;
        r = Mathf.Sqrt(x * x + y * y);
        deg = Mathf.Atan2(y, x) * Mathf.Rad2Deg;
        // Angles are brought into the range 0 to 360 to match the ring angles, which are all
        // positive.
        if (deg < 0f) deg += 360f;
    }
}
