using UnityEngine;

/// <summary>
/// Single authority for meter<->grid mapping. Bundles the field, the TerrainBuilderMesh holder
/// and the meter scale.
/// </summary>
public class TerrainRoadSpace {
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public Transform root;
    public int w, h;
    public float size;              // meters per grid cell
    public float metersPerLocalZ;   // meters per LocalPosition.z
    public float metersX, metersY;  // total plan size in meters
    public float cellMeters;        // smallest cell size in meters

    /// <summary>
    /// Returns null unless the field holds data and the holder has a root, so every caller must
    /// check the result before use.
    /// </summary>
    public static TerrainRoadSpace Make(TerrainBuilderField f, TerrainBuilderMesh tm, float sizeMeters) {
        if (f == null || !f.HasField() || tm == null || tm.root == null) return null;
        var s = new TerrainRoadSpace();
        s.field = f; s.terrainMesh = tm; s.root = tm.root.transform;
        s.w = f.w; s.h = f.h;
        // Clamped to a millimetre so the divisions by size in the meter<->grid conversions never
        // divide by zero.
        s.size = Mathf.Max(0.001f, sizeMeters);
        // Metres per local Z is the meter scale times the holder's Z-to-XY world ratio; with size
        // 2 and a holder scaled 1 in XY and 0.5 in Z this gives 1.
        s.metersPerLocalZ = s.size * tm.WorldPerLocalZ() / Mathf.Max(1e-9f, tm.WorldPerLocalXY());
        // Falls back when the holder's Z scale is zero or negative; MetersToLocal and
        // MetersToWorld divide by this value.
        if (s.metersPerLocalZ < 1e-6f) s.metersPerLocalZ = s.size; // degenerate: assume unit holder XY scale
        s.metersX = f.sizeX * s.size;
        s.metersY = f.sizeY * s.size;
        s.cellMeters = f.CellMin() * s.size;
        return s;
    }

    public void MetersToGrid(Vector2 m, out float gx, out float gy) {
        field.LocalToGrid(new Vector3(m.x / size, m.y / size, 0f), out gx, out gy);
    }
    public Vector2 GridToMeters(float gx, float gy) {
        var p = field.GridToLocal(gx, gy, 0f);
        return new Vector2(p.x * size, p.y * size);
    }

    /// <summary>Plan coordinate of column i as LocalPosition.x in meters (center-origin).</summary>
    public float ColumnMeters(int i) { return (0.5f - i / (float)Mathf.Max(1, w - 1)) * metersX; }
    /// <summary>
    /// Rows run the other way from columns: row 0 is -metersY/2 and the last row is +metersY/2.
    /// </summary>
    public float RowMeters(int j) { return (j / (float)Mathf.Max(1, h - 1) - 0.5f) * metersY; }

    public bool InsidePlan(Vector2 m) { return Mathf.Abs(m.x) <= metersX * 0.5f && Mathf.Abs(m.y) <= metersY * 0.5f; }
    public Vector2 ClampPlan(Vector2 m) {
        return new Vector2(Mathf.Clamp(m.x, -metersX * 0.5f, metersX * 0.5f),
                           Mathf.Clamp(m.y, -metersY * 0.5f, metersY * 0.5f));
    }

    /// <summary>height[] cells are in LocalPosition.z units.</summary>
    public float LocalToMeters(float localZ) { return localZ * metersPerLocalZ; }
    public float MetersToLocal(float mz) { return mz / metersPerLocalZ; }

    /// <summary>Bilinear terrain height at a plan meter coordinate, in meters.</summary>
    public float SampleMeters(float[] arr, Vector2 m) {
        MetersToGrid(m, out float gx, out float gy);
        return LocalToMeters(SampleArray(arr, gx, gy));
    }

    public float SampleArray(float[] arr, float gx, float gy) {
        // A missing or mis-sized array reads as height 0 instead of throwing.
        if (arr == null || arr.Length != w * h) return 0f;
        gx = Mathf.Clamp(gx, 0f, w - 1);
        gy = Mathf.Clamp(gy, 0f, h - 1);
        // Capping at w-2 keeps the +1 neighbour in range when gx sits on the last column; tx then
        // comes out as 1, so the edge value is still returned exactly.
        int x0 = Mathf.Min(w - 2, Mathf.FloorToInt(gx));
        int y0 = Mathf.Min(h - 2, Mathf.FloorToInt(gy));
        float tx = gx - x0, ty = gy - y0;
        int i = y0 * w + x0;
        // The four corners are (x0,y0), (x0+1,y0), (x0,y0+1) and (x0+1,y0+1) in the row-major
        // grid.
        float a = arr[i], b = arr[i + 1], c = arr[i + w], d = arr[i + w + 1];
        float ab = a + (b - a) * tx, cd = c + (d - c) * tx;
        return ab + (cd - ab) * ty;
    }

    public float TerrainMeters(Vector2 m) { return SampleMeters(field.height, m); }

    /// <summary>Plan-space meters (Z = meters above datum) -> world position.</summary>
    public Vector3 MetersToWorld(Vector3 m) {
        return root.TransformPoint(new Vector3(m.x / size, m.y / size, m.z / metersPerLocalZ));
    }
    public Vector3 WorldToMeters(Vector3 world) {
        var l = root.InverseTransformPoint(world);
        return new Vector3(l.x * size, l.y * size, l.z * metersPerLocalZ);
    }

    /// <summary>The object local scale a holder must adopt so position*scale lands in Unity units.</summary>
    public Vector3 HolderScale() { return new Vector3(1f / size, 1f / size, 1f / metersPerLocalZ); }
}
