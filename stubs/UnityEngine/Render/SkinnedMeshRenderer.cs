// Stand-in for UnityEngine.SkinnedMeshRenderer (Unity engine, not available here): keeps mesh, bones and blend-shape weights; BakeMesh poses the mesh on the CPU.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        readonly List<float> weights = new List<float>();
        Bounds? customLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        /// <summary>
        /// BakeMesh never reads quality: every vertex blends all four of its bone weights, whereas
        /// Unity limits a vertex to one or two bones under Bone1 and Bone2.
        /// </summary>
        public SkinQuality quality { get; set; }

        internal override Bounds LocalMeshBounds => customLocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : new Bounds());

        public new Bounds localBounds
        {
            get { return LocalMeshBounds; }
            set { customLocalBounds = value; }
        }

        public float GetBlendShapeWeight(int index) => index < weights.Count ? weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            while (weights.Count <= index)
            {
                weights.Add(0f);
            }
            weights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Writes the current pose into mesh, in this renderer's local space: blend shapes, then bone skinning.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null)
            {
                return;
            }
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            Vector4[] t = src.tangents;
            bool hasN = n.Length == v.Length, hasT = t.Length == v.Length;
            ApplyBlendShapes(src, v, hasN ? n : null, hasT ? t : null);

            Matrix4x4 toLocal = useScale ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse : transform.worldToLocalMatrix;
            BoneWeight[] bw = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            if (bw.Length == v.Length && bones != null && bones.Length > 0)
            {
                var skin = new Matrix4x4[bind.Length];
                for (int b = 0; b < skin.Length; b++)
                {
                    skin[b] = b < bones.Length && bones[b] != null ? toLocal * bones[b].localToWorldMatrix * bind[b] : Matrix4x4.zero;
                }
                for (int i = 0; i < v.Length; i++)
                {
                    Matrix4x4 m = Blend(skin, bw[i]);
                    v[i] = m.MultiplyPoint3x4(v[i]);
                    if (hasN)
                    {
                        n[i] = m.MultiplyVector(n[i]).normalized;
                    }
                    if (hasT)
                    {
                        Vector3 d = m.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z)).normalized;
                        t[i] = new Vector4(d.x, d.y, d.z, t[i].w);
                    }
                }
            }
            else if (useScale)
            {
                Vector3 s = transform.lossyScale;
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = Vector3.Scale(v[i], s);
                }
            }

            mesh.indexFormat = src.indexFormat;
            mesh.vertices = v;
            if (hasN)
            {
                mesh.normals = n;
            }
            if (hasT)
            {
                mesh.tangents = t;
            }
            Color[] colors = src.colors;
            if (colors.Length == v.Length)
            {
                mesh.colors = colors;
            }
            for (int ch = 0; ch < 8; ch++)
            {
                var uv = new List<Vector4>();
                src.GetUVs(ch, uv);
                if (uv.Count == v.Length)
                {
                    int dim = src.GetVertexAttributeDimension(VertexAttribute.TexCoord0 + ch);
                    if (dim == 2)
                    {
                        mesh.SetUVs(ch, uv.ConvertAll(u => (Vector2)u));
                    }
                    else if (dim == 3)
                    {
                        mesh.SetUVs(ch, uv.ConvertAll(u => (Vector3)u));
                    }
                    else
                    {
                        mesh.SetUVs(ch, uv);
                    }
                }
            }
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++)
            {
                mesh.SetIndices(src.GetIndices(s), src.GetTopology(s), s, false);
            }
            mesh.RecalculateBounds();
        }

        void ApplyBlendShapes(Mesh src, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            int count = Mathf.Min(src.blendShapeCount, weights.Count);
            var dv = new Vector3[v.Length];
            var dn = new Vector3[v.Length];
            var dt = new Vector3[v.Length];
            for (int s = 0; s < count; s++)
            {
                float w = weights[s];
                int frames = src.GetBlendShapeFrameCount(s);
                if (w == 0f || frames == 0)
                {
                    continue;
                }
                // Interpolate between the frames around w; below the first frame, from the rest pose.
                int hi = 0;
                while (hi < frames - 1 && src.GetBlendShapeFrameWeight(s, hi) < w)
                {
                    hi++;
                }
                float wHi = src.GetBlendShapeFrameWeight(s, hi);
                float wLo = hi > 0 ? src.GetBlendShapeFrameWeight(s, hi - 1) : 0f;
                float f = wHi == wLo ? 1f : (w - wLo) / (wHi - wLo);
                AddFrame(src, s, hi, f, dv, dn, dt, v, n, t);
                if (hi > 0)
                {
                    AddFrame(src, s, hi - 1, 1f - f, dv, dn, dt, v, n, t);
                }
            }
        }

        static void AddFrame(Mesh src, int shape, int frame, float f, Vector3[] dv, Vector3[] dn, Vector3[] dt, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            src.GetBlendShapeFrameVertices(shape, frame, dv, dn, dt);
            for (int i = 0; i < v.Length; i++)
            {
                v[i] += dv[i] * f;
                if (n != null)
                {
                    n[i] += dn[i] * f;
                }
                if (t != null)
                {
                    t[i] += (Vector4)(dt[i] * f);
                }
            }
        }

        static Matrix4x4 Blend(Matrix4x4[] skin, BoneWeight w)
        {
            Matrix4x4 m = Matrix4x4.zero;
            Accumulate(ref m, skin, w.boneIndex0, w.weight0);
            Accumulate(ref m, skin, w.boneIndex1, w.weight1);
            Accumulate(ref m, skin, w.boneIndex2, w.weight2);
            Accumulate(ref m, skin, w.boneIndex3, w.weight3);
            return m;
        }

        static void Accumulate(ref Matrix4x4 m, Matrix4x4[] skin, int bone, float weight)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length)
            {
                return;
            }
            for (int i = 0; i < 16; i++)
            {
                m[i] += skin[bone][i] * weight;
            }
        }
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }
}
