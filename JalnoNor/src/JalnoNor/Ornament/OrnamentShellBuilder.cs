using UnityEngine;

namespace JalnoNor.Ornament
{
    // Builds a Light Shell from a painted ornament: the wall thickness at each point follows the
    // brightness of the painted picture, mapped through gamma from the thick value to the thin one.
    public static class OrnamentShellBuilder
    {
        public class Stats
        {
            public int triangles;
            public int vertices;
            public float thinnest;
            public float thickest;
            public int clamped;
            public int solidRings;
            public int segments;
            public int rings;
            public float[] thickness;
            public OrnamentGrid outer;
        }

        public static OrnamentMeshData Build(OrnamentShape shape, OrnamentShellParams sp, OrnamentLuminance image, out Stats stats)
        {
            stats = new Stats();
            // Rounds the segment count to a multiple of 24, then clamps to 48..2880. Example: 720
            // stays 720; 100 gives 96.
            int S = Mathf.Clamp((sp.segments + 12) / 24 * 24, 48, 2880);
            OrnamentGrid g = OrnamentBuilder.BodyGrid(shape, false, S, 0);
            int K = g.K;
            stats.segments = S;
            stats.rings = K;

            // Guards against swapped or zero inputs: thin is the smaller value but at least 0.01
            // mm, thick never below thin.
            float thin = Mathf.Max(0.00001f, Mathf.Min(sp.thin, sp.thick));
            float thick = Mathf.Max(thin, Mathf.Max(sp.thin, sp.thick));
            OrnamentLuminance img = image != null ? image.Blurred(sp.blurPasses) : null;

            float[] th = new float[g.pos.Length];
            float gmm = Mathf.Clamp(sp.gamma, 0.1f, 10f);
            for (int ring = 1; ring <= K; ring++)
            {
                for (int s = 0; s < S; s++)
                {
                    int ij = g.Index(ring, s);
                    // Without an image every point gets mid-grey, so the wall is the average of
                    // thin and thick.
                    float b = img != null ? Mathf.Clamp01(img.Sample(g.uv[ij].x, g.uv[ij].y)) : 0.5f;
                    if (sp.invert) b = 1f - b;
                    b = Mathf.Pow(b, gmm);
                    // b = 0 gives thick and b = 1 gives thin. Example: thin 0.6 mm, thick 3 mm, b
                    // 0.5 gives 1.8 mm.
                    th[ij] = thick + (thin - thick) * b;
                }
                // Column S duplicates column 0 for the uv seam; leaving it unset would open a gap
                // along the seam.
                th[g.Index(ring, S)] = th[g.Index(ring, 0)]; // keep the seam joined
            }
            // The bottom ring takes the mean of its neighbour ring at a pole, otherwise a copy of it.
            if (g.IsPole(0))
            {
                float mean = 0f;
                // Ring 0 is skipped in the loop above, so its thickness comes from ring 1 here.
                for (int s = 0; s < S; s++) mean += th[g.Index(1, s)];
                mean /= S;
                for (int s = 0; s <= S; s++) th[g.Index(0, s)] = mean;
            }
            else
            {
                for (int s = 0; s <= S; s++) th[g.Index(0, s)] = th[g.Index(1, s)];
            }
            stats.thinnest = float.PositiveInfinity; stats.thickest = 0f;
            for (int i = 0; i < th.Length; i++)
            {
                if (th[i] < stats.thinnest) stats.thinnest = th[i];
                if (th[i] > stats.thickest) stats.thickest = th[i];
            }

            OrnamentGrid outer = g, inner = CloneShape(g);
            // Inside relief: the painted surface stays outer and the inner surface is pushed in by
            // the varying thickness.
            if (sp.reliefInside) Offset(inner, g, th, -1f, 0f, stats);
            else
            {
                // Relief outside: the inner surface is one even thickness and the picture is pressed
                // OUT of it.
                float[] flat = new float[th.Length];
                for (int i = 0; i < flat.Length; i++) flat[i] = thin;
                Offset(inner, g, flat, -1f, 0f, stats);
                outer = CloneShape(g);
                // Grown outward from the even inner wall: the outer surface sits at th - thin from
                // the painted surface, so the total wall is th everywhere.
                Offset(outer, g, th, 1f, -thin, null);
                outer.ComputeNormals();
            }
            inner.ComputeNormals();
            stats.thickness = th;
            stats.outer = outer;

            OrnamentMeshData m = new OrnamentMeshData();
            m.AddGrid(outer, false);
            m.AddGrid(inner, true);

            // Rim band joining the top ring of the outer surface to the top ring of the inner one.
            Vector3 up = new Vector3(0f, 1f, 0f);
            // Two vertices per column, outer then inner, so each quad spans indices o0..o0+3.
            int b0 = m.vertices.Count;
            for (int s = 0; s <= S; s++)
            {
                m.Add(outer.pos[outer.Index(K, s)], up, outer.uv[outer.Index(K, s)]);
                m.Add(inner.pos[inner.Index(K, s)], up, outer.uv[outer.Index(K, s)]);
            }
            for (int s = 0; s < S; s++)
            {
                int o0 = b0 + s * 2; m.Tri(o0, o0 + 1, o0 + 2); m.Tri(o0 + 2, o0 + 1, o0 + 3);
            }
            int rimStart = m.triangles.Count - S * 6;
            Vector3 a = m.vertices[m.triangles[rimStart]], c = m.vertices[m.triangles[rimStart + 1]], d = m.vertices[m.triangles[rimStart + 2]];
            // Winding is tested on the first rim triangle only and, if it faces down, every rim
            // triangle is flipped so the band faces up.
            if (Vector3.Cross(c - a, d - a).y < 0f)
            {
                for (int i = rimStart; i + 2 < m.triangles.Count; i += 3)
                {
                    int tmp = m.triangles[i + 1]; m.triangles[i + 1] = m.triangles[i + 2]; m.triangles[i + 2] = tmp;
                }
            }

            stats.triangles = m.triangles.Count / 3;
            stats.vertices = m.vertices.Count;
            return m;
        }

        // A grid with its own positions, normals, uvs and ring radii, from which the opposing surface is grown.
        private static OrnamentGrid CloneShape(OrnamentGrid g)
        {
            return new OrnamentGrid
            {
                S = g.S, K = g.K,
                pos = (Vector3[])g.pos.Clone(), nrm = (Vector3[])g.nrm.Clone(), uv = (Vector2[])g.uv.Clone(),
                ringR = (float[])g.ringR.Clone()
            };
        }

        // target = the surface displaced along its normals by dir (+1 out of it, -1 into it) times its
        // own thickness, plus extra. Going inward, points that would come too close to the axis are held
        // back, and the rings below the first ring that stays clear of the axis collapse into a flat disc.
        private static void Offset(OrnamentGrid target, OrnamentGrid from, float[] amount, float dir, float extra, Stats stats)
        {
            int S = from.S, K = from.K;
            // Inward offsets are the only ones that are clamped against the axis and collapsed
            // into a disc.
            bool reliefInside = dir < 0f;

            // Smallest thickness, the limit the displaced surface has to clear.
            float limit = 0f;
            if (reliefInside)
            {
                limit = float.PositiveInfinity;
                for (int i = 0; i < amount.Length; i++) if (amount[i] < limit) limit = amount[i];
                limit = Mathf.Max(limit, 1e-5f);
            }

            int focus = 0; float focusR = 0f;
            // Outward offsets start solid; inward ones stay unclamped until the first ring that
            // clears the axis.
            bool solid = !reliefInside;
            for (int ring = 0; ring <= K; ring++)
            {
                bool pole = from.IsPole(ring);
                float rmin = float.PositiveInfinity;
                for (int s = 0; s < S; s++)
                {
                    int ij = from.Index(ring, s);
                    float len = dir * amount[ij] + extra;
                    Vector3 p = from.pos[ij], n = from.nrm[ij];
                    Vector3 d = p + n * len;
                    if (reliefInside && !pole)
                    {
                        float rr = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                        float front = rr > 1e-12f ? (d.x * p.x + d.z * p.z) / rr : 0f;
                        if (front < rmin) rmin = front;
                        // Only after that ring is found, so points below it are later replaced by
                        // the flat disc instead.
                        if (solid && front < limit * 0.5f)
                        {
                            // Too close to the axis: hold the point at half the limit from it.
                            float scale = rr > 1e-12f ? Mathf.Min(1f, limit * 0.5f / rr) : 0f;
                            d = new Vector3(p.x * scale, d.y, p.z * scale);
                            if (stats != null) stats.clamped++;
                        }
                    }
                    target.pos[ij] = d;
                }
                target.pos[target.Index(ring, S)] = target.pos[target.Index(ring, 0)];
                if (pole)
                {
                    // Copy the centre to the whole ring so the pole stays a single point.
                    for (int s = 1; s <= S; s++) target.pos[target.Index(ring, s)] = target.pos[target.Index(ring, 0)];
                }

                // The first ring that stays clear of the axis everywhere.
                if (reliefInside && !solid && !pole && rmin >= limit) { solid = true; focus = ring; focusR = rmin; }
            }
            // Nothing to collapse when no ring below the first one needed it.
            if (!reliefInside || focus <= 0) return;

            float ball = 0f;
            for (int s = 0; s < S; s++) ball += target.pos[target.Index(focus, s)].y;
            // The disc sits a quarter of that ring's radius below its mean height. At a bottom
            // pole it is kept at least the pole's thickness above the pole.
            float height = ball / S - 0.25f * focusR;
            if (from.IsPole(0))
            {
                float low = from.pos[from.Index(0, 0)].y + amount[from.Index(0, 0)];
                if (height < low) height = low;
            }
            Vector3 flat = new Vector3(0f, height, 0f);
            for (int ring = 0; ring < focus; ring++)
            {
                target.ringR[ring] = 0f;
                for (int s = 0; s <= S; s++) target.pos[target.Index(ring, s)] = flat;
            }
            // Ring 0 counts as part of the disc but is not included in the solid ring count.
            if (stats != null) stats.solidRings = focus - 1;
        }
    }
}
