/*
 * Copies a readable Unity mesh's vertex attributes, skinning data and blend shape frames into
 * plain arrays, and turns each submesh into a Geometry with a flat index list. Triangle submeshes
 * keep their indices, while quad submeshes become mixed 3- and 4-sided polygons described by
 * per-polygon sizes. The bone queries come in pairs: each enumerator yields one item per matching
 * weight slot, and its Count companion returns the same number using the same tests, so callers
 * can size buffers first. Model edits these arrays in place when it mirrors geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity mesh with its original topology. Holds its available geometry data, arrays and pre-build geometries.</summary>
    public class GeometryGroup : ObjectBase
    {
        /// <summary>
        /// Kept in the mesh's order; Model.UpdateBindPose reads bind pose i for the bone at index i
        /// of its Bones list.
        /// </summary>
        public Matrix4x4[] BindPoses;
        public BlendShape[] BlendShapes;
        public BoneWeight[] BoneWeights;
        public Color[] Colors;

        /// <summary>
        /// One entry per submesh, in submesh index order, so entry i describes the mesh's submesh
        /// i.
        /// </summary>
        public Geometry[] Geometries;
        public Vector3[] Normals;
        /// <summary>
        /// When positive, the four bone queries scan only this many BoneWeights entries; zero or a
        /// negative value means the whole array is scanned.
        /// </summary>
        public int OverrideBoneWeightCount;

        public Vector4[] Tangents;
        /// <summary>
        /// Set by Model when it mirrors this group, so tangent handedness (w) is negated only on
        /// the first mirror.
        /// </summary>
        public bool TangentsFlipped;
        /// <summary>
        /// Sum of the index counts of all geometries, not divided by three, so a 4-sided polygon
        /// from a quad submesh adds four.
        /// </summary>
        public int TriangleCount;

        /// <summary>
        /// Face count: the number of polygon sizes for quad submeshes, and the index count divided
        /// by three for triangle submeshes.
        /// </summary>
        public int PolygonCount;

        public Vector2[] UV1;
        public Vector2[] UV2;
        public Vector2[] UV3;
        public Vector2[] UV4;
        public Vector3[] Vertices;

        /// <summary>
        /// Throws when the mesh is not readable, because its CPU-side arrays are needed.
        /// </summary>
        public GeometryGroup(AssetWriterContext assetWriterContext, Mesh mesh) : base(assetWriterContext, mesh.name)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            if (!mesh.isReadable)
            {
                throw new Exception($"Mesh [{mesh}] is not readable. TriLib can't export this mesh.");
            }
            // Unity's mesh getters return fresh arrays, so the in-place edits Model makes later do
            // not change the source mesh.
            Vertices = mesh.vertices;
            Normals = mesh.normals;
            Tangents = mesh.tangents;
            Colors = mesh.colors;
            UV1 = mesh.uv;
            UV2 = mesh.uv2;
            UV3 = mesh.uv3;
            UV4 = mesh.uv4;
            BoneWeights = mesh.boneWeights;
            BindPoses = mesh.bindposes;
            Geometries = new Geometry[mesh.subMeshCount];
            TriangleCount = 0;
            PolygonCount = 0;
            BlendShapes = new BlendShape[mesh.blendShapeCount];
            for (var i = 0; i < BlendShapes.Length; i++)
            {
                var blendShapeName = mesh.GetBlendShapeName(i);
                var frameCount = mesh.GetBlendShapeFrameCount(i);
                // Unity returns frame data as per-vertex deltas of position, normal and tangent;
                // each frame becomes the key at index j, carrying its weight.
                var blendShape = new BlendShape(assetWriterContext, blendShapeName, frameCount);
                for (var j = 0; j < frameCount; j++)
                {
                    var weight = mesh.GetBlendShapeFrameWeight(i, j);
                    // Frame buffers must match the mesh's vertex count, because Unity fills them
                    // per vertex.
                    var keyframeVertices = new Vector3[Vertices.Length];
                    var keyframeNormals = new Vector3[Vertices.Length];
                    var keyframeTangents = new Vector3[Vertices.Length];
                    mesh.GetBlendShapeFrameVertices(i, j, keyframeVertices, keyframeNormals, keyframeTangents);
                    var blendShapeKey = new BlendShapeKey(weight, keyframeVertices, keyframeNormals, keyframeTangents);
                    blendShape.Keys[j] = blendShapeKey;
                }
                BlendShapes[i] = blendShape;
            }
            for (var i = 0; i < Geometries.Length; i++)
            {
                var tGeometry = new Geometry(assetWriterContext);
                var topology = mesh.GetTopology(i);
                if (topology == MeshTopology.Triangles)
                {
                    tGeometry.Triangles = mesh.GetTriangles(i);
                }
                else if (topology == MeshTopology.Quads)
                {
                    var indices = mesh.GetIndices(i);
                    var triangles = new List<int>(indices.Length);
                    var polygonSizes = new List<int>(indices.Length / 4);
                    // Reads the indices four at a time, dropping a trailing group of fewer than
                    // four. A quad whose fourth index repeats its first or third is degenerate and
                    // kept as a triangle. Example: [0,1,2,2, 3,4,5,6] gives Triangles
                    // [0,1,2,3,4,5,6] and PolygonSizes [3,4], so Triangles must be sliced using
                    // PolygonSizes.
                    for (var j = 0; j + 3 < indices.Length; j += 4)
                    {
                        triangles.Add(indices[j]);
                        triangles.Add(indices[j + 1]);
                        triangles.Add(indices[j + 2]);
                        if (indices[j + 3] == indices[j + 2] || indices[j + 3] == indices[j])
                        {
                            polygonSizes.Add(3);
                        }
                        else
                        {
                            triangles.Add(indices[j + 3]);
                            polygonSizes.Add(4);
                        }
                    }
                    tGeometry.Triangles = triangles.ToArray();
                    tGeometry.PolygonSizes = polygonSizes.ToArray();
                }
                else
                {
                    // Point, line and strip submeshes get an empty index array, so the geometry
                    // still exists and Geometries stays aligned with the submeshes.
                    Debug.LogWarning($"[TriLibExporter] Mesh '{mesh.name}' submesh {i} is {topology} topology; exported with no faces.");
                    tGeometry.Triangles = new int[0];
                }
                TriangleCount += tGeometry.Triangles.Length;
                // Triangle submeshes leave PolygonSizes null, so their face count comes from three
                // indices per face.
                PolygonCount += tGeometry.PolygonSizes != null ? tGeometry.PolygonSizes.Length : tGeometry.Triangles.Length / 3;
                Geometries[i] = tGeometry;
            }
        }

        /// <summary>
        /// Yields a vertex index once for each slot that names the bone with a positive weight, so
        /// a vertex listing the same bone in two slots appears twice. The order matches
        /// GetBoneWeights, so the k-th index here pairs with the k-th weight there.
        /// </summary>
        public IEnumerable<int> GetBoneVertexIndices(int boneIndex)
        {
            if (BoneWeights != null)
            {
                var count = OverrideBoneWeightCount > 0 ? OverrideBoneWeightCount : BoneWeights.Length;
                for (var i = 0; i < count; i++)
                {
                    var boneWeight = BoneWeights[i];
                    if (boneWeight.boneIndex0 == boneIndex && boneWeight.weight0 > 0)
                    {
                        yield return i;
                    }
                    if (boneWeight.boneIndex1 == boneIndex && boneWeight.weight1 > 0)
                    {
                        yield return i;
                    }
                    if (boneWeight.boneIndex2 == boneIndex && boneWeight.weight2 > 0)
                    {
                        yield return i;
                    }
                    if (boneWeight.boneIndex3 == boneIndex && boneWeight.weight3 > 0)
                    {
                        yield return i;
                    }
                }
            }
        }

        /// <summary>
        /// Returns exactly the number of items GetBoneVertexIndices yields, using the same slot
        /// tests and scan length.
        /// </summary>
        public int GetBoneVertexIndicesCount(int boneIndex)
        {
            var bVC = 0;
            if (BoneWeights != null)
            {
                var count = OverrideBoneWeightCount > 0 ? OverrideBoneWeightCount : BoneWeights.Length;
                for (var i = 0; i < count; i++)
                {
                    var boneWeight = BoneWeights[i];
                    if (boneWeight.boneIndex0 == boneIndex && boneWeight.weight0 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex1 == boneIndex && boneWeight.weight1 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex2 == boneIndex && boneWeight.weight2 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex3 == boneIndex && boneWeight.weight3 > 0)
                    {
                        bVC++;
                    }
                }
            }
            return bVC;
        }

        /// <summary>
        /// Produces weights in the same order as GetBoneVertexIndices for the same bone; both skip
        /// zero weights, which keeps the two sequences aligned.
        /// </summary>
        public IEnumerable<float> GetBoneWeights(int boneIndex)
        {
            if (BoneWeights != null)
            {
                var count = OverrideBoneWeightCount > 0 ? OverrideBoneWeightCount : BoneWeights.Length;
                for (var i = 0; i < count; i++)
                {
                    var boneWeight = BoneWeights[i];
                    if (boneWeight.boneIndex0 == boneIndex && boneWeight.weight0 > 0)
                    {
                        yield return boneWeight.weight0;
                    }
                    if (boneWeight.boneIndex1 == boneIndex && boneWeight.weight1 > 0)
                    {
                        yield return boneWeight.weight1;
                    }
                    if (boneWeight.boneIndex2 == boneIndex && boneWeight.weight2 > 0)
                    {
                        yield return boneWeight.weight2;
                    }
                    if (boneWeight.boneIndex3 == boneIndex && boneWeight.weight3 > 0)
                    {
                        yield return boneWeight.weight3;
                    }
                }
            }
        }
        
        /// <summary>
        /// Matches GetBoneVertexIndicesCount because both apply identical tests. Example: entries
        /// {bone 2 at 0.7, bone 5 at 0.3} and {bone 2 at 1.0} give 2 for bone 2 and 1 for bone 5.
        /// </summary>
        public int GetBoneWeightsCount(int boneIndex)
        {
            var bVC = 0;
            if (BoneWeights != null)
            {
                var count = OverrideBoneWeightCount > 0 ? OverrideBoneWeightCount : BoneWeights.Length;
                for (var i = 0; i < count; i++)
                {
                    var boneWeight = BoneWeights[i];
                    if (boneWeight.boneIndex0 == boneIndex && boneWeight.weight0 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex1 == boneIndex && boneWeight.weight1 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex2 == boneIndex && boneWeight.weight2 > 0)
                    {
                        bVC++;
                    }
                    if (boneWeight.boneIndex3 == boneIndex && boneWeight.weight3 > 0)
                    {
                        bVC++;
                    }
                }
            }
            return bVC;
        }
    }
}
