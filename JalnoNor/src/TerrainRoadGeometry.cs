using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Один mesh пути (дорога / мост / рельсовый путь / вода / разделитель)
/// с собственным материалом. Объект без поворота/смещения относительно
/// держателя: геометрия строится в его локальных координатах.
/// </summary>
public class TerrainRoadGeometry : MonoBehaviour
{
    // kind: одно устройство — несколько объектов → несколько материалов.
    public const int KindPavement = 0;   // дорога: покрытие
    public const int KindBridge = 1;     // мост: бетон
    public const int KindBallast = 2;    // рельс: основание — щебень
    public const int KindTies = 3;       // рельс: шпалы
    public const int KindRails = 4;      // рельс: сталь
    public const int KindMedian = 5;     // разделитель: бетонная стенка
    public const int KindWater = 6;      // полотно: вода
    public int kind;
    public int roadId;

    public Mesh mesh;
    public MeshRenderer meshRenderer;

    public int triangleCount;
    public int vertexCount;
    public bool hasNaN;

    public static TerrainRoadGeometry Create(Transform holder, string name,
        int kind, int roadId, Material mat)
    {
        GameObject go = new GameObject(name);
        // Parented without keeping world position and reset to identity so the built vertices,
        // which are in the holder's local space, land in place.
        go.transform.SetParent(holder, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<PaintSurfaceExclude>();

        TerrainRoadGeometry geo = go.AddComponent<TerrainRoadGeometry>();
        geo.kind = kind;
        geo.roadId = roadId;

        geo.mesh = new Mesh();
        geo.mesh.name = name;
        // Marked dynamic because the same mesh is refilled on every rebuild instead of being
        // recreated.
        geo.mesh.MarkDynamic();

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = geo.mesh;
        geo.meshRenderer = go.AddComponent<MeshRenderer>();
        geo.meshRenderer.sharedMaterial = mat;
        // Тени отбрасывают только мост, шпалы, рельсы и разделитель.
        geo.meshRenderer.shadowCastingMode = (kind == KindBridge || kind == KindTies
            || kind == KindRails || kind == KindMedian) ? ShadowCastingMode.On : ShadowCastingMode.Off;
        geo.meshRenderer.receiveShadows = true;
        // Starts hidden because the mesh is empty until the first SetFrom fills it.
        go.SetActive(false);        // пусто — не рисуем
        return geo;
    }

    /// <summary>Видимая геометрия есть.</summary>
    public bool HasGeometry()
    {
        return mesh != null && triangleCount > 0 && gameObject.activeSelf;
    }

    /// <summary>Залить результат сборки: mesh + счётчики, вкл/выкл объекта.</summary>
    public void SetFrom(TerrainRoadMeshBuffer buf, Material mat)
    {
        if (mesh == null) return;
        hasNaN = buf.AnyNaN();
        // A buffer with any NaN is discarded whole rather than uploaded, so the mesh never holds
        // invalid positions; check hasNaN to tell this apart from an empty route.
        if (hasNaN)
        {
            // меш не должен становиться невалидным — очистка
            buf.Clear();
        }
        buf.ToMesh(mesh);
        triangleCount = buf.TriangleCount;
        // Vertex count is read after a possible Clear, so a rejected build reports zero triangles
        // and zero vertices.
        vertexCount = buf.verts.Count;
        if (meshRenderer != null && mat != null) meshRenderer.sharedMaterial = mat;
        // The object is active only while the mesh has triangles, which is also what HasGeometry
        // relies on.
        gameObject.SetActive(triangleCount > 0);
    }

    void OnDestroy()
    {
        // The mesh is created in code and owned by this component, so it is freed here; the shared
        // material is not.
        if (mesh != null) UnityEngine.Object.Destroy(mesh);
    }
}
