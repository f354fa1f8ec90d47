/*
 * Stores per-mesh polygon face sizes on a component, and draws a trail of camera-facing disc
 * quads. OwnRecord searches the object and then its ancestors for a SourcePolygons bound to the
 * mesh. Write adds a component only when there are polygons to store, and it and Apply share the
 * same copy-and-total step. DecimateTrail gathers every disc into one dynamic mesh on a holder
 * object it creates on first use, and rebuilds that mesh for each accepted point. Clear empties
 * the buffers and hides the holder, but keeps the mesh, material and texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class DecimateSourcePolygons
{
    public static SourcePolygons OwnRecord(GameObject go, Mesh mesh)
    {
        if (go == null || mesh == null)
        {
            return null;
        }
        var components = new List<SourcePolygons>();
        // Nearer transforms are checked first, so a matching record on the object beats one on a
        // parent. The list overload of GetComponents refills the same list on each level.
        for (var transform = go.transform; transform != null; transform = transform.parent)
        {
            transform.GetComponents(components);
            for (var i = 0; i < components.Count; i++)
            {
                if (components[i] != null && components[i].mesh == mesh)
                {
                    return components[i];
                }
            }
        }
        return null;
    }

    public static SourcePolygons Write(GameObject go, Mesh mesh, SourcePolygons record, List<int[]> sizes)
    {
        // The scan stops at the first non-null array with a positive CountPolygons result, so null
        // or empty entries alone leave hasSizes false.
        var hasSizes = false;
        if (sizes != null)
        {
            for (var i = 0; i < sizes.Count; i++)
            {
                if (sizes[i] != null && PolygonRebuilder.CountPolygons(sizes[i]) > 0)
                {
                    hasSizes = true;
                    break;
                }
            }
        }
        if (record == null)
        {
            // With no existing record and nothing to store, no component is added. An existing
            // record still goes through Apply, which then empties it.
            if (!hasSizes || go == null)
            {
                return null;
            }
            record = go.AddComponent<SourcePolygons>();
        }
        Apply(record, mesh, hasSizes ? sizes : null);
        return record;
    }

    public static void Apply(SourcePolygons record, Mesh mesh, List<int[]> sizes)
    {
        if (record == null)
        {
            return;
        }
        record.mesh = mesh;
        // A null mesh is still assigned and is recorded with zero vertices.
        record.vertexCount = mesh != null ? mesh.vertexCount : 0;
        // Clearing first makes the record mirror the given list exactly. Null entries are kept so
        // indices stay aligned, but they add nothing to either total. For example, arrays of
        // length 2 and 3 give faceCount 5.
        record.polygonSizes.Clear();
        var polygonFaces = 0;
        var faces = 0;
        if (sizes != null)
        {
            for (var i = 0; i < sizes.Count; i++)
            {
                record.polygonSizes.Add(sizes[i]);
                if (sizes[i] != null)
                {
                    faces += sizes[i].Length;
                    polygonFaces += PolygonRebuilder.CountPolygons(sizes[i]);
                }
            }
        }
        record.polygonFaceCount = polygonFaces;
        record.faceCount = faces;
    }
}

// Marker track: round, camera-facing quad discs stamped at the given points.
// Spacing follows a fraction of the given radius. Markers persist until
// cleared; disabling the component clears them.
public class DecimateTrail : MonoBehaviour
{
    public Camera viewCamera;
    public Color trailColor = new Color(0.2f, 0.85f, 0.95f, 0.3f);
    /// <summary>
    /// Discs closer than radius times this to the previous disc are skipped, with the fraction
    /// floored at 0.02. For example, radius 0.5 and 0.2 skip points nearer than 0.1.
    /// </summary>
    public float spacingFraction = 0.2f;
    /// <summary>
    /// Once reached, further points are dropped until Clear resets discCount.
    /// </summary>
    public int maxDiscs = 4000;
    public int textureSize = 64;
    public int discCount;
    public bool visible;

    private GameObject holder;
    private Mesh mesh;
    private Material material;
    private Texture2D discTexture;
    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector2> uvs = new List<Vector2>();
    private readonly List<int> indices = new List<int>();
    /// <summary>
    /// Updated only for accepted points, so spacing is measured from the last stamped disc.
    /// </summary>
    private Vector3 lastPoint;
    private bool hasLast;

    private void OnDisable()
    {
        // Buffers are emptied but GPU objects survive, so re-enabling reuses them.
        Clear();
    }

    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }
        if (material != null)
        {
            Destroy(material);
        }
        if (discTexture != null)
        {
            Destroy(discTexture);
        }
        if (holder != null)
        {
            // The holder is a separate root object, so it is destroyed explicitly.
            Destroy(holder);
        }
    }

    public void AddPoint(Vector3 worldPoint, float worldRadius)
    {
        if (worldRadius <= 0f)
        {
            return;
        }
        if (hasLast && (worldPoint - lastPoint).magnitude < worldRadius * Mathf.Max(0.02f, spacingFraction))
        {
            return;
        }
        if (discCount >= maxDiscs)
        {
            return;
        }
        if (viewCamera == null)
        {
            // The fallback is cached in viewCamera, so Camera.main is looked up only while it is
            // unset.
            viewCamera = Camera.main;
        }
        if (viewCamera == null)
        {
            return;
        }
        EnsureObjects();
        // Orientation is fixed when a disc is stamped, so older discs keep their facing if the
        // camera later turns.
        var right = viewCamera.transform.right * worldRadius;
        var up = viewCamera.transform.up * worldRadius;
        var start = vertices.Count;
        vertices.Add(worldPoint - right - up);
        vertices.Add(worldPoint + right - up);
        vertices.Add(worldPoint + right + up);
        vertices.Add(worldPoint - right + up);
        uvs.Add(new Vector2(0f, 0f));
        uvs.Add(new Vector2(1f, 0f));
        uvs.Add(new Vector2(1f, 1f));
        uvs.Add(new Vector2(0f, 1f));
        indices.Add(start);
        indices.Add(start + 2);
        indices.Add(start + 1);
        indices.Add(start);
        indices.Add(start + 3);
        indices.Add(start + 2);
        // The whole mesh is rebuilt from the accumulated lists, so the cost of each call grows
        // with discCount.
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        // Passing true recalculates bounds, so culling covers every disc.
        mesh.SetTriangles(indices, 0, true);
        lastPoint = worldPoint;
        hasLast = true;
        discCount++;
        // Reapplied on each point so a changed trailColor takes effect.
        material.color = trailColor;
        if (!holder.activeSelf)
        {
            holder.SetActive(true);
        }
        visible = true;
    }

    public void Clear()
    {
        vertices.Clear();
        uvs.Clear();
        indices.Clear();
        hasLast = false;
        discCount = 0;
        visible = false;
        if (mesh != null)
        {
            mesh.Clear();
        }
        if (holder != null && holder.activeSelf)
        {
            holder.SetActive(false);
        }
    }

    private void EnsureObjects()
    {
        if (holder != null)
        {
            return;
        }
        holder = new GameObject("DecimateTrailMesh");
        // Identity transform, so the world-space vertices render at the given points.
        holder.transform.position = Vector3.zero;
        holder.transform.rotation = Quaternion.identity;
        holder.transform.localScale = Vector3.one;
        mesh = new Mesh();
        mesh.name = "DecimateTrail";
        // 32-bit indices allow more than 65535 vertices, four per disc.
        mesh.indexFormat = IndexFormat.UInt32;
        mesh.MarkDynamic();
        var filter = holder.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        var shader = Resources.Load<Shader>("Shaders/DecimateTrail");
        if (shader == null)
        {
            shader = Shader.Find("Hidden/SMP/DecimateTrail");
        }
        if (shader == null)
        {
            shader = Shader.Find("Hidden/SMP/CursorOverlay");
        }
        material = new Material(shader);
        material.mainTexture = BuildTexture();
        material.color = trailColor;
        renderer.sharedMaterial = material;
        // Starts hidden, and AddPoint activates it on the first accepted disc.
        holder.SetActive(false);
    }

    private Texture2D BuildTexture()
    {
        var size = Mathf.Max(16, textureSize);
        discTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        discTexture.wrapMode = TextureWrapMode.Clamp;
        discTexture.filterMode = FilterMode.Bilinear;
        // u and v map pixel centres to -1..1. For example, size 64 gives centre 31.5.
        var centre = (size - 1) * 0.5f;
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var u = (x - centre) / centre;
                var v = (y - centre) / centre;
                var d = Mathf.Sqrt(u * u + v * v);
                // This gives an edge ramp about two texels wide: alpha is 0.5 at d = 1, reaches 1
                // one texel inside and 0 one texel outside.
                var alpha = Mathf.Clamp01((1f - d) * centre * 0.5f + 0.5f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        discTexture.SetPixels(pixels);
        // Uploads without mipmaps and leaves the texture readable.
        discTexture.Apply(false, false);
        return discTexture;
    }
}
