using System;
using System.Collections.Generic;
using UnityEngine;

// Fits a corner to the polygons WHERE THE BRUSH IS.
//
// The brush samples are sorted into two walls and (optionally) a floor; the corner is
// where those planes meet, squared up to 90 degrees.
public class CornerFit
{
    // ---------------------------------------------------------------- inputs
    public readonly List<Vector3> sampleN = new List<Vector3>();
    /// <summary>
    /// sampleN, sampleC and sampleA are parallel lists: index i in each describes the same polygon,
    /// so they must always be added to and cleared together.
    /// </summary>
    public readonly List<Vector3> sampleC = new List<Vector3>();
    public readonly List<float>   sampleA = new List<float>();

    // ---------------------------------------------------------------- settings
    public bool     useGround    = true;   // false = ignore the floor (walls only)
    /// <summary>
    /// The threshold is cos(groundDeg), so a face counts as floor when its normal is within 40
    /// degrees of up0.
    /// </summary>
    public float    groundDeg    = 40f;    // normal is "up" when inside the cone around up0
    /// <summary>
    /// The threshold is sin(wallTiltDeg), so a face counts as wall when its normal is within 40
    /// degrees of the floor plane.
    /// </summary>
    public float    wallTiltDeg  = 40f;    // how far a wall normal may tilt from horizontal
    public float    assignDeg    = 30f;    // a face joins a wall when the two directions differ
                                          // by less than this
    public float    angleTolDeg  = 35f;    // |angle between the walls - 90| the corner may deviate
    /// <summary>
    /// This share is measured against areaWall, the total area of faces classed as wall, not
    /// against all sampled area.
    /// </summary>
    public float    minShare     = 0.12f;  // each wall must own this share of the wall area
    /// <summary>
    /// This share is measured against the brush disc area, pi * brushRadius^2, not against the
    /// sampled area.
    /// </summary>
    public float    minGroundShare= 0.08f; // the floor must cover this share of the brush disc

    // The brush radius, used to judge how much floor is under the brush.
    public float    brushRadius  = 0.05f;
    public float    maxUpTiltDeg = 45f;    // a floor may not tilt more than this away from up0

    // ---------------------------------------------------------------- results
    public bool      valid;        // the brush looks at a wall+wall (edge) or wall+wall+floor (corner)
    public string    reason = "";  // why, when it is not
    public bool      convex;       // the outside corner
    public bool      hasGround;    // there is a floor under the corner

    public Vector3 up = Vector3.up;
    public Vector3 nA = Vector3.right;   // the two wall normals, on the floor
    public Vector3 nB = Vector3.forward;
    public Vector3 origin;               // the corner (a point on both planes and on the floor)

    public float measuredDeg;            // the angle the brush measured, before squaring it up
    public float upTiltDeg;              // how far the measured floor tilts from up0
    public float convexScore;            // negative = the outside/convex corner
    public Vector3 camRight = Vector3.right;
    public Vector3 up0      = Vector3.up;

    public int countA, countB, countG;
    public float areaA, areaB, areaG, areaWall, areaAll;

    /// <summary>
    /// 72 bins of 5 degrees cover a full 360 degrees. CircDist's 36 is half of this, and hist and
    /// smooth are sized 72, so all of these must change together.
    /// </summary>
    private const int Bins = 72; // 5 degree bins around the floor

    private readonly float[] hist = new float[72];
    private readonly float[] smooth = new float[72];
    private readonly List<int> kind = new List<int>();
    private readonly List<float> angle = new List<float>();
    private readonly List<int> group = new List<int>();
    private readonly List<KeyValuePair<float, float>> med = new List<KeyValuePair<float, float>>();

    public int SampleCount { get { return sampleN.Count; } }

    /// <summary>
    /// This empties the samples and marks the fit invalid, but leaves the last results in place.
    /// </summary>
    public void Clear()
    {
        sampleN.Clear();
        sampleC.Clear();
        sampleA.Clear();
        valid = false;
        reason = "";
    }

    public void AddSample(Vector3 unitNormal, Vector3 centre, float area)
    {
        sampleN.Add(unitNormal);
        sampleC.Add(centre);
        sampleA.Add(area);
    }

    // World up with the camera's right removed; when the camera's right is along world up
    // that leaves nothing, so the camera's up is used instead.
    public static Vector3 StartUp(Vector3 cameraRight, Vector3 cameraUp)
    {
        // When camera right is parallel to world up, the projection is near zero, so cameraUp is
        // used.
        Vector3 u = Vector3.ProjectOnPlane(Vector3.up, cameraRight);
        if (u.sqrMagnitude < 1e-6f)
        {
            u = cameraUp;
        }

        return u.normalized;
    }

    // ---------------------------------------------------------------- the fit
    public bool Fit(Vector3 fallbackPoint)
    {
        valid = false;
        reason = "";

        int n = sampleN.Count;
        // Fewer than 4 samples cannot give two walls with at least 2 faces each, which step 4
        // requires.
        if (n < 4)
        {
            reason = "too few polygons facing you under the brush";
            return false;
        }

        // ---- 1. a frame on the floor plane: the camera's right flattened onto it
        //         (or a world axis when that vanishes), and the direction across it
        Vector3 upH = Vector3.ProjectOnPlane(camRight, up0);
        // The fallback chain ends on a nonzero axis. If up0 lies along right, then forward is
        // perpendicular to it and survives the projection.
        if (upH.sqrMagnitude < 1e-8f)
        {
            upH = Vector3.ProjectOnPlane(Vector3.right, up0);
        }
        if (upH.sqrMagnitude < 1e-8f)
        {
            upH = Vector3.ProjectOnPlane(Vector3.forward, up0);
        }
        upH = upH.normalized;
        // upH and wallDirB form the angle frame in the floor plane. Wall angles are measured from
        // upH toward wallDirB.
        Vector3 wallDirB = Vector3.Cross(up0, upH); // perpendicular to up and to upH

        float dotGround = Mathf.Cos(groundDeg * Mathf.Deg2Rad);
        float dotWall   = Mathf.Sin(wallTiltDeg * Mathf.Deg2Rad); // |dot| < this  <=>  the face counts as a wall

        // ---- 2. what is in view: the floor and how much wall there is along each way
        for (int i = 0; i < Bins; i++)
        {
            hist[i] = 0f;
        }
        kind.Clear();
        angle.Clear();
        group.Clear();

        areaAll = 0f;
        areaWall = 0f;
        float groundArea = 0f; int groundCount = 0;

        for (int i = 0; i < n; i++)
        {
            Vector3 no = sampleN[i];
            float a = sampleA[i];
            areaAll += a;

            float k = Vector3.Dot(no, up0);  // cos(angle between the face and up)
            int   kd = 0;                    // 0 = neither, 1 = wall, 2 = floor
            float ang = 0f;

            // The floor test runs first, so a face that could pass both tests is always counted as
            // floor. With useGround off, upward faces can still fall into the wall test.
            if (useGround && k > dotGround)
            {
                kd = 2;
                groundArea += a;
                groundCount++;
            }
            else if (Mathf.Abs(k) < dotWall)
            {
                kd = 1;
                // The flattened vector is not normalized. Atan2 only needs its direction.
                Vector3 d = no - up0 * k; // the face direction, flattened onto the floor
                ang = Mathf.Atan2(Vector3.Dot(d, wallDirB), Vector3.Dot(d, upH)) * Mathf.Rad2Deg;
                if (ang < 0f)
                {
                    ang += 360f;
                }
                // The clamp stops ang == 360 (after float wraparound) from indexing bin 72.
                int b = Mathf.Clamp((int)(ang / 5f), 0, Bins - 1);
                hist[b] += a;
                areaWall += a;
            }

            kind.Add(kd);
            angle.Add(ang);
            // Group codes: 0 = unassigned, 1 = wall A, 2 = wall B, 3 = floor. Wall faces start at
            // 0 until step 4 assigns them.
            group.Add(kd == 2 ? 3 : 0);
        }

        if (areaWall <= 0f)
        {
            reason = "no wall faces under the brush (only floor or ceiling)";
            return false;
        }

        // ---- 3. two wall directions: the biggest lobe of the histogram and the biggest
        //         one 45 to 135 degrees away from it
        for (int b = 0; b < Bins; b++)
        {
            // This is a circular 1-2-1 smoothing. Bin 0 reads bin 71, so a wall lying near the
            // 0/360 seam still forms one lobe.
            smooth[b] = hist[(b + Bins - 1) % Bins] + 2f * hist[b] + hist[(b + 1) % Bins];
        }

        int k0 = 0;
        for (int b = 1; b < Bins; b++) // the strongest lobe
        {
            if (smooth[b] > smooth[k0])
            {
                k0 = b;
            }
        }
        int iB = -1;
        for (int b = 0; b < Bins; b++) // the strongest lobe 45-135 degrees away from it
        {
            int dd = CircDist(b, k0);
            // Bin distances of 9 to 27 equal 45 to 135 degrees. The second wall may not be a
            // neighbour of the first lobe.
            if (dd >= 9 && dd <= 27)   // 45..135 degrees
            {
                if (iB < 0 || smooth[b] > smooth[iB])
                {
                    iB = b;
                }
            }
        }
        // A zero peak means no wall area exists in that range at all.
        if (iB < 0 || smooth[iB] <= 0f)
        {
            reason = "only one wall under the brush - put the brush ON the edge";
            return false;
        }

        float ang0 = 5f;
        // These are bin centres: bin 3 gives (3 + 0.5) * 5 = 17.5 degrees.
        float kang = (k0 + 0.5f) * ang0;
        float kidb = (iB + 0.5f) * ang0;

        // ---- 4. sum each face into the wall it faces; floor faces into the floor group
        Vector3 sumA = Vector3.zero;
        Vector3 sumB = Vector3.zero;
        Vector3 sumG = Vector3.zero;
        areaA = areaB = areaG = 0f;
        countA = countB = countG = 0;

        for (int i = 0; i < n; i++)
        {
            float a = sampleA[i];
            if (kind[i] == 2) // floor
            {
                sumG += sampleN[i] * a;
                areaG += a;
                countG++;
            }
            else if (kind[i] == 1)
            {
                float dA = AngDiff(angle[i], kang);
                float dB = AngDiff(angle[i], kidb);
                // On a tie, the face goes to wall A. A face further than assignDeg from both walls
                // stays in group 0 and is ignored from here on.
                if (dA <= dB && dA <= assignDeg)
                {
                    group[i] = 1;
                    sumA += sampleN[i] * a;
                    areaA += a;
                    countA++;
                }
                else if (dB < dA && dB <= assignDeg)
                {
                    group[i] = 2;
                    sumB += sampleN[i] * a;
                    areaB += a;
                    countB++;
                }
            }
        }

        // Each wall needs at least 2 faces and minShare of the wall area. This rejects a single
        // stray polygon posing as a second wall.
        if (countA < 2 || countB < 2 || areaA < minShare * areaWall || areaB < minShare * areaWall)
        {
            reason = "only one wall under the brush - put the brush ON the edge";
            return false;
        }

        // ---- 5. average normals of each wall
        Vector3 raw1 = sumA.normalized;
        Vector3 raw2 = sumB.normalized;

        // each wall direction is re-taken from the polygons that agree with it, so faces
        // rounding off into the edge do not pull it aside
        Vector3 qA = raw1;
        Vector3 qB = raw2;
        // The refinement gate is half of assignDeg. For example, 30 degrees gives a 15 degree
        // gate, which is a dot product of about 0.966 against the first average.
        float cosGate = Mathf.Cos(assignDeg * 0.5f * Mathf.Deg2Rad);
        Vector3 fA = Vector3.zero;
        Vector3 fB = Vector3.zero;
        for (int i = 0; i < n; i++)
        {
            if (group[i] == 1 && Vector3.Dot(sampleN[i], raw1) >= cosGate)
            {
                fA += sampleN[i] * sampleA[i];
            }
            else if (group[i] == 2 && Vector3.Dot(sampleN[i], raw2) >= cosGate)
            {
                fB += sampleN[i] * sampleA[i];
            }
        }
        // If no face passes the gate, the first average is kept.
        if (fA.sqrMagnitude > 1e-20f)
        {
            qA = fA.normalized;
        }
        if (fB.sqrMagnitude > 1e-20f)
        {
            qB = fB.normalized;
        }

        // the floor only counts when enough of it is under the brush
        float circleArea = Mathf.PI * brushRadius * brushRadius;
        // When there is not enough floor, its faces are dropped to group 0. Median(3) and the
        // floor sums then never see them.
        hasGround = useGround && countG >= 3 && areaG >= minGroundShare * circleArea;
        if (!hasGround)
        {
            areaG = 0f;
            countG = 0;
            for (int i = 0; i < n; i++)
            {
                if (group[i] == 3)
                {
                    group[i] = 0;
                }
            }
        }

        // "up" is the floor's own normal direction.
        // No floor under the brush? then it is the direction along the edge of the two walls.
        Vector3 rawU;
        if (hasGround)
        {
            rawU = sumG.normalized;
        }
        else
        {
            // With no floor, the line where the walls meet stands in for up. It is flipped toward
            // up0 so the sign is consistent.
            rawU = Vector3.Cross(raw1, raw2);
            if (Vector3.Dot(rawU, up0) < 0f)
            {
                rawU = -rawU;
            }
        }
        // keep up free of the camera's right
        rawU = Vector3.ProjectOnPlane(rawU, camRight);
        // If the candidate lay along camRight, nothing remains after the projection, so up0 is
        // used.
        if (rawU.sqrMagnitude < 1e-8f)
        {
            rawU = up0;
        }
        rawU = rawU.normalized;

        // a floor may only tilt so far: past that up0 is used instead
        upTiltDeg = Vector3.Angle(rawU, up0);
        if (upTiltDeg > maxUpTiltDeg)
        {
            rawU = up0;
        }

        // up = the floor direction
        up = rawU;

        // The walls are flattened onto the chosen up, so nA, nB and up end up mutually
        // perpendicular.
        Vector3 fR = Vector3.ProjectOnPlane(qA, up);
        Vector3 gR = Vector3.ProjectOnPlane(qB, up);
        if (fR.sqrMagnitude < 1e-8f || gR.sqrMagnitude < 1e-8f)
        {
            reason = "a wall lies flat";
            return false;
        }
        fR = fR.normalized;
        gR = gR.normalized;

        // This is the angle between the flattened wall normals. For example, 60 degrees passes
        // with the default tolerance of 35, while 50 degrees fails.
        measuredDeg = Vector3.Angle(fR, gR);
        if (Mathf.Abs(measuredDeg - 90f) > angleTolDeg)
        {
            reason = "the walls meet at " + measuredDeg.ToString("F0") + " degrees, not near 90";
            return false;
        }

        // ---- 6. square up the angle around the bisector
        Vector3 bis = (fR + gR).normalized;     // the bisector
        Vector3 ex  = (fR - gR).normalized;
        nA = (bis + ex).normalized;
        nB = (bis - ex).normalized;

        // ---- 7. the corner: cross the two planes
        float dPlaneA = Median(1, nA);
        float dPlaneB = Median(2, nB);
        // no floor to pin the third axis? then pin it at the fallback point
        float dU = hasGround ? Median(3, up) : Vector3.Dot(fallbackPoint, up);

        // origin = nA*dA + nB*dB + up*dU  (a point on both planes and on the floor)
        origin = nA * dPlaneA + nB * dPlaneB + up * dU;

        // is it the outside (convex) corner? each wall's polygons are measured along the
        // other wall's normal
        double csA = 0;
        double csB = 0;
        for (int i = 0; i < n; i++)
        {
            if (group[i] == 1)
            {
                // Each wall's centres are measured along the other wall's normal. A negative mean
                // means the faces lie behind the other plane, which marks the convex (outside)
                // corner.
                csA += Vector3.Dot(sampleC[i] - origin, nB) * sampleA[i];
            }
            else if (group[i] == 2)
            {
                csB += Vector3.Dot(sampleC[i] - origin, nA) * sampleA[i];
            }
        }
        // The Max guards against division by zero, although step 4 already guarantees that both
        // areas are positive.
        convexScore = (float)(csA / Mathf.Max(1e-12f, areaA) + csB / Mathf.Max(1e-12f, areaB));
        convex = convexScore < 0f;

        valid = true;
        return true;
    }

    // ---------------------------------------------------------------- target
    public Vector3 Ideal(Vector3 p, float band, out int feature, out bool snapped)
    {
        return Ideal(p, band, 0f, out feature, out snapped);
    }

    // spread > band: a polygon far off the corner moves part of the way toward it (the
    // nearer ones move more - see Pull)
    public Vector3 Ideal(Vector3 p, float band, float spread, out int feature, out bool snapped)
    {
        // Spread only takes effect when it exceeds a positive band. Otherwise only the band snap
        // applies.
        if (spread > band && band > 0f)
        {
            return IdealSpread(p, band, spread, out feature, out snapped);
        }

        feature = 0;
        snapped = false;
        Vector3 d = p - origin;
        float a = Vector3.Dot(d, nA); // distance to plane A
        float b = Vector3.Dot(d, nB); // distance to plane B
        float c = Vector3.Dot(d, up); // height above the floor

        // the projected point on each side, kept ON its side
        float pb   = convex ? Mathf.Min(b, 0f) : Mathf.Max(b, 0f);
        float pUpB = hasGround ? Mathf.Max(c, 0f) : c;
        // The costs are squared distances to each candidate. Feature 0 drops the nA component,
        // feature 1 drops the nB component, and feature 2 drops the up component.
        float costB = a * a + (b - pb) * (b - pb) + (c - pUpB) * (c - pUpB);

        float pa   = convex ? Mathf.Min(a, 0f) : Mathf.Max(a, 0f);
        float pUpA = pUpB;
        float costA = b * b + (a - pa) * (a - pa) + (c - pUpA) * (c - pUpA);

        float pa2 = a;
        float pb2 = b;
        // with a floor, the floor plane itself is a third candidate
        float costC = float.MaxValue;
        if (hasGround)
        {
            if (convex)
            {
                // On a convex corner, a point outside both walls on the floor is moved onto the
                // wall it is closer to. The larger of the two negative offsets is the nearer one.
                if (pa2 < 0f && pb2 < 0f)
                {
                    if (pa2 > pb2)
                    {
                        pa2 = 0f;
                    }
                    else
                    {
                        pb2 = 0f;
                    }
                }
            }
            else
            {
                pa2 = Mathf.Max(pa2, 0f);
                pb2 = Mathf.Max(pb2, 0f);
            }
            costC = c * c + (a - pa2) * (a - pa2) + (b - pb2) * (b - pb2);
        }

        // Ties prefer feature 0, then feature 1, and only then the floor.
        if (costB <= costA && costB <= costC)
        {
            feature = 0;
            if (Mathf.Abs(pb) < band)
            {
                pb = 0f;
                snapped = true;
            }
            if (hasGround && Mathf.Abs(pUpB) < band)
            {
                pUpB = 0f;
                snapped = true;
            }
            return origin + nB * pb + up * pUpB;
        }
        if (costA <= costC)
        {
            feature = 1;
            if (Mathf.Abs(pa) < band)
            {
                pa = 0f;
                snapped = true;
            }
            if (hasGround && Mathf.Abs(pUpA) < band)
            {
                pUpA = 0f;
                snapped = true;
            }
            return origin + nA * pa + up * pUpA;
        }
        feature = 2;
        if (convex)
        {
            // On a convex floor point, an offset snaps to the edge only while the other offset is
            // also within the band on the outside.
            if (Mathf.Abs(pa2) < band && pb2 < band)
            {
                pa2 = 0f;
                snapped = true;
            }
            if (Mathf.Abs(pb2) < band && pa2 < band)
            {
                pb2 = 0f;
                snapped = true;
            }
        }
        else
        {
            if (Mathf.Abs(pa2) < band)
            {
                pa2 = 0f;
                snapped = true;
            }
            if (Mathf.Abs(pb2) < band)
            {
                pb2 = 0f;
                snapped = true;
            }
        }
        return origin + nA * pa2 + nB * pb2;
    }

    // Same projection as Ideal, but each offset is pulled toward zero with Pull instead of
    // being snapped only inside the band.
    private Vector3 IdealSpread(Vector3 p, float band, float spread, out int feature, out bool snapped)
    {
        feature = 0;
        snapped = false;
        Vector3 d = p - origin;
        float a = Vector3.Dot(d, nA);
        float b = Vector3.Dot(d, nB);
        float c = Vector3.Dot(d, up);

        float pb   = convex ? Mathf.Min(b, 0f) : Mathf.Max(b, 0f);
        float pUpB = hasGround ? Mathf.Max(c, 0f) : c;
        float costB = a * a + (b - pb) * (b - pb) + (c - pUpB) * (c - pUpB);

        float pa   = convex ? Mathf.Min(a, 0f) : Mathf.Max(a, 0f);
        float pUpA = pUpB;
        float costA = b * b + (a - pa) * (a - pa) + (c - pUpA) * (c - pUpA);

        float pa2 = a;
        float pb2 = b;
        float costC = float.MaxValue;
        if (hasGround)
        {
            if (convex)
            {
                if (pa2 < 0f && pb2 < 0f)
                {
                    if (pa2 > pb2)
                    {
                        pa2 = 0f;
                    }
                    else
                    {
                        pb2 = 0f;
                    }
                }
            }
            else
            {
                pa2 = Mathf.Max(pa2, 0f);
                pb2 = Mathf.Max(pb2, 0f);
            }
            costC = c * c + (a - pa2) * (a - pa2) + (b - pb2) * (b - pb2);
        }

        if (costB <= costA && costB <= costC)
        {
            feature = 0;
            pb = Pull(pb, band, spread, ref snapped);
            if (hasGround)
            {
                pUpB = Pull(pUpB, band, spread, ref snapped);
            }
            return origin + nB * pb + up * pUpB;
        }
        if (costA <= costC)
        {
            feature = 1;
            pa = Pull(pa, band, spread, ref snapped);
            if (hasGround)
            {
                pUpA = Pull(pUpA, band, spread, ref snapped);
            }
            return origin + nA * pa + up * pUpA;
        }
        feature = 2;
        if (convex)
        {
            // the pull along one wall fades out as the point lies further out along the other
            bool ignored = false;
            // The weights fall linearly from 1 to 0 as the other offset goes from 0 to spread. For
            // example, with pb2 = spread / 2, the pull on pa2 is halved.
            float weightA = pb2 <= 0f ? 1f : Mathf.Clamp01(1f - pb2 / spread);
            float weightB = pa2 <= 0f ? 1f : Mathf.Clamp01(1f - pa2 / spread);
            // The result of these calls is discarded, and snapping here is decided only by the
            // weight checks below.
            float pulledA = Pull(pa2, band, spread, ref ignored);
            float pulledB = Pull(pb2, band, spread, ref ignored);
            float newA = pa2 + (pulledA - pa2) * weightA;
            float newB = pb2 + (pulledB - pb2) * weightB;
            if (weightA >= 1f && Mathf.Abs(pa2) <= band)
            {
                snapped = true;
            }
            if (weightB >= 1f && Mathf.Abs(pb2) <= band)
            {
                snapped = true;
            }
            pa2 = newA;
            pb2 = newB;
        }
        else
        {
            pa2 = Pull(pa2, band, spread, ref snapped);
            pb2 = Pull(pb2, band, spread, ref snapped);
        }
        return origin + nA * pa2 + nB * pb2;
    }

    // Inside the band an offset goes to zero; between band and spread it shrinks linearly,
    // reaching its full size at spread; beyond spread it is left alone.
    public static float Pull(float v, float band, float spread, ref bool snapped)
    {
        float abs = Mathf.Abs(v);
        if (abs <= band)
        {
            snapped = true;
            return 0f;
        }
        if (abs >= spread)
        {
            return v;
        }
        // This mapping is continuous: abs = band gives 0, and abs = spread gives spread. For
        // example, with band 0.2 and spread 1, an offset of 0.6 becomes 0.4 * 1 / 0.8 = 0.5.
        float moved = (abs - band) * spread / (spread - band);
        return v < 0f ? -moved : moved;
    }

    public string Describe()
    {
        if (!valid)
        {
            return reason;
        }
        return (convex ? "convex (outside) " : "concave (inside) ") + (hasGround ? "corner with floor" : "edge");
    }

    // ---------------------------------------------------------------- helpers
    // Area-weighted median of the group's sample centres along the axis.
    private float Median(int g, Vector3 axis)
    {
        med.Clear();
        float total = 0f;
        for (int i = 0; i < sampleN.Count; i++)
        {
            if (group[i] == g)
            {
                med.Add(new KeyValuePair<float, float>(Vector3.Dot(sampleC[i], axis), sampleA[i]));
                total += sampleA[i];
            }
        }
        // An empty group gives 0, which places that plane through the world origin.
        if (med.Count == 0)
        {
            return 0f;
        }
        med.Sort((x, y) => x.Key.CompareTo(y.Key));
        float half = total * 0.5f;
        float sum = 0f;
        for (int i = 0; i < med.Count; i++)
        {
            sum += med[i].Value;
            // This returns the first key whose running area reaches half of the total, so one
            // large polygon can decide the result by itself.
            if (sum >= half)
            {
                return med[i].Key;
            }
        }
        return med[med.Count - 1].Key;
    }

    private static int CircDist(int i, int j)
    {
        int d = Mathf.Abs(i - j) % Bins;
        // This is the shortest way around the 72 bins, so the result always lies between 0 and 36.
        return d <= 36 ? d : Bins - d;
    }

    private static float AngDiff(float a, float b)
    {
        float d = Mathf.Abs(a - b) % 360f;
        // This is the shortest angular gap in degrees, always between 0 and 180.
        return d > 180f ? 360f - d : d;
    }
}
