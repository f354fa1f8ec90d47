using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// The open 360-degree wall a wide panorama is painted on: a cylinder of the sphere's radius,
    /// centred on y = 0, seen from inside (normals and triangles face the axis), u once round
    /// with the seam column duplicated, v from the bottom edge (0) to the top (1).
    /// </summary>
    public static class InwardLoopMesh
    {
        /// <summary>The wall height that keeps the image's pixels square: the circumference
        /// carries the width, so height = 2 pi r * h / w.</summary>
        public static float HeightFor(float radius, int imageWidth, int imageHeight)
        {
            if (imageWidth <= 0 || imageHeight <= 0) return 2f * radius;
            return 2f * Mathf.PI * radius * imageHeight / imageWidth;
        }

        /// <summary>Bands up the wall so its quads come out about square for the given slices.</summary>
        public static int StacksFor(int slices, float radius, float height)
        {
            float circumference = 2f * Mathf.PI * Mathf.Max(1e-6f, radius);
            return Mathf.Clamp(Mathf.RoundToInt(slices * height / circumference), 1, 1024);
        }

        public static Mesh Make(float radius, float height, int slices, int stacks)
        {
            return MeshBuild.MakeInwardGrid("Inward Loop", radius, height, stacks, slices,
                (theta, v) => new Vector3(Mathf.Sin(theta), 0f, Mathf.Cos(theta)));
        }

        /// <summary>Checks a wall from Make: vertex count, radius and height, normals and winding
        /// toward the axis, UVs within 0..1, seam duplicated. why says what failed.</summary>
        public static bool Validate(Mesh mesh, float radius, float height, int slices, int stacks, out string why)
        {
            why = "";
            if (mesh == null) { why = "no mesh"; return false; }
            slices = Mathf.Max(3, slices);
            stacks = Mathf.Max(1, stacks);
            int cols = slices + 1;
            Vector3[] v = mesh.vertices;
            Vector3[] n = mesh.normals;
            Vector2[] uv = mesh.uv;
            if (v.Length != (stacks + 1) * cols) { why = "expected " + ((stacks + 1) * cols) + " vertices, found " + v.Length; return false; }
            if (n == null || n.Length != v.Length || uv == null || uv.Length != v.Length) { why = "normals or UVs missing"; return false; }
            float tol = radius * 1e-3f + 1e-5f;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 radial = new Vector3(v[i].x, 0f, v[i].z);
                if (Mathf.Abs(radial.magnitude - radius) > tol) { why = "vertex " + i + " is off the wall"; return false; }
                if (Mathf.Abs(v[i].y) > height * 0.5f + tol) { why = "vertex " + i + " is above or below the wall"; return false; }
                if (Vector3.Dot(n[i], radial) >= 0f) { why = "normal " + i + " points outward"; return false; }
                if (uv[i].x < 0f || uv[i].x > 1f || uv[i].y < 0f || uv[i].y > 1f) { why = "UV " + i + " is outside 0..1"; return false; }
            }
            return MeshBuild.SeamDuplicated(v, uv, stacks, slices, "seam row ", out why) && MeshBuild.WindingInward(mesh, v, out why, true);
        }
    }
}
