using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// A piece of cloth or trim that FabricPose moves: each vertex's point in the flat pattern (xy),
    /// how far it sits off the cloth (offsets) and which curtain panel it belongs to, the mesh it
    /// drives and the solid look of trim pieces.
    /// </summary>
    public class FabricPosable
    {
        public string name = "Fabric";
        public Mesh mesh;
        public Vector2[] xy;
        public float[] offsets;
        public byte[] panel;
        /// <summary>Scratch buffer for posed positions, one per vertex.</summary>
        public Vector3[] work;

        public Color color = Color.white;
        public float smoothness = 0.1f;
        public float metallic;

        public int Count { get { return xy != null ? xy.Length : 0; } }

        public static FabricPosable Create(string name, Vector2[] xy, float[] offsets, byte[] panel, Vector2[] uv, int[] triangles)
        {
            FabricPosable p = new FabricPosable
            {
                name = name,
                xy = xy,
                offsets = offsets,
                panel = panel ?? new byte[xy.Length],
                work = new Vector3[xy.Length],
            };
            Mesh m = new Mesh { name = name };
            if (xy.Length > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            for (int i = 0; i < xy.Length; i++) p.work[i] = new Vector3(xy[i].x, xy[i].y, -p.OffsetAt(i));
            m.vertices = p.work;
            if (uv != null && uv.Length == xy.Length) m.uv = uv;
            m.triangles = triangles;
            m.RecalculateNormals();
            m.RecalculateBounds();
            m.MarkDynamic();
            p.mesh = m;
            return p;
        }

        /// <summary>Posed positions for the context, in a new array; the mesh is left alone.</summary>
        public Vector3[] PositionsFor(FabricPoseContext ctx)
        {
            Vector3[] result = new Vector3[Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = FabricPose.Place(ctx, xy[i], OffsetAt(i), panel != null && i < panel.Length ? panel[i] : 0);
            return result;
        }

        /// <summary>Moves the mesh's vertices into the context's pose.</summary>
        public void Pose(FabricPoseContext ctx)
        {
            if (mesh == null || xy == null) return;
            int n = Mathf.Min(Count, mesh.vertexCount);
            if (work == null || work.Length != mesh.vertexCount) work = mesh.vertices;
            for (int i = 0; i < n; i++)
                work[i] = FabricPose.Place(ctx, xy[i], OffsetAt(i), panel != null && i < panel.Length ? panel[i] : 0);
            mesh.vertices = work;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        private float OffsetAt(int i)
        {
            return offsets != null && i < offsets.Length ? offsets[i] : 0f;
        }
    }
}
