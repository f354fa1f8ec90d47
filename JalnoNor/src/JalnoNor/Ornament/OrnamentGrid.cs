// A body of revolution as a grid: K+1 rings of S+1 points (column S repeats column 0 for the uv seam).

using UnityEngine;

namespace JalnoNor.Ornament
{
    public class OrnamentGrid
    {
        public int S;
        public int K;
        public Vector3[] pos;
        public Vector3[] nrm;
        public Vector2[] uv;
        public float[] ringR;

        public int Index(int ring, int s)
        {
            return ring * (S + 1) + s;
        }

        // A ring whose radius is (near) zero: all its points sit on the axis.
        public bool IsPole(int ring)
        {
            return ringR == null || ring < 0 || ring >= ringR.Length || ringR[ring] <= 1e-6f;
        }

        // Area-weighted vertex normals from the grid's quads, turned so that they point away from the axis
        // on the whole, with the seam columns shared and each pole given the mean of its ring.
        public void ComputeNormals()
        {
            if (nrm == null || nrm.Length != pos.Length) nrm = new Vector3[pos.Length];
            for (int i = 0; i < nrm.Length; i++) nrm[i] = Vector3.zero;
            for (int ring = 0; ring < K; ring++)
            {
                for (int s = 0; s < S; s++)
                {
                    int a = Index(ring, s), b = Index(ring, s + 1), c = Index(ring + 1, s + 1), d = Index(ring + 1, s);
                    Vector3 n = Vector3.Cross(pos[c] - pos[a], pos[b] - pos[d]);
                    nrm[a] += n; nrm[b] += n; nrm[c] += n; nrm[d] += n;
                }
            }
            for (int ring = 0; ring <= K; ring++)
            {
                int first = Index(ring, 0), last = Index(ring, S);
                Vector3 seam = nrm[first] + nrm[last];
                nrm[first] = seam; nrm[last] = seam;
                if (IsPole(ring))
                {
                    Vector3 sum = Vector3.zero;
                    for (int s = 0; s < S; s++) sum += nrm[Index(ring, s)];
                    for (int s = 0; s <= S; s++) nrm[Index(ring, s)] = sum;
                }
            }
            float outward = 0f;
            for (int i = 0; i < pos.Length; i++) outward += nrm[i].x * pos[i].x + nrm[i].z * pos[i].z;
            float sign = outward < 0f ? -1f : 1f;
            for (int i = 0; i < nrm.Length; i++)
            {
                Vector3 n = nrm[i] * sign;
                float len = n.magnitude;
                nrm[i] = len > 1e-12f ? n / len : Vector3.up;
            }
        }
    }
}
