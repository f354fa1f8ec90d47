using UnityEngine;

/// <summary>
/// Wind motion of the loaded grass card: every vertex of the builder's wind mesh sways sideways
/// by strength x (height above the ground)², roots fixed, with a gust phase that travels across
/// the field. The rest pose is kept and restored when the wind stops or the mesh changes.
/// </summary>
public class GrassWind : MonoBehaviour
{
    public GrassCardBuilder builder;
    public GrassController grass;

    /// <summary>0 = still, 1 = a strong breeze.</summary>
    public float strength = 0.3f;
    public float speed = 1.6f;
    /// <summary>world distance across which one gust wave spans.</summary>
    public float gustLength = 4f;
    public Vector3 direction = new Vector3(1f, 0f, 0.3f);

    Mesh mesh;
    Vector3[] rest;
    Vector3[] moved;
    float restBase, restTop;

    void Start()
    {
        strength = Mathf.Clamp01(UserPreferences.GetGrassWind(strength));
    }

    public void SetStrength(float v)
    {
        strength = Mathf.Clamp01(v);
        UserPreferences.SaveGrassWind(strength);
        if (strength <= 0f) Restore();
    }

    void Update()
    {
        Mesh target = builder != null && grass != null && grass.IsGrassCardLoaded() ? builder.lastWindMesh : null;
        if (target != mesh) { Restore(); Capture(target); }
        if (mesh == null || strength <= 0f) return;
        Vector3 dir = new Vector3(direction.x, 0f, direction.z);
        dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.right;
        float span = Mathf.Max(1e-4f, restTop - restBase);
        float t = Time.time * speed;
        float k = 2f * Mathf.PI / Mathf.Max(0.01f, gustLength);
        for (int i = 0; i < rest.Length; i++)
        {
            Vector3 p = rest[i];
            float hgt = Mathf.Clamp01((p.y - restBase) / span);
            float phase = (p.x * dir.x + p.z * dir.z) * k;
            float sway = strength * hgt * hgt * (0.6f * Mathf.Sin(t - phase) + 0.4f * Mathf.Sin(2.3f * t - 1.7f * phase));
            moved[i] = p + dir * (sway * span * 0.35f);
        }
        mesh.vertices = moved;
    }

    void Capture(Mesh target)
    {
        mesh = target;
        if (mesh == null) return;
        rest = mesh.vertices;
        moved = new Vector3[rest.Length];
        restBase = float.MaxValue; restTop = float.MinValue;
        for (int i = 0; i < rest.Length; i++)
        {
            restBase = Mathf.Min(restBase, rest[i].y);
            restTop = Mathf.Max(restTop, rest[i].y);
        }
        if (rest.Length == 0) restBase = restTop = 0f;
    }

    void Restore()
    {
        if (mesh != null && rest != null && mesh.vertexCount == rest.Length) mesh.vertices = rest;
        mesh = null;
        rest = null;
        moved = null;
    }

    void OnDisable()
    {
        Restore();
    }
}
