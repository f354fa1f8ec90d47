/*
 * Decodes one ON_Mesh class data payload into a RhinoMeshData, given the payload's byte range and
 * the archive's chunk length size. The payload opens with vertex and face counts, then fixed
 * header fields and up to five optional parameter chunks that are skipped, then the faces with 1-,
 * 2- or 4-byte indexes. After that, the chunk version decides the rest: version 1 reads counted
 * raw arrays, and version 3 reads compressed point, normal and texture coordinate buffers. The
 * offset o is threaded through every RhinoArchive read, so fields must be consumed in file order.
 * Malformed input throws, and RhinoParser.FindMeshes catches that for each mesh and logs it.
 */
using System;
using UnityEngine;

// Reads one ON_Mesh payload (chunk versions 1 and 3) into a RhinoMeshData.
public static class RhinoMeshReader
{
    const uint AnonymousChunk = 0x40008000;
    /// <summary>
    /// Upper bound on both vertex and face counts. It is checked before any list capacity is set,
    /// so a corrupt count cannot ask for a huge allocation.
    /// </summary>
    const int MaxCount = 200000000;

    public static RhinoMeshData Read(byte[] b, int start, int end, int lengthSize)
    {
        int o = start;
        // Reading the version pair moves o past it. Any major version other than 1 or 3 is
        // rejected, because the layouts after the faces differ between those two.
        RhinoArchive.ReadChunkVersion(b, ref o, out int major, out int minor);
        if (major != 1 && major != 3)
        {
            throw new Exception("ON_Mesh chunk version " + major + "." + minor + " is not one this reader knows.");
        }

        int vertexCount = RhinoArchive.ReadInt32(b, ref o);
        int faceCount = RhinoArchive.ReadInt32(b, ref o);
        if (vertexCount < 0 || faceCount < 0 || vertexCount > MaxCount || faceCount > MaxCount)
        {
            throw new Exception("ON_Mesh counts are implausible (" + vertexCount + " vertices, "
                + faceCount + " faces).");
        }

        // Fixed header fields that are not used here.
        o += 64 + 16 + 24 + 24 + 16;
        // One more 4-byte header field is read and thrown away, only to move o past it.
        RhinoArchive.ReadInt32(b, ref o);

        // Five optional parameter chunks, each behind a presence byte.
        for (int p = 0; p < 5; p++)
        {
            // A zero presence byte means the chunk is absent and nothing follows for it, so the
            // loop goes on to the next of the five slots.
            if (RhinoArchive.ReadByte(b, ref o) == 0)
            {
                continue;
            }
            uint code = RhinoArchive.ReadUInt32(b, ref o);
            long length = RhinoArchive.ReadChunkValue(b, ref o, lengthSize);
            // Each present parameter chunk must be anonymous, have a non-negative length and end
            // within the payload. Its contents are then skipped by length, unread.
            if (code != AnonymousChunk || length < 0 || o + length > end)
            {
                throw new Exception("ON_Mesh parameter chunk is malformed.");
            }
            o += (int)length;
        }

        var mesh = new RhinoMeshData();
        // This is the start of the class data payload handed in by the caller, not the start of
        // the enclosing chunk.
        mesh.sourceOffset = start;

        int indexSize = RhinoArchive.ReadInt32(b, ref o);
        if (indexSize != 1 && indexSize != 2 && indexSize != 4)
        {
            throw new Exception("ON_Mesh face index size " + indexSize + " is not 1, 2 or 4.");
        }
        // For example, 10 faces with 2-byte indexes need 10 × 4 × 2 = 80 bytes before end. The
        // Require call then checks the same span against the array itself.
        CheckArray(o, end, faceCount, 4 * indexSize, "faces");
        RhinoArchive.Require(b, o, faceCount * 4 * indexSize, "faces");
        mesh.faces.Capacity = faceCount;
        for (int f = 0; f < faceCount; f++)
        {
            // Every face gets four slots; triangles repeat an index in the last two.
            var face = new int[4];
            for (int k = 0; k < 4; k++)
            {
                if (indexSize == 1)
                {
                    // One-byte indexes are read straight from the array (0 to 255), two-byte ones
                    // are read unsigned (0 to 65535), and four-byte ones are read signed.
                    face[k] = b[o++];
                }
                else if (indexSize == 2)
                {
                    face[k] = RhinoArchive.ReadUInt16(b, ref o);
                }
                else
                {
                    face[k] = RhinoArchive.ReadInt32(b, ref o);
                }
            }
            mesh.faces.Add(face);
        }

        // Version 1 keeps its arrays right after the faces and returns here; the compressed
        // buffers below are read only for version 3.
        if (major == 1)
        {
            ReadUncompressedArrays(b, ref o, mesh);
            return mesh;
        }

        // With zero vertices no buffer is read, and the mesh comes back with faces only, which
        // FindMeshes then drops for having no vertices.
        if (vertexCount > 0)
        {
            // When no buffer is returned (null), vertices stay empty, and the normal and texture
            // coordinate reads that follow still run.
            byte[] points = RhinoArchive.ReadCompressedBuffer(b, ref o, lengthSize, out uint size);
            if (points != null)
            {
                // Each point is three 4-byte floats, so 100 vertices need exactly 1200 bytes. A
                // mismatch here throws, whereas a mismatched normal or texture coordinate buffer
                // below is simply left out.
                if ((long)size != (long)vertexCount * 12)
                {
                    throw new Exception("ON_Mesh vertex buffer size is wrong.");
                }
                mesh.vertices.Capacity = vertexCount;
                for (int v = 0; v < vertexCount; v++)
                {
                    mesh.vertices.Add(ToVector3(points, v * 12));
                }
            }

            byte[] normals = RhinoArchive.ReadCompressedBuffer(b, ref o, lengthSize, out size);
            // Normals are kept only when there is exactly one per vertex; otherwise the list stays
            // empty and HasNormals reports false.
            if (normals != null && (long)size == (long)vertexCount * 12)
            {
                mesh.normals.Capacity = vertexCount;
                for (int v = 0; v < vertexCount; v++)
                {
                    mesh.normals.Add(ToVector3(normals, v * 12));
                }
            }

            byte[] uvs = RhinoArchive.ReadCompressedBuffer(b, ref o, lengthSize, out size);
            if (uvs != null && (long)size == (long)vertexCount * 8)
            {
                mesh.uvs.Capacity = vertexCount;
                for (int v = 0; v < vertexCount; v++)
                {
                    // Each texture coordinate is two 4-byte floats, 8 bytes per vertex; 100
                    // vertices need 800 bytes.
                    mesh.uvs.Add(new Vector2(BitConverter.ToSingle(uvs, v * 8), BitConverter.ToSingle(uvs, v * 8 + 4)));
                }
            }
        }
        return mesh;
    }

    // Throws when count items of itemSize bytes starting at o do not fit before limit.
    static void CheckArray(int o, int limit, int count, int itemSize, string what)
    {
        // The product is taken in long so large counts cannot overflow int. For example,
        // 200,000,000 items of 16 bytes is 3.2 billion, past int's range, yet it still compares
        // correctly against the bytes left.
        if (count < 0 || (long)count * itemSize > (long)limit - o)
        {
            throw new Exception("ON_Mesh " + what + " run past the end of the data (" + count + ").");
        }
    }

    static Vector3 ToVector3(byte[] buffer, int offset)
    {
        return new Vector3(BitConverter.ToSingle(buffer, offset), BitConverter.ToSingle(buffer, offset + 4),
            BitConverter.ToSingle(buffer, offset + 8));
    }

    // Version 1 meshes store counted, uncompressed vertex, normal and texture coordinate arrays.
    static void ReadUncompressedArrays(byte[] b, ref int o, RhinoMeshData mesh)
    {
        // In version 1 each array carries its own count, read here and checked against the length
        // of the whole byte array.
        int vertexCount = RhinoArchive.ReadInt32(b, ref o);
        CheckArray(o, b.Length, vertexCount, 12, "vertices");
        RhinoArchive.Require(b, o, vertexCount * 12, "vertices");
        for (int i = 0; i < vertexCount; i++)
        {
            float x = RhinoArchive.ReadSingle(b, ref o);
            float y = RhinoArchive.ReadSingle(b, ref o);
            float z = RhinoArchive.ReadSingle(b, ref o);
            mesh.vertices.Add(new Vector3(x, y, z));
        }

        // Normals follow with their own count; a count of 0 leaves the list empty, and HasNormals
        // then reports false.
        int normalCount = RhinoArchive.ReadInt32(b, ref o);
        CheckArray(o, b.Length, normalCount, 12, "normals");
        RhinoArchive.Require(b, o, normalCount * 12, "normals");
        for (int i = 0; i < normalCount; i++)
        {
            float x = RhinoArchive.ReadSingle(b, ref o);
            float y = RhinoArchive.ReadSingle(b, ref o);
            float z = RhinoArchive.ReadSingle(b, ref o);
            mesh.normals.Add(new Vector3(x, y, z));
        }

        // Texture coordinates come last, 8 bytes each; a count that differs from the vertex count
        // makes HasUvs report false.
        int uvCount = RhinoArchive.ReadInt32(b, ref o);
        CheckArray(o, b.Length, uvCount, 8, "texture coordinates");
        RhinoArchive.Require(b, o, uvCount * 8, "texture coordinates");
        for (int i = 0; i < uvCount; i++)
        {
            float u = RhinoArchive.ReadSingle(b, ref o);
            float v = RhinoArchive.ReadSingle(b, ref o);
            mesh.uvs.Add(new Vector2(u, v));
        }
    }
}
