using UnityEngine;

namespace JalnoNor.Planet
{
    /// <summary>
    /// The six faces of the planet: each is a tan-corrected cube-map face, the face point f(a,b) = normalize(N + U*tan(a*pi/4) + V*tan(b*pi/4)) for a,b in -1..1, which spreads the cells more evenly than the plain normalized grid. Face 0 is +X, 1 is -X, 2 is +Y, 3 is -Y, 4 is +Z, 5 is -Z; at a=0,b=0 each face's point is its N.
    /// </summary>
    public static class PlanetFaces
    {
        public const int Count = 6;
        const float QuarterPi = 0.7853982f;

        /// <summary>
        /// The N, U and V arrays are indexed by face, so their order must match the face numbers in
        /// FaceOf and the class summary.
        /// </summary>
        public static readonly Vector3[] N = new Vector3[]
        {
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f),
            new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f)
        };
        public static readonly Vector3[] U = new Vector3[]
        {
            new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f),
            new Vector3(1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f)
        };
        public static readonly Vector3[] V = new Vector3[]
        {
            new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, -1f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 0f)
        };

        public static Vector3 Dir(int f, float a, float b)
        {
            // tan(a*pi/4) maps -1..1 onto -1..1 on the face plane, with the samples crowded toward
            // the edges, so cells on the sphere come out closer to equal.
            float lx = Mathf.Tan(a * QuarterPi), ly = Mathf.Tan(b * QuarterPi);
            return (N[f] + U[f] * lx + V[f] * ly).normalized;
        }

        /// <summary>
        /// The direction's parameters on the face. False when the direction does not lie in the face's hemisphere.
        /// </summary>
        public static bool Project(Vector3 d, int f, out float a, out float b)
        {
            float s = Vector3.Dot(d, N[f]);
            // Directions at or behind the face's horizon (dot of 1e-4 or less) have no finite
            // projection.
            if (s <= 1e-4f) { a = 0f; b = 0f; return false; }
            // Inverse of Dir: atan of the plane coordinate, divided by pi/4, so
            // Project(Dir(f,a,b)) gives back a and b.
            a = Mathf.Atan(Vector3.Dot(d, U[f]) / s) / QuarterPi;
            b = Mathf.Atan(Vector3.Dot(d, V[f]) / s) / QuarterPi;
            return true;
        }

        /// <summary>
        /// The face whose axis the direction leans hardest along (ties go to x before y before z).
        /// </summary>
        public static int FaceOf(Vector3 d)
        {
            float ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y), az = Mathf.Abs(d.z);
            if (ax >= ay && ax >= az) return d.x >= 0f ? 0 : 1;
            if (ay >= az) return d.y >= 0f ? 2 : 3;
            return d.z >= 0f ? 4 : 5;
        }
    }
}
