using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Swaps the CONTENTS of two UV channels on one mesh. Only the vertex
/// attributes move: the triangle list and the vertices themselves are not
/// touched, so every face stays exactly where it was. Swapping UV0 and UV1
/// means the model that was rendering with its second UV set now renders with
/// its first.
///
/// Works for every UV dimension the mesh declares (float2/3/4), because the
/// data moves together with its own width - rebuilding 3-wide texcoords as
/// float2 would silently drop the third component.
///
/// A swap is its own inverse, so undo / redo is just another call.
/// </summary>
public static class MeshUVChannelSwap
{
    /// <summary>Whether the mesh has any data on this channel.</summary>
    public static bool HasChannel(Mesh mesh, int channel)
    {
        // Unity meshes carry UV channels 0 to 7, TexCoord0 through TexCoord7; other numbers count
        // as absent.
        if (mesh == null || channel < 0 || channel > 7) return false;
        return mesh.HasVertexAttribute((VertexAttribute)((int)VertexAttribute.TexCoord0 + channel));
    }

    /// <summary>Swaps channels a and b in place. Returns false (with a reason) when
    /// there is nothing to swap or the mesh cannot be touched.</summary>
    public static bool Swap(Mesh mesh, int a, int b, out string reason)
    {
        reason = "";
        if (mesh == null) { reason = "no mesh"; return false; }
        if (a == b) { reason = "same channel"; return false; }
        if (a < 0 || a > 7 || b < 0 || b > 7) { reason = "channel out of range"; return false; }
        if (!mesh.isReadable) { reason = "the mesh is not readable"; return false; }
        // Channel a may be empty (its data just moves over); an empty b is refused.
        if (!HasChannel(mesh, b)) { reason = "UV" + b + " is empty on this mesh"; return false; }

        // An empty a has dimension 0; WriteChannel then clears b, so the swap still moves b's data
        // into a.
        int dimA = HasChannel(mesh, a) ? mesh.GetVertexAttributeDimension((VertexAttribute)((int)VertexAttribute.TexCoord0 + a)) : 0;
        int dimB = mesh.GetVertexAttributeDimension((VertexAttribute)((int)VertexAttribute.TexCoord0 + b));

        var da = new List<Vector4>();
        var db = new List<Vector4>();
        // GetUVs into Vector4 lists reads any width; the real width is kept apart in dimA and
        // dimB.
        if (dimA > 0) mesh.GetUVs(a, da);
        mesh.GetUVs(b, db);

        // Tangents follow UV0, so they need rebuilding when UV0 changes.
        bool hasTangent = mesh.HasVertexAttribute(VertexAttribute.Tangent);

        WriteChannel(mesh, a, db, dimB);
        // Both channels were read into lists before either write, so writing a cannot spoil b's
        // data.
        WriteChannel(mesh, b, da, dimA);

        if (hasTangent && (a == 0 || b == 0))
            MeshTangentSanitizer.RecalculateAndSanitize(mesh);
        return true;
    }

    private static void WriteChannel(Mesh mesh, int channel, List<Vector4> data, int dim)
    {
        if (dim <= 0 || data == null || data.Count == 0)
        {
            // An empty list clears the channel, the case where the other side of the swap was
            // empty.
            mesh.SetUVs(channel, new List<Vector2>());
            return;
        }
        if (dim == 2)
        {
            var v = new List<Vector2>(data.Count);
            for (int i = 0; i < data.Count; i++) v.Add(new Vector2(data[i].x, data[i].y));
            mesh.SetUVs(channel, v);
        }
        else if (dim == 3)
        {
            var v = new List<Vector3>(data.Count);
            for (int i = 0; i < data.Count; i++) v.Add(new Vector3(data[i].x, data[i].y, data[i].z));
            mesh.SetUVs(channel, v);
        }
        else
        {
            // Any width other than 2 or 3, which is 4 here, is written as the Vector4 list
            // unchanged.
            mesh.SetUVs(channel, data);
        }
    }
}
