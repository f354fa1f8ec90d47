using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The orb-style web. Threads by role:
///   - role 0: rim chords, one sagged chord per pair of neighbouring dots, bowed toward the hub.
///   - role 1: signal threads running from near the hub out to the rim.
///   - role 2: the bridge spiral round the hub and the sticky capture spiral out to the rim.
///   - role 3: resting spokes, only while the web is young.
///   - role 6: drooping tails where the capture spiral is torn.
/// Droplets sit on role 2 threads only.
/// </summary>
public static class SpiderWebOrb
{
    // How far toward the requested offset the hub may sit, as a fraction of the distance
    // from the centre to the dots' outline in that direction.
    public static float hubInsideFraction = 0.8f;

    // Upper bound on the capture spiral's turns.
    public const int MaxTurns = 400;

    /// <summary>
    /// Spoke spacing in the spiral's walk is derived from a third of the signal-thread angle step,
    /// so this many spiral steps fall between two neighbouring signal threads.
    /// </summary>
    public const int SegsBetweenRadii = 3;

    /// <summary>
    /// Fills res with threads and a hub, or sets res.problem and returns with no threads when there
    /// are under 3 dots or the plane fit fails.
    /// </summary>
    public static void Spin(WebSpinInput inp, WebSpinResult res)
    {
        SpiderWebData d = inp.data;
        if (inp.anchors.Count < 3)
        {
            res.problem = "an orb web needs 3 or more dots";
            return;
        }

        Vector3 center, normal, u, v;
        if (!SpiderWebPlane.Fit(inp.anchors, inp.AverageNormal(), out center, out normal, out u, out v))
        {
            res.problem = "the dots are in a line - spread them out";
            return;
        }

        // Sag is scaled down here, and each chord's sag is further capped at 45% of the distance
        // from its midpoint toward the hub, so a chord never sags past the hub.
        float sag = inp.Sag * 0.18f;
        float t = inp.thickness;
        int n = inp.anchors.Count;
        Vector3 hub = PlaceHub(inp, center, normal, u, v);
        res.hasHub = true;
        res.hub = hub;
        res.planeCenter = center;
        res.planeNormal = normal;

        var radii = new List<WebThread>();
        var poly2 = new List<Vector2>();
        float span = 0;   // farthest dot from the plane centre
        float maxHub = 0; // farthest dot from the hub
        for (int i = 0; i < n; i++)
        {
            Vector3 a = inp.anchors[i];
            Vector3 b = inp.anchors[(i + 1) % n];

            Vector3 chord = b - a;
            float len = chord.magnitude;
            Vector3 bow = hub - (a + b) * 0.5f;
            // Only the in-plane, chord-perpendicular part of the midpoint-to-hub vector is kept,
            // so the bow pulls the chord sideways toward the hub and not along itself.
            bow -= normal * Vector3.Dot(bow, normal);
            // Perpendicular to the chord only.
            if (len > 1e-9f) bow -= chord * (Vector3.Dot(bow, chord) / (len * len));
            float halfBow = bow.magnitude;
            float halfSag = Mathf.Min(sag * 0.5f * len, halfBow * 0.45f);

            WebThread thr = inp.Sagged(a, b, 16, len > 1e-9f ? halfSag / len : 0, 0, 0, t * 1.15f);

            // Push the whole chord along the bow, with a fall-off peaking at the middle.
            if (bow.sqrMagnitude > 1e-12f)
            {
                bow.Normalize();
                // Young webs bow outward and old ones inward: at age 0 the peak is 0.09 of the
                // chord length, at age 0.75 it is 0, and at age 1 it is -0.03.
                float mag = (0.09f - 0.12f * Mathf.Clamp01(d.age)) * len * inp.Range(0.85f, 1.15f);
                mag = Mathf.Clamp(mag, -halfBow * 0.35f, halfBow * 0.35f);
                for (int j = 0; j < thr.Count; j++)
                {
                    float f = (float)j / (thr.Count - 1);
                    // 4·f·(1-f) is 0 at both ends and 1 at the middle, so the dots stay fixed and
                    // only the chord's interior moves.
                    thr.pos[j] += bow * (mag * 4 * f * (1 - f));
                }
            }
            radii.Add(thr);
            res.threads.Add(thr);
            span = Mathf.Max(span, (a - center).magnitude);
            maxHub = Mathf.Max(maxHub, (a - hub).magnitude);
        }

        // The rim as one closed polyline, also in plane coordinates around the hub.
        float radius = span * 2;
        res.webSize = radius;
        var rim3 = new List<Vector3>();
        for (int i = 0; i < radii.Count; i++)
            for (int j = 0; j < radii[i].Count - 1; j++) rim3.Add(radii[i].pos[j]);
        for (int i = 0; i < rim3.Count; i++)
            poly2.Add(SpiderWebPlane.To2D(rim3[i], hub, u, v));

        // Maps an angle around the hub to the rim point in that direction; if the ray finds no rim
        // edge it falls back to half the span along the ray.
        System.Func<float, Vector3> rimPt = rayAng =>
        {
            int seg; float f;
            if (SpiderWebPlane.RayToPolygon(poly2, rayAng, out seg, out f) < 0f || seg < 0)
                return hub + (u * Mathf.Cos(rayAng) + v * Mathf.Sin(rayAng)) * span * 0.5f;
            Vector3 p, q;
            p = rim3[seg];
            q = rim3[(seg + 1) % rim3.Count];
            return Vector3.Lerp(p, q, f);
        };

        // Signal threads from near the hub to the rim; more of them are hidden as the web ages.
        int signals = Mathf.Clamp(Mathf.RoundToInt(d.radii * Mathf.Max(0.2f, d.threads)), 6, 96);
        var sigAng = new float[signals];
        var sigLong = new bool[signals];
        float sigStep = 2 * Mathf.PI / signals;
        // At age 1 about a quarter of the signal threads are skipped; the skipped angles are still
        // drawn from rng so later random values stay in step.
        float hiddenP = Mathf.Clamp01(d.age) * 0.25f;
        float hubFree = Mathf.Clamp(d.hubFree, 0.02f, 0.5f) * span;
        for (int i = 0; i < signals; i++)
        {
            // Each angle jitters by at most a quarter step either way, so neighbours never swap
            // order.
            sigAng[i] = i * sigStep + (inp.rng.Next() - 0.5f) * sigStep * 0.5f;
            sigLong[i] = inp.rng.Next() >= hiddenP;
            if (!sigLong[i]) continue;
            Vector3 e = rimPt(sigAng[i]);
            Vector3 w = e - hub;
            float el = w.magnitude;
            if (el < 1e-6f) continue; // hub on this rim point - nothing to draw through
            w /= el;
            var st = new WebThread(1, t);
            st.pos.Add(hub + w * (hubFree * 0.3f));
            st.pos.Add(Vector3.Lerp(hub, e, 0.5f) + normal * (inp.rng.Noise(i * 7.3f) * t * 6));
            // Stops 2% short of the rim point so the thread does not overlap the chord.
            st.pos.Add(e - w * (el * 0.02f));
            res.threads.Add(st);
        }

        // Bridge spiral: three turns widening out round the hub.
        var signal = new WebThread(2, t * 0.8f);
        // Three turns at signals·3 steps gives signals steps per turn, the same angular step as
        // the signal threads.
        int bridgeSteps = signals * 3;
        for (int i = 0; i <= bridgeSteps; i++)
        {
            float f = (float)i / bridgeSteps;
            float a = f * Mathf.PI * 2 * 3;
            float rr = hubFree * (0.15f + 0.6f * f);
            signal.pos.Add(hub + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * rr
                               + normal * (inp.rng.Noise(i * 0.9f) * t * 2));
        }
        res.threads.Add(signal);

        // SPIRAL. Walk outward from the free zone in fixed angle steps, one point per step,
        // the radius growing with every step. Where the walk would pass the rim no point is
        // laid; the index where it comes back inside is recorded so the spiral breaks there.
        // The walk ends once it is past the farthest dot.
        float spRad = Mathf.Clamp(d.spacing, 0.005f, 0.5f) * radius / Mathf.Max(0.2f, d.threads);
        // Spiral pitch: the spacing fraction of the web size, divided by the threads setting
        // (floored at 0.2), so a denser setting gives tighter rings.
        float thickSp = t * 0.7f;
        var spP = new List<Vector3>();
        var crossIdx = new List<int>(); // walk index where the spiral resumes after a break
        float reach = hubFree;
        float ang = inp.rng.Next() * Mathf.PI * 2;
        int turns = 0;
        float armStep = sigStep / 3;
        float arm = 1;
        bool awaySeen = false;
        float gapNudge = inp.rng.Next() * 50;
        int guard = 0;
        // The guard caps the loop if the rim is never reached; the normal exit is the break once
        // reach passes 1.05 of the farthest dot.
        while (turns < MaxTurns && guard++ < 200000)
        {
            float local = spRad * arm * (1f + 0.6f * Mathf.Clamp01(reach / span));
            // Each step adds local·(step/2π), so reach grows by about local per full turn, an
            // Archimedean spiral.
            reach += local * armStep / (2 * Mathf.PI);
            ang += armStep;

            if (ang > 2 * Mathf.PI * (turns + 1))
            {
                // A fresh spacing factor for every turn.
                turns++;
                arm = 1f + (inp.rng.Next() - 0.5f) * 0.3f;
            }

            Vector3 rimNow = rimPt(ang);
            Vector3 toRim = rimNow - hub;
            float rimR = toRim.magnitude;
            // Points within 8% of the rim are not laid; awaySeen is true only if the last step
            // laid a point, so the resume index is recorded once per excursion.
            if (reach >= rimR * 0.92f)
            {
                if (awaySeen) crossIdx.Add(spP.Count);
                awaySeen = false;
                if (reach > maxHub * 1.05f) break;
                continue;
            }
            // sp cycles 0, 1/3, 2/3 between signal threads, so the spiral sags most between
            // threads and not at them.
            float sp = Mathf.RoundToInt(ang / armStep) % 3 / 3f;
            float drape = 4 * sp * (1 - sp) * 0.08f * (reach * sigStep);
            float lift = inp.rng.Noise(gapNudge + ang * 1.7f) * spRad * 0.35f;
            Vector3 anchor = hub + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * (reach - drape)
                                 + normal * lift;

            // Coming back inside the rim starts a new run.
            if (!awaySeen && spP.Count > 0) crossIdx.Add(spP.Count);
            spP.Add(anchor);
            awaySeen = true;
        }

        // Tears: a few random wounds, each marking the spiral points within its radius.
        var sampUp = spP;

        var torn = new bool[sampUp.Count];
        float tearR = Mathf.Clamp01(d.tear);
        if (tearR > 0 && sampUp.Count > 10)
        {
            // tear 1 gives 6 wounds of radius 0.18·radius; any tear above 0 gives at least one
            // wound.
            int wounds = Mathf.Max(1, Mathf.RoundToInt(tearR * 6));
            float woundR = radius * (0.04f + 0.14f * tearR);
            for (int w = 0; w < wounds; w++)
            {
                Vector3 c = sampUp[Mathf.FloorToInt(inp.rng.Next() * (sampUp.Count - 1))];
                float rr = woundR * inp.Range(0.6f, 1.3f);
                for (int i = 0; i < sampUp.Count; i++)
                {
                    float dist = (sampUp[i] - c).magnitude;
                    if (dist > rr) continue;
                    float taper = 1 - dist / rr;
                    // Points at a wound's centre are almost always torn and points at its edge
                    // tear only 5% of the time.
                    if (inp.rng.Next() < taper * 0.95f + 0.05f) torn[i] = true;
                }
            }
        }

        // Torn points and recorded breaks split the spiral into separate threads; a torn
        // end gets a drooping tail.
        var spiralSet = new HashSet<int>(crossIdx);
        WebThread active = null;
        for (int i = 0; i < sampUp.Count; i++)
        {
            bool cross = spiralSet.Contains(i);
            // Non-short-circuit OR; both sides are plain bools already computed, so the result
            // equals ||.
            if (torn[i] | cross)
            {
                if (active != null)
                {
                    // Only a tear gets a tail; a rim break just closes the thread.
                    if (torn[i] && active.Count >= 2) AddTail(inp, res, active, true, spRad, thickSp);
                    active = null;
                }
                if (torn[i]) continue;
            }
            if (active == null)
            {
                active = new WebThread(2, thickSp);
                res.threads.Add(active);
                // The segment a tear left open begins here.
                if (i > 0 && torn[i - 1])
                {
                    active.pos.Add(sampUp[i]);
                    // The tail droops off the start of the new thread; continue skips adding the
                    // same point twice.
                    AddTail(inp, res, active, false, spRad, thickSp);
                    continue;
                }
            }
            active.pos.Add(sampUp[i]);
        }

        // SPOKES - only while the web is young. An inward walk from near the farthest dot
        // to the free zone, broken wherever it would pass the rim.
        if (d.age < 0.3f)
        {
            // Spokes wind inward much more steeply than the spiral: four spiral pitches per turn.
            float spokeStep = spRad * 4;
            float spokeStart = maxHub * 0.9f;
            float sa = inp.rng.Next() * Mathf.PI * 2;
            var spoke = new WebThread(3, t * 0.5f);
            int sguard = 0;
            float astep = sigStep / 2;
            while (spokeStart > hubFree * 1.5f && sguard++ < 20000)
            {
                sa -= astep;
                // Reach falls by spokeStep per full turn, so the walk ends after about (0.9·maxHub
                // - 1.5·hubFree)/spokeStep turns or the guard's cap.
                spokeStart -= spokeStep * astep / (2 * Mathf.PI);
                Vector3 q = rimPt(sa) - hub;
                float toRim = q.magnitude;
                if (spokeStart > toRim * 0.9f)
                {
                    if (spoke.Count >= 2) res.threads.Add(spoke);
                    spoke = new WebThread(3, t * 0.5f);
                    continue;
                }
                Vector3 sp = hub + (u * Mathf.Cos(sa) + v * Mathf.Sin(sa)) * spokeStart
                                 + normal * (inp.rng.Noise(sa * 2.3f) * spRad * 0.25f);
                spoke.pos.Add(sp);
            }
            if (spoke.Count >= 2) res.threads.Add(spoke);
            // Trim them back as the web ages past 0.1; gone by 0.3.
            if (d.age > 0.1f)
            {
                // keep falls linearly from 1 at age 0.1 to 0 at age 0.3; each spoke is cut to that
                // fraction of its points, and one left with under 2 is removed.
                float keep = 1 - (d.age - 0.1f) / 0.2f;
                // Walks backwards so RemoveAt does not shift the indices still to visit.
                for (int i = res.threads.Count - 1; i >= 0; i--)
                {
                    WebThread th = res.threads[i];
                    if (th.role != 3) continue;
                    int cut = Mathf.RoundToInt(th.Count * Mathf.Clamp01(keep));
                    if (cut < 2) res.threads.RemoveAt(i);
                    else th.pos.RemoveRange(cut, th.Count - cut);
                }
            }
        }
        res.note = "orb: " + signals + " radii, " + spP.Count + " spiral points";
        return;
    }

    /// <summary>
    /// Where the hub belongs, in world space: the plane centre moved by the requested
    /// offset, capped at a fraction of the way to the dots' outline in that direction.
    /// </summary>
    public static Vector3 PlaceHub(WebSpinInput inp, Vector3 center, Vector3 normal, Vector3 u, Vector3 v)
    {
        Vector3 wish = inp.hubOffsetWorld;
        wish -= normal * Vector3.Dot(wish, normal);
        // An offset along the normal alone does not move the hub within the plane.
        if (wish.sqrMagnitude < 1e-14f) return center;

        Vector2 dir = SpiderWebPlane.To2D(center + wish, center, u, v);
        float toward = dir.magnitude;
        if (toward < 1e-9f) return center;

        var poly2 = new List<Vector2>(inp.anchors.Count);
        for (int i = 0; i < inp.anchors.Count; i++)
            poly2.Add(SpiderWebPlane.To2D(inp.anchors[i], center, u, v));
        int seg; float f;
        float reach = SpiderWebPlane.RayToPolygon(poly2, Mathf.Atan2(dir.y, dir.x), out seg, out f);
        if (reach > 0)
        {
            // The fraction is clamped to 0.1..0.98, so the hub never reaches the outline; if the
            // ray misses the outline the offset is not capped.
            float limit = reach * Mathf.Clamp(hubInsideFraction, 0.1f, 0.98f);
            if (toward > limit) dir *= limit / toward;
        }
        return SpiderWebPlane.To3D(dir, center, u, v);
    }

    // ------------------------------------------------------------------ droplets

    /// <summary>
    /// Adhesive droplets, laid along the spiral threads only.
    /// </summary>
    public static void AddDroplets(WebSpinInput inp, WebSpinResult res)
    {
        SpiderWebData d = inp.data;
        if (!d.droplets) return;
        float t = inp.thickness;

        // Bead spacing follows the spiral spacing.
        float spacing = Mathf.Clamp(d.spacing, 0.005f, 0.5f)
                      * Mathf.Max(1e-6f, res.webSize) / Mathf.Max(0.2f, d.threads);
        float interval = Mathf.Max(t * 4, spacing / 3);
        float beadSize = t * 1.7f;

        for (int ti = 0; ti < res.threads.Count; ti++)
        {
            WebThread th = res.threads[ti];
            if (th.role != 2 || th.Count < 2) continue;
            // A random starting phase keeps the beads on neighbouring threads out of step.
            float walked = interval * inp.rng.Next();
            for (int i = 1; i < th.Count; i++)
            {
                Vector3 a = th.pos[i - 1], b = th.pos[i];
                float len = (b - a).magnitude;
                if (len < 1e-7f) continue;
                Vector3 dirn = (b - a) / len;
                while (walked < len)
                {
                    res.beads.Add(new WebBead(a + dirn * walked, dirn,
                                              beadSize * inp.Range(0.75f, 1.25f)));
                    walked += interval * inp.Range(0.7f, 1.4f);
                }
                // Carries the leftover distance into the next segment so spacing stays even across
                // the thread's corners.
                walked -= len;
            }
        }
    }

    /// <summary>
    /// Appends a 5-point tail thread at one end of `at`, extending its last direction by 35% of a
    /// random length and then falling by `inp.down` quadratically.
    /// </summary>
    static void AddTail(WebSpinInput inp, WebSpinResult res, WebThread at,
                        bool atEnd, float spacing, float thick)
    {
        // Continue the spiral a little past the break, drooping.
        Vector3 end = atEnd ? at.pos[at.Count - 1] : at.pos[0];
        Vector3 inDir = at.Count >= 2
            ? (atEnd ? at.pos[at.Count - 1] - at.pos[at.Count - 2]
                     : at.pos[0] - at.pos[1]).normalized
            : inp.down;
        float len = spacing * inp.Range(0.4f, 1.2f);
        var tail = new WebThread(6, thick * 0.8f);
        for (int i = 0; i <= 4; i++)
        {
            float f = i / 4f;
            Vector3 p = end + inDir * (len * 0.35f * f) + inp.down * (len * f * f);
            tail.pos.Add(p);
        }
        res.threads.Add(tail);
    }
}
