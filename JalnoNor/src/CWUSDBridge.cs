/*
 * Imports a USD model through native CWUSD calls and builds a Unity GameObject hierarchy from it.
 * TryLoad opens a native handle and checks the scene counts. It copies each mesh once with
 * CopyMesh, then makes one child for each node that passes its checks; children share those
 * meshes, and each child gets its own materials per submesh from CreateNodeMaterial.
 * ApplyTransform turns each node matrix from USD's right-handed space, which may have a different
 * up axis, into Unity's left-handed Y-up space, and CopyMesh mirrors vertex X and triangle winding
 * to match. The handle lives only inside TryLoad and is freed in its finally block, so every
 * native read must happen before TryLoad returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

public static class CWUSDBridge
{
    /// <summary>
    /// Upper bound on the vertex and index counts accepted from native code; with it, vertices * 3
    /// is at most 900,000,000, inside int range for the checked multiplications in CopyMesh.
    /// </summary>
    private const ulong MaximumManagedElements = 300000000UL;

    /// <summary>
    /// Returns true with model set to a new root that holds one child per accepted node. On failure
    /// it returns false, leaves model null and sets error. Native failures are raised as exceptions
    /// so one catch chain turns them all into messages.
    /// </summary>
    public static bool TryLoad(string path, Material fallbackMaterial, out GameObject model, out string error)
    {
        // The value CWUSD_GetNode writes here is used as an index into meshes.
        int materialIndex = 0;
        model = null;
        error = null;
        IntPtr handle = IntPtr.Zero;
        try
        {
            // Any API version other than 1 stops the import before a file is opened.
            if (CWUSDNative.CWUSD_ApiVersion() != 1U)
            {
                throw new InvalidOperationException("The USD importer version is incompatible.");
            }
            // Success needs both a return of 1 and a non-zero handle; the native last-error text
            // is used as the message when it is present.
            if (CWUSDNative.CWUSD_Load(path, ref handle) != 1 || handle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    ReadUtf8(CWUSDNative.CWUSD_GetLastError(), "The USD model could not be read."));
            }
            ulong meshCount;
            ulong nodeCount; int upAxis; double metersPerUnit;
            // Rejects zero meshes and more than 100,000 meshes or nodes; a node count of zero
            // passes and yields an empty root.
            if (CWUSDNative.CWUSD_GetSceneInfo(
                    handle, out meshCount, out nodeCount, out upAxis, out metersPerUnit) != 1
                || meshCount == 0UL || meshCount > 100000UL || nodeCount > 100000UL)
            {
                throw new InvalidOperationException("The USD model contains invalid scene data.");
            }
            // Every mesh is copied once up front so several nodes can share it as sharedMesh; one
            // bad mesh aborts the whole import.
            Mesh[] meshes = new Mesh[CheckedLength(meshCount)];
            for (ulong i = 0; i < meshCount; i++)
            {
                meshes[CheckedLength(i)] = CopyMesh(handle, i);
            }

            GameObject root = new GameObject("ImportedModel");
            for (ulong i = 0; i < nodeCount; i++)
            {
                // A fresh 16-element buffer for each node, which ApplyTransform reads
                // column-major.
                double[] matrix = new double[16];
                // A node whose call fails or whose index falls outside meshes is skipped instead
                // of failing the import.
                if (CWUSDNative.CWUSD_GetNode(
                        handle, i, ref materialIndex, matrix, 16UL) != 1
                    || materialIndex < 0 || materialIndex >= meshes.Length)
                {
                    continue;
                }
                // Falls back to "USD Mesh" when the native name is missing or empty.
                GameObject child = new GameObject(ReadUtf8(CWUSDNative.CWUSD_GetNodeName(handle, i), "USD Mesh"));
                // Parented before ApplyTransform so the local position, rotation and scale it
                // writes are relative to root.
                child.transform.SetParent(root.transform, false);
                ApplyTransform(child.transform, matrix, upAxis, metersPerUnit);
                MeshFilter filter = child.AddComponent<MeshFilter>();
                filter.sharedMesh = meshes[materialIndex];
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                // One material per submesh, so submesh n of the shared mesh draws with
                // materials[n].
                Material[] materials = new Material[filter.sharedMesh.subMeshCount];
                for (int subMesh = 0; subMesh < materials.Length; subMesh++)
                {
                    materials[subMesh] = CreateNodeMaterial(fallbackMaterial, child.name, subMesh);
                }
                renderer.sharedMaterials = materials;
            }
            model = root;
            return true;
        }
        catch (DllNotFoundException)
        {
            error = "USD import support is not installed for this platform.";
        }
        catch (EntryPointNotFoundException)
        {
            error = "USD import support is out of date.";
        }
        catch (BadImageFormatException)
        {
            error = "USD import support could not be loaded.";
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        finally
        {
            // Runs on success and on failure; by this point all names have already been copied
            // into managed strings.
            if (handle != IntPtr.Zero)
            {
                CWUSDNative.CWUSD_Free(handle);
            }
            // Logs only failures that produced a message; a successful load leaves error null.
            if (model == null && !string.IsNullOrEmpty(error))
            {
                Debug.LogError("[CWUSD] " + error);
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a Unity Mesh for one native mesh. It validates the counts, copies positions, then the
    /// triangles of each submesh, then optional UVs and normals, converting each to Unity's
    /// left-handed axes. Any invalid count or failed required copy throws, and TryLoad reports that
    /// as the import error.
    /// </summary>
    private static Mesh CopyMesh(IntPtr handle, ulong meshIndex)
    {
        ulong vertexCount, indexCount;
        int hasNormals, hasUV;
        if (CWUSDNative.CWUSD_GetMeshInfo(
                handle, meshIndex, out vertexCount, out indexCount, out hasNormals, out hasUV) != 1
            || vertexCount == 0UL || vertexCount > MaximumManagedElements
            || indexCount == 0UL || indexCount > MaximumManagedElements)
        {
            throw new InvalidOperationException("The USD model contains invalid mesh data.");
        }
        int vertices = CheckedLength(vertexCount);
        // Only checked to fit in an int; each submesh count is compared against it below.
        CheckedLength(indexCount);
        float[] positions = new float[checked(vertices * 3)];
        if (CWUSDNative.CWUSD_CopyPositions(
                handle, meshIndex, positions, (ulong)positions.Length) != 1)
        {
            throw new InvalidOperationException("The USD model geometry could not be copied.");
        }

        Vector3[] meshVertices = new Vector3[vertices];
        for (int i = 0, o = 0; i < vertices; i++, o += 3)
        {
            // Negating X mirrors right-handed positions into Unity's left-handed space; normals
            // get the same mirror, and the winding swap below makes up for it.
            meshVertices[i] = new Vector3(-positions[o], positions[o + 1], positions[o + 2]);
        }

        Mesh mesh = new Mesh();
        mesh.name = ReadUtf8(CWUSDNative.CWUSD_GetMeshName(handle, meshIndex), "USD Mesh");
        // More than 65,535 vertices switches the mesh to 32-bit indices.
        if (vertices > 65535)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        mesh.vertices = meshVertices;
        ulong submeshCount;
        if (CWUSDNative.CWUSD_GetSubmeshCount(handle, meshIndex, out submeshCount) != 1
            || submeshCount == 0UL || submeshCount > 65535UL)
        {
            throw new InvalidOperationException("The USD model contains invalid material subsets.");
        }
        mesh.subMeshCount = CheckedLength(submeshCount);
        for (ulong submesh = 0; submesh < submeshCount; submesh++)
        {
            ulong submeshIndexCount = 0;
            if (CWUSDNative.CWUSD_GetSubmeshIndexCount(
                    handle, meshIndex, submesh, ref submeshIndexCount) != 1
                || submeshIndexCount == 0UL || submeshIndexCount > indexCount
                || submeshIndexCount % 3UL != 0UL)
            {
                throw new InvalidOperationException("The USD model contains invalid submesh topology.");
            }
            uint[] submeshIndices = new uint[CheckedLength(submeshIndexCount)];
            if (CWUSDNative.CWUSD_CopySubmeshIndices(
                    handle, meshIndex, submesh, submeshIndices, submeshIndexCount) != 1)
            {
                throw new InvalidOperationException("The USD model submeshes could not be copied.");
            }
            int[] convertedIndices = new int[submeshIndices.Length];
            // Mirroring X flips triangle winding, so the second and third indices are swapped to
            // keep the same side facing front: (0,1,2) becomes (0,2,1). An index above
            // int.MaxValue throws OverflowException.
            for (int i = 0; i < convertedIndices.Length; i += 3)
            {
                convertedIndices[i] = checked((int)submeshIndices[i]);
                convertedIndices[i + 1] = checked((int)submeshIndices[i + 2]);
                convertedIndices[i + 2] = checked((int)submeshIndices[i + 1]);
            }
            // Bounds are not computed per submesh; RecalculateBounds runs once at the end.
            mesh.SetTriangles(convertedIndices, CheckedLength(submesh), false);
        }

        // UVs and normals are optional: a failed copy is skipped without failing the mesh.
        if (hasUV == 1)
        {
            float[] uv = new float[checked(vertices * 2)];
            if (CWUSDNative.CWUSD_CopyUVs(handle, meshIndex, uv, (ulong)uv.Length) == 1)
            {
                Vector2[] meshUv = new Vector2[vertices];
                for (int i = 0, o = 0; i < vertices; i++, o += 2)
                    meshUv[i] = new Vector2(uv[o], uv[o + 1]);
                mesh.uv = meshUv;
            }
        }
        if (hasNormals == 1)
        {
            float[] normals = new float[checked(vertices * 3)];
            if (CWUSDNative.CWUSD_CopyNormals(
                    handle, meshIndex, normals, (ulong)normals.Length) == 1)
            {
                Vector3[] meshNormals = new Vector3[vertices];
                for (int i = 0, o = 0; i < vertices; i++, o += 3)
                    meshNormals[i] = new Vector3(-normals[o], normals[o + 1], normals[o + 2]).normalized;
                mesh.normals = meshNormals;
            }
        }
        // With no normals assigned, Unity returns an empty array here, so a missing or failed copy
        // leads to RecalculateNormals.
        if (mesh.normals == null || mesh.normals.Length != vertices)
        {
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Converts a node matrix to Unity local position, rotation and scale. The source is read
    /// column-major, and an up-axis rotation is added for upAxis 2 or 0; any other value adds none.
    /// An X mirror on both sides switches handedness. Translation and scale are then multiplied by
    /// metersPerUnit, so a translation of 150 with metersPerUnit 0.01 becomes 1.5.
    /// </summary>
    private static void ApplyTransform(Transform target, double[] source, int upAxis, double metersPerUnit)
    {
        Matrix4x4 matrix = new Matrix4x4();
        for (int column = 0; column < 4; column++)
        {
            for (int row = 0; row < 4; row++)
            {
                matrix[row, column] = (float)source[column * 4 + row];
            }
        }
        Matrix4x4 upAxisCorrection = Matrix4x4.identity;
        if (upAxis == 2)
        {
            upAxisCorrection = Matrix4x4.Rotate(Quaternion.Euler(-90f, 0f, 0f));
        }
        else if (upAxis == 0)
        {
            upAxisCorrection = Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, 90f));
        }
        Matrix4x4 handedness = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        Matrix4x4 unityMatrix = handedness * upAxisCorrection * matrix * handedness;
        target.localPosition = ((Vector3)unityMatrix.GetColumn(3)) * (float)metersPerUnit;
        target.localRotation = unityMatrix.rotation;
        Vector3 scale = unityMatrix.lossyScale * (float)metersPerUnit;
        // A negative determinant means the matrix mirrors, and that mirror is carried as a
        // negative X scale.
        if (unityMatrix.determinant < 0f)
        {
            scale.x = -scale.x;
        }
        target.localScale = scale;
    }

    /// <summary>
    /// A template is cloned for each node and submesh, so changing one child's material leaves the
    /// others alone. Without a template, the factory makes one named node_submesh.
    /// </summary>
    private static Material CreateNodeMaterial(Material template, string nodeName, int submeshIndex)
    {
        if (template != null)
        {
            Material copy = new Material(template);
            copy.name = template.name + "_" + nodeName + "_" + submeshIndex;
            return copy;
        }
        return ImportedMaterialFactory.CreateWhite(nodeName + "_" + submeshIndex);
    }

    /// <summary>
    /// Turns a native count or index into an int, throwing the user-facing "too large" error above
    /// int.MaxValue.
    /// </summary>
    private static int CheckedLength(ulong value)
    {
        if (value > 2147483647UL)
        {
            throw new InvalidOperationException("The USD model is too large.");
        }
        return checked((int)value);
    }

    /// <summary>
    /// Reads a NUL-terminated UTF-8 string from native memory, scanning at most 1,048,576 bytes. A
    /// null pointer, an empty string or no terminator within that span returns fallback. The bytes
    /// are copied out at once, so the result outlives the native handle.
    /// </summary>
    private static string ReadUtf8(IntPtr pointer, string fallback)
    {
        if (pointer == IntPtr.Zero)
        {
            return fallback;
        }
        int length = 0;
        while (length < 1048576 && Marshal.ReadByte(pointer, length) != 0)
        {
            length++;
        }
        if (length == 0 || length == 1048576)
        {
            return fallback;
        }
        byte[] bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, length);
        string value = Encoding.UTF8.GetString(bytes);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }
}
