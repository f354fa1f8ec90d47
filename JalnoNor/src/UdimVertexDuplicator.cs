using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Appends copies of existing vertices to a mesh.
///
/// Each copy carries its source vertex's position, normal, tangent,
/// colour, every UV set, skin weights and blend shape deltas. Bind
/// poses are kept as they were.
/// </summary>
public static class UdimVertexDuplicator
{
    /// <summary>
    /// Appends copies of the listed source vertices to the end of the
    /// mesh's vertex buffers.
    ///
    /// The buffers are read into managed lists, grown there, then the
    /// mesh is cleared and everything is handed back over the Set calls.
    /// </summary>
    public static void AppendCopies(Mesh mesh, List<int> sources)
    {
        if (mesh == null || sources == null || sources.Count == 0)
        {
            return;
        }

        // Copies are indexed from original onward: the first source becomes vertex original, the
        // next original + 1.
        int original = mesh.vertexCount;
        int total = original + sources.Count;

        // Everything the mesh already has, read once and grown in
        // managed memory. Each Get* returns a fresh array, so the
        // lists are the only copy that matters; they are handed back
        // over the Set* calls at the end.
        List<Vector3> verts = new List<Vector3>(total);
        mesh.GetVertices(verts);

        List<Vector3> normals = new List<Vector3>(total);
        mesh.GetNormals(normals);

        List<Vector4> tangents = new List<Vector4>(total);
        mesh.GetTangents(tangents);

        List<Color> colors = new List<Color>(total);
        mesh.GetColors(colors);

        // Every UV set the mesh has. Each set's dimension is remembered,
        // then given back to the mesh at the same value.
        List<Vector4>[] uvs = new List<Vector4>[8];
        int[] dimension = new int[8];
        for (int ch = 0; ch < 8; ch++)
        {
            VertexAttribute attr = VertexAttribute.TexCoord0 + ch;
            if (!mesh.HasVertexAttribute(attr))
            {
                continue;
            }

            dimension[ch] = mesh.GetVertexAttributeDimension(attr);
            uvs[ch] = new List<Vector4>(total);
            mesh.GetUVs(ch, uvs[ch]);
        }

        // The skinning arrays. The API offers no way to append to them,
        // only to read them in full and set them in full. A copy takes
        // its source's entries.
        byte[] counts = null;
        BoneWeight1[] weights = null;
        if (mesh.HasVertexAttribute(VertexAttribute.BlendWeight)
            || mesh.HasVertexAttribute(VertexAttribute.BlendIndices))
        {
            NativeArray<byte> countArr = mesh.GetBonesPerVertex();
            NativeArray<BoneWeight1> weightArr = mesh.GetAllBoneWeights();
            // Skinning is only carried over when there is one count per vertex; otherwise the
            // copies get no skin weights.
            if (countArr.Length == original)
            {
                counts = countArr.ToArray();
                weights = weightArr.ToArray();
            }
        }

        // The rig's bind poses, read before Clear and set back after it.
        Matrix4x4[] bindposes = mesh.bindposes;

        // Blend shapes, read whole. Each frame's deltas are grown with
        // the copies' entries and re-added once the mesh is rebuilt.
        int blendShapeCount = mesh.blendShapeCount;
        List<string> shapeNames = new List<string>();
        List<List<float>> shapeWeights = new List<List<float>>();
        List<List<Vector3[]>> shapeVerts = new List<List<Vector3[]>>();
        List<List<Vector3[]>> shapeNormals = new List<List<Vector3[]>>();
        List<List<Vector3[]>> shapeTangents = new List<List<Vector3[]>>();
        for (int s = 0; s < blendShapeCount; s++)
        {
            shapeNames.Add(mesh.GetBlendShapeName(s));

            int frames = mesh.GetBlendShapeFrameCount(s);
            List<float> weightList = new List<float>();
            List<Vector3[]> vertList = new List<Vector3[]>();
            List<Vector3[]> normList = new List<Vector3[]>();
            List<Vector3[]> tanList = new List<Vector3[]>();

            for (int f = 0; f < frames; f++)
            {
                // Sized to the vertex count because GetBlendShapeFrameVertices fills one delta per
                // vertex.
                Vector3[] dv = new Vector3[original];
                Vector3[] dn = new Vector3[original];
                Vector3[] dt = new Vector3[original];
                mesh.GetBlendShapeFrameVertices(s, f, dv, dn, dt);

                weightList.Add(mesh.GetBlendShapeFrameWeight(s, f));
                vertList.Add(Grow(dv, sources));
                normList.Add(Grow(dn, sources));
                tanList.Add(Grow(dt, sources));
            }

            shapeWeights.Add(weightList);
            shapeVerts.Add(vertList);
            shapeNormals.Add(normList);
            shapeTangents.Add(tanList);
        }

        // The copies themselves: each takes its source vertex's attributes.
        for (int i = 0; i < sources.Count; i++)
        {
            int v = sources[i];

            verts.Add(verts[v]);
            // An attribute is only copied when it has one entry per vertex; a missing attribute
            // comes back as an empty list and stays empty.
            if (normals.Count == original)   normals.Add(normals[v]);
            if (tangents.Count == original)  tangents.Add(tangents[v]);
            if (colors.Count == original)    colors.Add(colors[v]);

            for (int ch = 0; ch < 8; ch++)
            {
                if (uvs[ch] != null && uvs[ch].Count >= original)
                {
                    uvs[ch].Add(uvs[ch][v]);
                }
            }
        }

        // Blend shapes are cleared before Clear so the re-added frames are the only ones; the
        // grown arrays already hold the old deltas.
        mesh.ClearBlendShapes();
        mesh.Clear(true);

        // Past 65,535 vertices a 16-bit index buffer cannot address
        // them all.
        if (total > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.SetVertices(verts);

        // Comparing against total sets back only attributes that were grown for every copy.
        if (normals.Count == total)
        {
            mesh.SetNormals(normals);
        }
        if (tangents.Count == total)
        {
            mesh.SetTangents(tangents);
        }
        if (colors.Count == total)
        {
            mesh.SetColors(colors);
        }
        for (int ch = 0; ch < 8; ch++)
        {
            if (uvs[ch] != null && uvs[ch].Count == total)
            {
                SetUvs(mesh, ch, uvs[ch], dimension[ch]);
            }
        }

        // Skinning is split the way the API splits it: how many
        // influences each vertex has, then one flat list holding every
        // vertex's influences run one after another. Reading back which
        // of those belong to vertex N means summing the counts of the
        // vertices before it.
        if (counts != null)
        {
            // Offset example: counts 2, 3, 1 give offsets 0, 2, 5, so vertex 2's weights start at
            // entry 5.
            int[] offset = new int[original];
            int running = 0;
            for (int i = 0; i < original; i++)
            {
                offset[i] = running;
                running += counts[i];
            }

            List<byte> grownCounts = new List<byte>(total);
            // Capacity assumes up to four influences per copy; a list grows past it if needed.
            List<BoneWeight1> grownWeights = new List<BoneWeight1>(weights.Length + sources.Count * 4);
            grownCounts.AddRange(counts);
            grownWeights.AddRange(weights);
            for (int i = 0; i < sources.Count; i++)
            {
                int v = sources[i];
                byte n = counts[v];
                grownCounts.Add(n);
                for (int k = 0; k < n; k++)
                {
                    grownWeights.Add(weights[offset[v] + k]);
                }
            }

            // Temp allocations are disposed straight after SetBoneWeights, which has copied them
            // by then.
            NativeArray<byte> countOut = new NativeArray<byte>(grownCounts.ToArray(), Allocator.Temp);
            NativeArray<BoneWeight1> weightOut = new NativeArray<BoneWeight1>(grownWeights.ToArray(), Allocator.Temp);
            mesh.SetBoneWeights(countOut, weightOut);
            countOut.Dispose();
            weightOut.Dispose();
        }

        // Clear(true) keeps the vertex layout, but bind poses are set back explicitly after it.
        if (bindposes != null && bindposes.Length > 0)
        {
            mesh.bindposes = bindposes;
        }

        for (int s = 0; s < blendShapeCount; s++)
        {
            for (int f = 0; f < shapeWeights[s].Count; f++)
            {
                // Frames are re-added in the order read, which AddBlendShapeFrame needs since
                // frame weights must rise.
                mesh.AddBlendShapeFrame(shapeNames[s], shapeWeights[s][f],
                    shapeVerts[s][f], shapeNormals[s][f], shapeTangents[s][f]);
            }
        }
    }

    /// <summary>
    /// Sets a UV channel back to the dimension it was read with.
    ///
    /// SetUVs infers a channel's dimension from the list's element
    /// type, so a 2-component channel must go in as Vector2,
    /// a 3-component one as Vector3, and only a 4-component one as
    /// Vector4.
    /// </summary>
    public static void SetUvs(Mesh mesh, int channel, List<Vector4> values, int dimension)
    {
        // A dimension of 0 or 1 is also sent as Vector2, so such a channel comes back with 2
        // components.
        if (dimension <= 2)
        {
            List<Vector2> outgoing = new List<Vector2>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                outgoing.Add(new Vector2(values[i].x, values[i].y));
            }
            mesh.SetUVs(channel, outgoing);
            return;
        }

        if (dimension == 3)
        {
            List<Vector3> outgoing = new List<Vector3>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                outgoing.Add(new Vector3(values[i].x, values[i].y, values[i].z));
            }
            mesh.SetUVs(channel, outgoing);
            return;
        }

        mesh.SetUVs(channel, values);
    }

    /// <summary>An array with each source vertex's entry appended.</summary>
    private static Vector3[] Grow(Vector3[] source, List<int> sources)
    {
        Vector3[] grown = new Vector3[source.Length + sources.Count];
        System.Array.Copy(source, grown, source.Length);
        for (int i = 0; i < sources.Count; i++)
        {
            // Copies sit after the originals, in the same order as sources, matching the vertex
            // buffer layout.
            grown[source.Length + i] = source[sources[i]];
        }
        return grown;
    }
}
