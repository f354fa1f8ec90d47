using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Where each point of the cloth goes for a scene. Cloth coordinates are metres in the flat
    /// pattern (x across, y up; a flag's hoist is x = 0, a curtain hangs from y = H). Floor: on the
    /// ground (XZ) with soft ridges and a curling corner. Flying: pinned along x = 0, drooping when
    /// calm and rippling in the wind. Window: hung from a rod, pleated and gathered, the hem swaying.
    /// Flat lays the pattern in the XY plane. The piece is centred on the origin.
    /// </summary>
    public static class FabricPose
    {
        public static FabricPoseContext MakeContext(FabricSettings s, float time, bool flat)
        {
            FabricPoseContext c = new FabricPoseContext
            {
                scene = s.Scene,
                kind = s.kind,
                flat = flat,
                time = time,
                W = s.W,
                H = s.H,
                wind = Mathf.Clamp01(s.wind),
                wrinkles = Mathf.Clamp01(s.wrinkles),
                curl = Mathf.Clamp01(s.curl),
                stiffness = Mathf.Clamp01(s.stiffness),
                weight = Mathf.Clamp01(s.weight),
                fullness = Mathf.Clamp01(s.fullness),
                pleatWidth = Mathf.Max(0.02f, s.pleatWidthMm * 0.001f),
                open = Mathf.Max(0f, s.openMm * 0.001f),
                panels = s.panels,
                seed = s.seed,
            };
            c.curlCorner = Mathf.FloorToInt(Hash(s.seed, 7) * 4f) & 3;
            c.ridgePoints = new Vector2[3];
            c.ridgeDirs = new Vector2[3];
            for (int i = 0; i < 3; i++)
            {
                c.ridgePoints[i] = new Vector2(Hash(s.seed, 11 + i) * c.W, Hash(s.seed, 23 + i) * c.H);
                float a = Hash(s.seed, 37 + i) * Mathf.PI;
                c.ridgeDirs[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            return c;
        }

        /// <summary>A repeatable pseudo-random value in 0..1 for a pair of integers.</summary>
        public static float Hash(int a, int b)
        {
            unchecked
            {
                uint h = (uint)a * 0x9E3779B1u ^ ((uint)b + 0x7F4A7C15u) * 0x85EBCA77u;
                h ^= h >> 16;
                h *= 0x7FEB352Du;
                h ^= h >> 15;
                h *= 0x846CA68Bu;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>The posed position of cloth point p, lifted by offset off the cloth's front face.</summary>
        public static Vector3 Place(FabricPoseContext c, Vector2 p, float offset, int panel)
        {
            if (c.flat) return new Vector3(p.x - c.W * 0.5f, p.y - c.H * 0.5f, -offset);
            switch (c.scene)
            {
                case FabricScene.Floor: return Floor(c, p, offset);
                case FabricScene.Window: return Hang(c, p, offset, panel);
                default: return Fly(c, p, offset);
            }
        }

        private static Vector3 Floor(FabricPoseContext c, Vector2 p, float offset)
        {
            float h = 0f;
            float sigma = 0.04f * Mathf.Min(c.W, c.H) + 0.01f;
            for (int i = 0; i < c.ridgePoints.Length; i++)
            {
                Vector2 d = p - c.ridgePoints[i];
                float across = d.x * -c.ridgeDirs[i].y + d.y * c.ridgeDirs[i].x;
                float along = Vector2.Dot(d, c.ridgeDirs[i]);
                float fade = Mathf.Exp(-along * along / (0.25f * c.W * c.W + 1e-4f));
                h += Mathf.Exp(-across * across / (sigma * sigma)) * fade;
            }
            h *= c.wrinkles * 0.02f * (1f - 0.5f * c.stiffness);

            Vector2 corner = new Vector2((c.curlCorner & 1) == 0 ? 0f : c.W, (c.curlCorner & 2) == 0 ? 0f : c.H);
            float r = 0.35f * Mathf.Min(c.W, c.H);
            float dist = Vector2.Distance(p, corner);
            if (dist < r)
            {
                float t = 1f - dist / r;
                h += c.curl * r * 0.6f * t * t;
            }
            return new Vector3(p.x - c.W * 0.5f, h + offset, p.y - c.H * 0.5f);
        }

        private static Vector3 Fly(FabricPoseContext c, Vector2 p, float offset)
        {
            float u = Mathf.Clamp01(p.x / c.W);
            float droop = (1f - c.wind) * (0.35f + 0.5f * c.weight) * (Mathf.PI * 0.5f) * Mathf.Pow(u, 1.5f);
            float x = Mathf.Max(0f, p.x);
            float px = p.x < 0f ? p.x : x * Mathf.Cos(droop);
            float py = p.y - x * Mathf.Sin(droop);
            float amp = c.W * (0.03f + 0.07f * c.wind) * (1f - 0.6f * c.stiffness);
            float k = 2f * Mathf.PI / (c.W * (0.5f + 0.5f * c.stiffness));
            float omega = 1.5f + 7f * c.wind;
            float z = amp * u * Mathf.Sin(k * x - omega * c.time + 0.8f * p.y / c.H);
            return new Vector3(px - c.W * 0.5f, py - c.H * 0.5f, z - offset);
        }

        private static Vector3 Hang(FabricPoseContext c, Vector2 p, float offset, int panel)
        {
            float gather = 1f - 0.4f * c.fullness;
            float x;
            if (c.panels == 2)
            {
                float half = c.W * 0.5f;
                float open = Mathf.Min(c.open, c.W * 0.9f);
                float squeeze = Mathf.Max(0.1f, (half - open * 0.5f) / half) * gather;
                x = panel == 1 ? c.W - (c.W - p.x) * squeeze : p.x * squeeze;
            }
            else
            {
                x = c.W * 0.5f + (p.x - c.W * 0.5f) * gather;
            }
            float fromTop = Mathf.Clamp01((c.H - p.y) / c.H);
            float z = c.fullness * c.pleatWidth * 0.3f * Mathf.Sin(2f * Mathf.PI * p.x / c.pleatWidth);
            z += c.wind * 0.04f * c.H * fromTop * fromTop * Mathf.Sin((1f + 2f * c.wind) * c.time + 3f * p.x / c.W + c.seed);
            return new Vector3(x - c.W * 0.5f, p.y - c.H * 0.5f, z - offset);
        }
    }
}
