// The project's reference cube for the Skybox Maker: a see-through copy of a loaded skybox just inside the painted cube, to trace over.
using JalnoNor.AssetForge;
using JalnoNor.Skybox;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Loads a skybox (six faces or a cross) as a ghost cube slightly smaller than the painted one,
/// drawn see-through at <see cref="opacity"/> so its shapes can be traced. Also makes the
/// see-through unlit material other backdrops use (<see cref="BuildGhostMaterial"/>).
/// </summary>
public class SkyboxReferenceCube : MonoBehaviour
{
    public SkyboxController skybox;
    public StatusBarController statusBar;
    [Range(0f, 1f)] public float opacity = 0.5f;
    public float inset = 0.98f;

    public bool visible;
    private GameObject ghost;
    private Texture2D[] faces;
    private Material[] mats;

    /// <summary>An unlit, alpha-blended, two-sided material showing the texture (white when null).</summary>
    public static Material BuildGhostMaterial(Texture2D tex)
    {
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        var m = new Material(sh) { name = "Ghost" };
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_Cull", (float)CullMode.Off);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = (int)RenderQueue.Transparent;
        return m;
    }

    public void LoadReference()
    {
        SkyboxImageSet.LoadInteractive("Choose a Reference Skybox", (loaded, error) =>
        {
            if (loaded == null)
            {
                if (!string.IsNullOrEmpty(error)) Say(error);
                return;
            }
            Build(loaded);
            SetVisible(true);
            Say("Reference skybox loaded; it shows at " + Mathf.RoundToInt(opacity * 100f) + "% inside the sky.");
        });
    }

    void Build(Texture2D[] loaded)
    {
        Clear();
        faces = loaded;
        ghost = new GameObject("SkyboxReference");
        ghost.transform.localScale = Vector3.one * inset;
        GameObject cube = skybox != null ? skybox.Cube() : null;
        if (cube != null) ghost.transform.position = cube.transform.position;
        ghost.AddComponent<MeshFilter>().sharedMesh = SkyboxCubeBuilder.BuildMesh();
        mats = new Material[6];
        for (int f = 0; f < 6; f++)
        {
            mats[f] = BuildGhostMaterial(faces[f]);
            mats[f].name = "Reference " + (CubeFace)f;
        }
        ghost.AddComponent<MeshRenderer>().sharedMaterials = mats;
        SetOpacity(opacity);
    }

    public void SetOpacity(float value)
    {
        opacity = Mathf.Clamp01(value);
        if (mats == null) return;
        var tint = new Color(1f, 1f, 1f, opacity);
        for (int f = 0; f < mats.Length; f++)
        {
            if (mats[f].HasProperty("_BaseColor")) mats[f].SetColor("_BaseColor", tint);
            if (mats[f].HasProperty("_Color")) mats[f].SetColor("_Color", tint);
        }
    }

    public void SetVisible(bool on)
    {
        visible = on && ghost != null;
        if (ghost != null) ghost.SetActive(visible);
    }

    public bool HasReference()
    {
        return ghost != null;
    }

    public void Clear()
    {
        if (ghost != null) Destroy(ghost);
        ghost = null;
        if (mats != null) for (int i = 0; i < mats.Length; i++) if (mats[i] != null) Destroy(mats[i]);
        mats = null;
        SkyboxImageSet.DestroyAll(faces);
        faces = null;
        visible = false;
    }

    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    void OnDestroy()
    {
        Clear();
    }
}
