// The project's floor guide for the Skybox Maker: rings and spokes around the viewer on the cube's floor.
using JalnoNor.Skybox;
using UnityEngine;

/// <summary>
/// Rings and spokes on the skybox floor, centred under the viewer, so the horizon and the
/// directions read while painting from inside. Built on first show, as lines just above the floor.
/// </summary>
public class SkyboxRadialGrid : MonoBehaviour
{
    public int rings = 4;
    public int spokes = 8;
    public int segments = 64;
    public Color color = new Color(1f, 1f, 1f, 0.35f);
    public bool visible;

    private GameObject root;

    public void SetVisible(bool on)
    {
        visible = on;
        if (on && root == null) Build();
        if (root != null) root.SetActive(on);
    }

    void Build()
    {
        root = new GameObject("SkyboxRadialGrid");
        float half = SkyboxMap.CubeSize * 0.5f;
        float y = -half + 0.01f;
        var mat = new Material(Shader.Find("Sprites/Default")) { color = color };
        for (int r = 1; r <= rings; r++)
        {
            float radius = half * r / (rings + 1f);
            var pts = new Vector3[segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                float a = s * Mathf.PI * 2f / segments;
                pts[s] = new Vector3(Mathf.Sin(a) * radius, y, Mathf.Cos(a) * radius);
            }
            Line("Ring" + r, pts, mat);
        }
        for (int s = 0; s < spokes; s++)
        {
            float a = s * Mathf.PI * 2f / spokes;
            Line("Spoke" + s, new[] { new Vector3(0f, y, 0f), new Vector3(Mathf.Sin(a) * half, y, Mathf.Cos(a) * half) }, mat);
        }
    }

    void Line(string name, Vector3[] pts, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        lr.sharedMaterial = mat;
        lr.startWidth = lr.endWidth = 0.02f;
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
    }

    void OnDestroy()
    {
        if (root != null) Destroy(root);
    }
}
