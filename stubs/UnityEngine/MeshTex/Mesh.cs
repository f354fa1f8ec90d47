// Stand-in for UnityEngine.Mesh (Unity engine, not available here).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        class BlendShapeFrame
        {
            public float weight;
            public Vector3[] deltaVertices;
            public Vector3[] deltaNormals;
            public Vector3[] deltaTangents;
        }

        class BlendShape
        {
            public string name;
            public List<BlendShapeFrame> frames = new List<BlendShapeFrame>();
        }

        Vector3[] positions = new Vector3[0];
        Vector3[] normalData;
        Vector4[] tangentData;
        Color[] colorData;
        Vector4[][] uvData = new Vector4[8][];
        int[] uvDimension = new int[8];
        int[] indexBuffer = new int[0];
        List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        List<BlendShape> blendShapes = new List<BlendShape>();
        List<VertexAttributeDescriptor> layout;
        Bounds meshBounds;
        bool readable = true;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; }

        public bool isReadable
        {
            get { return readable; }
        }

        public int vertexCount
        {
            get { return positions.Length; }
        }

        public Bounds bounds
        {
            get { return meshBounds; }
            set { meshBounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])positions.Clone(); }
            set { SetPositions(value ?? new Vector3[0], 0, value == null ? 0 : value.Length); }
        }

        public Vector3[] normals
        {
            get { return normalData == null ? new Vector3[0] : (Vector3[])normalData.Clone(); }
            set { normalData = Channel(value, 0, value == null ? 0 : value.Length, normalData, "normals"); }
        }

        public Vector4[] tangents
        {
            get { return tangentData == null ? new Vector4[0] : (Vector4[])tangentData.Clone(); }
            set { tangentData = Channel(value, 0, value == null ? 0 : value.Length, tangentData, "tangents"); }
        }

        public Color[] colors
        {
            get { return colorData == null ? new Color[0] : (Color[])colorData.Clone(); }
            set { colorData = Channel(value, 0, value == null ? 0 : value.Length, colorData, "colors"); }
        }

        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[colorData == null ? 0 : colorData.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = colorData[i];
                }
                return result;
            }
            set
            {
                Color[] c = value == null ? null : new Color[value.Length];
                for (int i = 0; c != null && i < c.Length; i++)
                {
                    c[i] = value[i];
                }
                colors = c;
            }
        }

        public Vector2[] uv { get { return GetUV2(0); } set { SetUV2(0, value); } }
        public Vector2[] uv2 { get { return GetUV2(1); } set { SetUV2(1, value); } }
        public Vector2[] uv3 { get { return GetUV2(2); } set { SetUV2(2, value); } }
        public Vector2[] uv4 { get { return GetUV2(3); } set { SetUV2(3, value); } }
        public Vector2[] uv5 { get { return GetUV2(4); } set { SetUV2(4, value); } }
        public Vector2[] uv6 { get { return GetUV2(5); } set { SetUV2(5, value); } }
        public Vector2[] uv7 { get { return GetUV2(6); } set { SetUV2(6, value); } }
        public Vector2[] uv8 { get { return GetUV2(7); } set { SetUV2(7, value); } }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                while (subMeshes.Count > value)
                {
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                }
                int end = 0;
                foreach (SubMeshDescriptor d in subMeshes)
                {
                    end = Math.Max(end, d.indexStart + d.indexCount);
                }
                if (end < indexBuffer.Length)
                {
                    Array.Resize(ref indexBuffer, end);
                }
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new SubMeshDescriptor(indexBuffer.Length, 0));
                }
            }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int s = 0; s < subMeshes.Count; s++)
                {
                    if (subMeshes[s].topology == MeshTopology.Triangles)
                    {
                        AppendIndices(all, s, true);
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0, true, 0);
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool keepVertexLayout)
        {
            positions = new Vector3[0];
            normalData = null;
            tangentData = null;
            colorData = null;
            uvData = new Vector4[8][];
            uvDimension = new int[8];
            indexBuffer = new int[0];
            subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            blendShapes.Clear();
            ClearBones();
            meshBounds = default(Bounds);
            if (!keepVertexLayout)
            {
                layout = null;
            }
        }

        public void MarkDynamic()
        {
        }

        public void MarkModified()
        {
        }

        /// <summary>
        /// This does nothing here. Unity's Optimize reorders the vertex and index data for the GPU
        /// vertex cache, so there the vertex order can change after the call.
        /// </summary>
        public void Optimize()
        {
        }

        /// <summary>
        /// Only the isReadable flag changes here, and every getter still returns the full data.
        /// Unity logs an error and returns empty arrays when script reads the data of a mesh that
        /// is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                readable = false;
            }
        }

        // Vertex data

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            SetVertices(inVertices, 0, inVertices == null ? 0 : inVertices.Count);
        }

        public void SetVertices(List<Vector3> inVertices, int start, int length)
        {
            SetPositions(inVertices == null ? new Vector3[0] : inVertices.GetRange(start, length).ToArray(), 0, length);
        }

        public void SetVertices(Vector3[] inVertices, int start, int length)
        {
            SetPositions(inVertices, start, length);
        }

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(positions);
        }

        public void SetNormals(Vector3[] inNormals)
        {
            normals = inNormals;
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals == null ? null : inNormals.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals, int start, int length)
        {
            normalData = Channel(inNormals == null ? null : inNormals.ToArray(), start, length, normalData, "normals");
        }

        public void SetNormals(Vector3[] inNormals, int start, int length)
        {
            normalData = Channel(inNormals, start, length, normalData, "normals");
        }

        public void GetNormals(List<Vector3> result)
        {
            result.Clear();
            if (normalData != null)
            {
                result.AddRange(normalData);
            }
        }

        public void SetTangents(Vector4[] inTangents)
        {
            tangents = inTangents;
        }

        public void SetTangents(List<Vector4> inTangents)
        {
            tangents = inTangents == null ? null : inTangents.ToArray();
        }

        public void SetTangents(Vector4[] inTangents, int start, int length)
        {
            tangentData = Channel(inTangents, start, length, tangentData, "tangents");
        }

        public void GetTangents(List<Vector4> result)
        {
            result.Clear();
            if (tangentData != null)
            {
                result.AddRange(tangentData);
            }
        }

        public void SetColors(Color[] inColors)
        {
            colors = inColors;
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors == null ? null : inColors.ToArray();
        }

        public void SetColors(Color32[] inColors)
        {
            colors32 = inColors;
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors == null ? null : inColors.ToArray();
        }

        public void SetColors(Color[] inColors, int start, int length)
        {
            colorData = Channel(inColors, start, length, colorData, "colors");
        }

        public void GetColors(List<Color> result)
        {
            result.Clear();
            if (colorData != null)
            {
                result.AddRange(colorData);
            }
        }

        public void GetColors(List<Color32> result)
        {
            result.Clear();
            result.AddRange(colors32);
        }

        // UV channels

        public void SetUVs(int channel, Vector2[] uvs)
        {
            SetUV2(channel, uvs);
        }

        public void SetUVs(int channel, Vector3[] uvs)
        {
            SetUVChannel(channel, uvs == null ? null : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, v.z, 0f)), 3);
        }

        public void SetUVs(int channel, Vector4[] uvs)
        {
            SetUVChannel(channel, uvs == null ? null : (Vector4[])uvs.Clone(), 4);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUV2(channel, uvs == null ? null : uvs.ToArray());
        }

        public void SetUVs(int channel, List<Vector2> uvs, int start, int length)
        {
            SetUV2(channel, uvs == null ? null : uvs.GetRange(start, length).ToArray());
        }

        public void SetUVs(int channel, Vector2[] uvs, int start, int length)
        {
            Vector2[] part = new Vector2[length];
            Array.Copy(uvs, start, part, 0, length);
            SetUV2(channel, part);
        }

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            SetUVs(channel, uvs == null ? null : uvs.ToArray());
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            SetUVs(channel, uvs == null ? null : uvs.ToArray());
        }

        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            Vector4[] data = UVChannel(channel);
            for (int i = 0; data != null && i < data.Length; i++)
            {
                result.Add(new Vector2(data[i].x, data[i].y));
            }
        }

        public void GetUVs(int channel, List<Vector3> result)
        {
            result.Clear();
            Vector4[] data = UVChannel(channel);
            for (int i = 0; data != null && i < data.Length; i++)
            {
                result.Add(new Vector3(data[i].x, data[i].y, data[i].z));
            }
        }

        public void GetUVs(int channel, List<Vector4> result)
        {
            result.Clear();
            Vector4[] data = UVChannel(channel);
            if (data != null)
            {
                result.AddRange(data);
            }
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            return GetVertexAttributeDimension(attr) > 0;
        }

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position:
                    return positions.Length > 0 ? 3 : 0;
                case VertexAttribute.Normal:
                    return normalData != null ? 3 : 0;
                case VertexAttribute.Tangent:
                    return tangentData != null ? 4 : 0;
                case VertexAttribute.Color:
                    return colorData != null ? 4 : 0;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices:
                    return MaxBonesPerVertex();
                default:
                    int ch = attr - VertexAttribute.TexCoord0;
                    return uvData[ch] != null ? uvDimension[ch] : 0;
            }
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = new List<VertexAttributeDescriptor>(attributes);
            Array.Resize(ref positions, vertexCount);
            normalData = null;
            tangentData = null;
            colorData = null;
            uvData = new Vector4[8][];
            uvDimension = new int[8];
            foreach (VertexAttributeDescriptor a in attributes)
            {
                switch (a.attribute)
                {
                    case VertexAttribute.Normal:
                        normalData = new Vector3[vertexCount];
                        break;
                    case VertexAttribute.Tangent:
                        tangentData = new Vector4[vertexCount];
                        break;
                    case VertexAttribute.Color:
                        colorData = new Color[vertexCount];
                        break;
                    default:
                        if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7)
                        {
                            int ch = a.attribute - VertexAttribute.TexCoord0;
                            uvData[ch] = new Vector4[vertexCount];
                            uvDimension[ch] = a.dimension;
                        }
                        break;
                }
            }
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (layout == null)
            {
                throw new InvalidOperationException("SetVertexBufferParams must be called before SetVertexBufferData.");
            }
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[count * size];
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(new IntPtr(handle.AddrOfPinnedObject().ToInt64() + (long)dataStart * size), bytes, 0, bytes.Length);
            }
            finally
            {
                handle.Free();
            }
            int stride = 0;
            foreach (VertexAttributeDescriptor a in layout)
            {
                if (a.stream == stream)
                {
                    stride += a.Size;
                }
            }
            float[] values = new float[4];
            for (int v = 0; v < count; v++)
            {
                int offset = v * stride;
                int target = meshBufferStart + v;
                foreach (VertexAttributeDescriptor a in layout)
                {
                    if (a.stream != stream)
                    {
                        continue;
                    }
                    for (int c = 0; c < 4; c++)
                    {
                        values[c] = c < a.dimension ? ReadComponent(bytes, offset, a.format, c) : (c == 3 ? 1f : 0f);
                    }
                    StoreAttribute(a, target, values);
                    offset += a.Size;
                }
            }
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                RecalculateBounds();
            }
        }

        // Indices and submeshes

        public SubMeshDescriptor GetSubMesh(int index)
        {
            return subMeshes[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= subMeshes.Count)
            {
                subMeshCount = index + 1;
            }
            subMeshes[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                UpdateSubMeshExtent(index);
            }
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)subMeshes[submesh].indexCount;
        }

        public uint GetIndexStart(int submesh)
        {
            return (uint)subMeshes[submesh].indexStart;
        }

        public uint GetBaseVertex(int submesh)
        {
            return (uint)subMeshes[submesh].baseVertex;
        }

        public MeshTopology GetTopology(int submesh)
        {
            return subMeshes[submesh].topology;
        }

        public int[] GetTriangles(int submesh)
        {
            return GetTriangles(submesh, true);
        }

        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            List<int> result = new List<int>();
            GetTriangles(result, submesh, applyBaseVertex);
            return result.ToArray();
        }

        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true)
        {
            triangles.Clear();
            if (subMeshes[submesh].topology == MeshTopology.Triangles)
            {
                AppendIndices(triangles, submesh, applyBaseVertex);
            }
        }

        public int[] GetIndices(int submesh)
        {
            return GetIndices(submesh, true);
        }

        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            List<int> result = new List<int>();
            AppendIndices(result, submesh, applyBaseVertex);
            return result.ToArray();
        }

        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true)
        {
            indices.Clear();
            AppendIndices(indices, submesh, applyBaseVertex);
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetTriangles(triangles, submesh, true, 0);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            SetIndexRange(triangles ?? new int[0], 0, triangles == null ? 0 : triangles.Length, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles == null ? null : triangles.ToArray(), submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndexRange(triangles, trianglesStart, trianglesLength, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetIndices(indices, topology, submesh, true, 0);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            SetIndexRange(indices ?? new int[0], 0, indices == null ? 0 : indices.Length, topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndexRange(indices, indicesStart, indicesLength, topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(indices == null ? null : indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        }

        // Blend shapes

        public int blendShapeCount
        {
            get { return blendShapes.Count; }
        }

        /// <summary>
        /// Nothing is checked here: frames are stored in whatever order they arrive, and delta
        /// arrays of any length are accepted. Unity refuses with an error a frame whose weight is
        /// not above the shape's last frame weight, or whose delta arrays do not match vertexCount.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendShape shape = blendShapes.Find(s => s.name == shapeName);
            if (shape == null)
            {
                shape = new BlendShape { name = shapeName };
                blendShapes.Add(shape);
            }
            shape.frames.Add(new BlendShapeFrame
            {
                weight = frameWeight,
                deltaVertices = (Vector3[])deltaVertices?.Clone(),
                deltaNormals = (Vector3[])deltaNormals?.Clone(),
                deltaTangents = (Vector3[])deltaTangents?.Clone()
            });
        }

        public void ClearBlendShapes()
        {
            blendShapes.Clear();
        }

        public string GetBlendShapeName(int shapeIndex)
        {
            return blendShapes[shapeIndex].name;
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            return blendShapes.FindIndex(s => s.name == blendShapeName);
        }

        public int GetBlendShapeFrameCount(int shapeIndex)
        {
            return blendShapes[shapeIndex].frames.Count;
        }

        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex)
        {
            return blendShapes[shapeIndex].frames[frameIndex].weight;
        }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendShapeFrame f = blendShapes[shapeIndex].frames[frameIndex];
            CopyDelta(f.deltaVertices, deltaVertices);
            CopyDelta(f.deltaNormals, deltaNormals);
            CopyDelta(f.deltaTangents, deltaTangents);
        }

        // Recalculation

        public void RecalculateBounds()
        {
            meshBounds = BoundsOf(positions, 0, positions.Length);
            for (int s = 0; s < subMeshes.Count; s++)
            {
                UpdateSubMeshExtent(s);
            }
        }

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[positions.Length];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            });
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            normalData = n;
        }

        public void RecalculateTangents()
        {
            int count = positions.Length;
            Vector4[] uv0 = uvData[0];
            Vector3[] tan = new Vector3[count];
            Vector3[] bitan = new Vector3[count];
            if (uv0 != null)
            {
                ForEachTriangle((a, b, c) =>
                {
                    Vector3 e1 = positions[b] - positions[a];
                    Vector3 e2 = positions[c] - positions[a];
                    float du1 = uv0[b].x - uv0[a].x, dv1 = uv0[b].y - uv0[a].y;
                    float du2 = uv0[c].x - uv0[a].x, dv2 = uv0[c].y - uv0[a].y;
                    float det = du1 * dv2 - du2 * dv1;
                    if (Math.Abs(det) < 1e-20f)
                    {
                        return;
                    }
                    float r = 1f / det;
                    Vector3 t = (e1 * dv2 - e2 * dv1) * r;
                    Vector3 bt = (e2 * du1 - e1 * du2) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bitan[a] += bt; bitan[b] += bt; bitan[c] += bt;
                });
            }
            Vector4[] result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = normalData != null ? normalData[i] : Vector3.zero;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-20f)
                {
                    t = Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tangentData = result;
        }

        public void CombineMeshes(CombineInstance[] combine)
        {
            CombineMeshes(combine, true, true, false);
        }

        /// <summary>
        /// hasLightmapData is never read here, so lightmap UVs are copied unchanged. Unity, when it
        /// is true, transforms the second UV channel by each CombineInstance's lightmapScaleOffset.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices = true, bool hasLightmapData = false)
        {
            List<Vector3> pos = new List<Vector3>();
            List<Vector3> nrm = new List<Vector3>();
            List<Vector4> tng = new List<Vector4>();
            List<Color> col = new List<Color>();
            List<Vector4>[] uvs = new List<Vector4>[8];
            bool anyNormals = false, anyTangents = false, anyColors = false;
            int[] dims = new int[8];
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null)
                {
                    continue;
                }
                anyNormals |= ci.mesh.normalData != null;
                anyTangents |= ci.mesh.tangentData != null;
                anyColors |= ci.mesh.colorData != null;
                for (int ch = 0; ch < 8; ch++)
                {
                    if (ci.mesh.uvData[ch] != null)
                    {
                        uvs[ch] = uvs[ch] ?? new List<Vector4>();
                        dims[ch] = Math.Max(dims[ch], ci.mesh.uvDimension[ch]);
                    }
                }
            }
            List<KeyValuePair<MeshTopology, List<int>>> parts = new List<KeyValuePair<MeshTopology, List<int>>>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null)
                {
                    continue;
                }
                int offset = pos.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 normalMat = mat.inverse.transpose;
                for (int i = 0; i < m.positions.Length; i++)
                {
                    pos.Add(mat.MultiplyPoint3x4(m.positions[i]));
                    if (anyNormals)
                    {
                        nrm.Add(m.normalData != null ? normalMat.MultiplyVector(m.normalData[i]).normalized : Vector3.zero);
                    }
                    if (anyTangents)
                    {
                        Vector4 t = m.tangentData != null ? m.tangentData[i] : new Vector4(1f, 0f, 0f, 1f);
                        Vector3 d = mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tng.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyColors)
                    {
                        col.Add(m.colorData != null ? m.colorData[i] : Color.white);
                    }
                    for (int ch = 0; ch < 8; ch++)
                    {
                        if (uvs[ch] != null)
                        {
                            uvs[ch].Add(m.uvData[ch] != null ? m.uvData[ch][i] : Vector4.zero);
                        }
                    }
                }
                List<int> idx = new List<int>();
                m.AppendIndices(idx, ci.subMeshIndex, true);
                for (int i = 0; i < idx.Count; i++)
                {
                    idx[i] += offset;
                }
                MeshTopology topo = m.subMeshes[ci.subMeshIndex].topology;
                if (mergeSubMeshes && parts.Count > 0)
                {
                    parts[0].Value.AddRange(idx);
                }
                else
                {
                    parts.Add(new KeyValuePair<MeshTopology, List<int>>(topo, idx));
                }
            }
            Clear();
            if (pos.Count > 65535)
            {
                indexFormat = IndexFormat.UInt32;
            }
            positions = pos.ToArray();
            normalData = anyNormals ? nrm.ToArray() : null;
            tangentData = anyTangents ? tng.ToArray() : null;
            colorData = anyColors ? col.ToArray() : null;
            for (int ch = 0; ch < 8; ch++)
            {
                uvData[ch] = uvs[ch] != null ? uvs[ch].ToArray() : null;
                uvDimension[ch] = dims[ch];
            }
            subMeshCount = Math.Max(1, parts.Count);
            for (int s = 0; s < parts.Count; s++)
            {
                SetIndices(parts[s].Value, parts[s].Key, s, false);
            }
            RecalculateBounds();
        }

        internal override Object InstantiateCopy()
        {
            Mesh copy = (Mesh)base.InstantiateCopy();
            copy.positions = (Vector3[])positions.Clone();
            copy.normalData = (Vector3[])normalData?.Clone();
            copy.tangentData = (Vector4[])tangentData?.Clone();
            copy.colorData = (Color[])colorData?.Clone();
            copy.uvData = new Vector4[8][];
            for (int ch = 0; ch < 8; ch++)
            {
                copy.uvData[ch] = (Vector4[])uvData[ch]?.Clone();
            }
            copy.uvDimension = (int[])uvDimension.Clone();
            copy.indexBuffer = (int[])indexBuffer.Clone();
            copy.subMeshes = new List<SubMeshDescriptor>(subMeshes);
            copy.blendShapes = new List<BlendShape>(blendShapes);
            copy.layout = layout == null ? null : new List<VertexAttributeDescriptor>(layout);
            copy.CopyBonesFrom(this);
            copy.readable = true;
            return copy;
        }

        // Internal helpers

        internal int[] IndexBuffer
        {
            get { return indexBuffer; }
        }

        internal Vector3[] Positions
        {
            get { return positions; }
        }

        internal Vector4[] UVChannel(int channel)
        {
            return uvData[channel];
        }

        // Calls visit(a, b, c) for every triangle of every triangle or quad submesh, with base vertices applied.
        internal void ForEachTriangle(Action<int, int, int> visit)
        {
            foreach (SubMeshDescriptor d in subMeshes)
            {
                int end = d.indexStart + d.indexCount;
                if (d.topology == MeshTopology.Triangles)
                {
                    for (int i = d.indexStart; i + 2 < end; i += 3)
                    {
                        visit(indexBuffer[i] + d.baseVertex, indexBuffer[i + 1] + d.baseVertex, indexBuffer[i + 2] + d.baseVertex);
                    }
                }
                else if (d.topology == MeshTopology.Quads)
                {
                    for (int i = d.indexStart; i + 3 < end; i += 4)
                    {
                        visit(indexBuffer[i] + d.baseVertex, indexBuffer[i + 1] + d.baseVertex, indexBuffer[i + 2] + d.baseVertex);
                        visit(indexBuffer[i] + d.baseVertex, indexBuffer[i + 2] + d.baseVertex, indexBuffer[i + 3] + d.baseVertex);
                    }
                }
            }
        }

        void AppendIndices(List<int> result, int submesh, bool applyBaseVertex)
        {
            SubMeshDescriptor d = subMeshes[submesh];
            int add = applyBaseVertex ? d.baseVertex : 0;
            for (int i = d.indexStart; i < d.indexStart + d.indexCount; i++)
            {
                result.Add(indexBuffer[i] + add);
            }
        }

        void SetIndexRange(int[] source, int start, int length, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0)
            {
                throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            }
            // Here a submesh index past the end grows subMeshCount to fit. Unity instead logs
            // "Submesh index is out of bounds" and leaves the mesh unchanged.
            if (submesh >= subMeshes.Count)
            {
                subMeshCount = submesh + 1;
            }
            // The indices are stored as given, without checks. Unity refuses with an error a
            // triangle list whose length is not a multiple of 3, or any index that reaches past
            // the vertex count.
            SubMeshDescriptor old = subMeshes[submesh];
            int delta = length - old.indexCount;
            int[] buffer = new int[indexBuffer.Length + delta];
            Array.Copy(indexBuffer, 0, buffer, 0, old.indexStart);
            Array.Copy(source, start, buffer, old.indexStart, length);
            int tail = old.indexStart + old.indexCount;
            Array.Copy(indexBuffer, tail, buffer, old.indexStart + length, indexBuffer.Length - tail);
            indexBuffer = buffer;
            for (int s = 0; s < subMeshes.Count; s++)
            {
                SubMeshDescriptor d = subMeshes[s];
                bool after = d.indexStart > old.indexStart || (d.indexStart == old.indexStart && s > submesh);
                if (s != submesh && after && delta != 0)
                {
                    d.indexStart += delta;
                    subMeshes[s] = d;
                }
            }
            SubMeshDescriptor desc = new SubMeshDescriptor(old.indexStart, length, topology) { baseVertex = baseVertex };
            subMeshes[submesh] = desc;
            UpdateSubMeshExtent(submesh);
            if (calculateBounds)
            {
                meshBounds = BoundsOf(positions, 0, positions.Length);
            }
        }

        void UpdateSubMeshExtent(int submesh)
        {
            SubMeshDescriptor d = subMeshes[submesh];
            int min = int.MaxValue, max = -1;
            for (int i = d.indexStart; i < d.indexStart + d.indexCount && i < indexBuffer.Length; i++)
            {
                int v = indexBuffer[i] + d.baseVertex;
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            if (max < 0)
            {
                d.firstVertex = 0;
                d.vertexCount = 0;
                d.bounds = default(Bounds);
            }
            else
            {
                d.firstVertex = min;
                d.vertexCount = max - min + 1;
                d.bounds = BoundsOf(positions, min, Math.Min(max + 1, positions.Length) - min);
            }
            subMeshes[submesh] = d;
        }

        static Bounds BoundsOf(Vector3[] points, int start, int count)
        {
            if (count <= 0)
            {
                return default(Bounds);
            }
            Vector3 min = points[start], max = points[start];
            for (int i = start + 1; i < start + count; i++)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        void SetPositions(Vector3[] source, int start, int length)
        {
            Vector3[] p = new Vector3[length];
            Array.Copy(source, start, p, 0, length);
            if (length != positions.Length)
            {
                ResizeChannel(ref normalData, length);
                ResizeChannel(ref tangentData, length);
                ResizeChannel(ref colorData, length);
                for (int ch = 0; ch < 8; ch++)
                {
                    ResizeChannel(ref uvData[ch], length);
                }
                ResizeBones(length);
            }
            positions = p;
        }

        static void ResizeChannel<T>(ref T[] channel, int length)
        {
            if (channel != null)
            {
                Array.Resize(ref channel, length);
            }
        }

        // A channel of the wrong length is refused with an error and the old one kept, as Unity does.
        T[] Channel<T>(T[] source, int start, int length, T[] current, string what)
        {
            if (source == null || length == 0)
            {
                return null;
            }
            if (length != positions.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            T[] result = new T[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        Vector2[] GetUV2(int channel)
        {
            Vector4[] data = uvData[channel];
            if (data == null)
            {
                return new Vector2[0];
            }
            Vector2[] result = new Vector2[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = new Vector2(data[i].x, data[i].y);
            }
            return result;
        }

        void SetUV2(int channel, Vector2[] values)
        {
            SetUVChannel(channel, values == null ? null : Array.ConvertAll(values, v => new Vector4(v.x, v.y, 0f, 0f)), 2);
        }

        void SetUVChannel(int channel, Vector4[] values, int dimension)
        {
            if (channel < 0 || channel > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(channel));
            }
            Vector4[] old = uvData[channel];
            uvData[channel] = Channel(values, 0, values == null ? 0 : values.Length, old, "uv");
            if (uvData[channel] != old)
            {
                uvDimension[channel] = uvData[channel] == null ? 0 : dimension;
            }
        }

        static void CopyDelta(Vector3[] source, Vector3[] target)
        {
            if (target == null)
            {
                return;
            }
            if (source == null)
            {
                Array.Clear(target, 0, target.Length);
            }
            else
            {
                Array.Copy(source, target, Math.Min(source.Length, target.Length));
            }
        }

        static float ReadComponent(byte[] bytes, int offset, VertexAttributeFormat format, int c)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32:
                    return BitConverter.ToSingle(bytes, offset + 4 * c);
                case VertexAttributeFormat.Float16:
                    return HalfConverter.ToFloat(BitConverter.ToUInt16(bytes, offset + 2 * c));
                case VertexAttributeFormat.UNorm8:
                    return bytes[offset + c] / 255f;
                case VertexAttributeFormat.SNorm8:
                    return Math.Max(-1f, (sbyte)bytes[offset + c] / 127f);
                case VertexAttributeFormat.UNorm16:
                    return BitConverter.ToUInt16(bytes, offset + 2 * c) / 65535f;
                case VertexAttributeFormat.SNorm16:
                    return Math.Max(-1f, BitConverter.ToInt16(bytes, offset + 2 * c) / 32767f);
                case VertexAttributeFormat.UInt8:
                    return bytes[offset + c];
                case VertexAttributeFormat.SInt8:
                    return (sbyte)bytes[offset + c];
                case VertexAttributeFormat.UInt16:
                    return BitConverter.ToUInt16(bytes, offset + 2 * c);
                case VertexAttributeFormat.SInt16:
                    return BitConverter.ToInt16(bytes, offset + 2 * c);
                case VertexAttributeFormat.UInt32:
                    return BitConverter.ToUInt32(bytes, offset + 4 * c);
                default:
                    return BitConverter.ToInt32(bytes, offset + 4 * c);
            }
        }

        void StoreAttribute(VertexAttributeDescriptor a, int v, float[] x)
        {
            switch (a.attribute)
            {
                case VertexAttribute.Position:
                    positions[v] = new Vector3(x[0], x[1], x[2]);
                    break;
                case VertexAttribute.Normal:
                    normalData[v] = new Vector3(x[0], x[1], x[2]);
                    break;
                case VertexAttribute.Tangent:
                    tangentData[v] = new Vector4(x[0], x[1], x[2], x[3]);
                    break;
                case VertexAttribute.Color:
                    colorData[v] = new Color(x[0], x[1], x[2], x[3]);
                    break;
                default:
                    if (a.attribute >= VertexAttribute.TexCoord0 && a.attribute <= VertexAttribute.TexCoord7)
                    {
                        uvData[a.attribute - VertexAttribute.TexCoord0][v] = new Vector4(x[0], x[1], a.dimension > 2 ? x[2] : 0f, a.dimension > 3 ? x[3] : 0f);
                    }
                    break;
            }
        }
    }
}
