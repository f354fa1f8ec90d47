using System.Collections.Generic;
using UnityEngine;

/// <summary>A cheap live preview of the Mesh Draw shape: it stays up while you're drawing
/// and is hidden when you commit or cancel.
///
/// It does its own simple shading: vertices are lit by how square their normal faces the
/// view, and vertex colors carry the shade, so the preview needs no lighting rig and works
/// in any scene.</summary>
public class MeshDrawPreview : MonoBehaviour
{
    GameObject go;     // created on first use under no parent
    Mesh mesh;
    Material material;
    readonly List<Color32> colors = new List<Color32>();
    public Color color = new Color(1f, 0.55f, 0.25f, 0.85f);

    /// <summary>How dark a face edge-on to the view reads. 1 lights every face fully (no
    /// angle cue at all); 0 darkens foreshortened faces hard until they're black.</summary>
    public float ambient = 0.4f;

    /// <summary>The camera the preview is lit from. Falls back to Camera.main when not
    /// set.</summary>
    public Camera viewCamera;

    public bool shown;

    /// <summary>Show (or refresh) the preview for a shape, in world space.</summary>
    public void Show(MeshDrawShape shape, Color c)
    {
        if (shape == null || shape.Empty)
        {
            Hide();
            return;
        }

        Ensure();
        last = shape;
        color = c;
        // Shade runs before ToMesh so the colors list already holds one entry per point when the
        // mesh is filled; in the other order the mesh would get the previous shape's colors or
        // none.
        Shade();
        shape.ToMesh(mesh, colors);
        points = shape.PointCount;
        faces = shape.FaceCount;
        go.SetActive(true);
        shown = true;
    }

    public void Hide()
    {
        shown = false;
        last = null;
        if (go != null && go.activeSelf)
        {
            go.SetActive(false);
        }
    }

    // The last shape given, held while up so the shade can be redone when the camera
    // turns or the color changes, without the shape being redrawn.
    MeshDrawShape last;
    Vector3 litFrom;
    Color litColor;

    void LateUpdate()
    {
        if (!shown || last == null || viewCamera == null)
        {
            return;
        }

        // Nothing is redone while the camera direction and color match what was last lit; 1e-6 on
        // the squared difference means a turn of roughly a thousandth of a radian.
        if ((viewCamera.transform.forward - litFrom).sqrMagnitude < 1e-6f && litColor == color)
        {
            return;
        }

        Shade();
        // The color count can differ from the mesh's vertices if the held shape was edited after
        // Show, and SetColors needs exactly one per vertex.
        if (colors.Count == mesh.vertexCount)
        {
            mesh.SetColors(colors);
        }
    }

    /// <summary>Per-vertex shade from the last shape: each vertex normal against the
    /// camera's view direction, so faces seen head-on read bright and edge-on ones go
    /// dark.</summary>
    void Shade()
    {
        colors.Clear();
        if (last == null)
        {
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        // With no camera at all, the view is taken as looking down +Z, so the shade still has a
        // direction.
        Vector3 view = viewCamera != null ? -viewCamera.transform.forward : Vector3.back;
        litFrom = viewCamera != null ? viewCamera.transform.forward : Vector3.forward;
        litColor = color;
        for (int i = 0; i < last.nrm.Count; i++)
        {
            // Abs lights back faces as brightly as front ones, so a face wound the wrong way does
            // not go dark in the preview.
            float s = Mathf.Abs(Vector3.Dot(last.nrm[i], view));
            // With ambient 0.4, an edge-on face (s = 0) gets 0.4 of the color and a head-on face
            // (s = 1) gets all of it.
            float shade = ambient + (1f - ambient) * s;
            colors.Add(new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.r * shade) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g * shade) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b * shade) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.a) * 255f)));
        }
    }

    void Ensure()
    {
        if (go != null)
        {
            return;
        }

        go = new GameObject("MeshDrawPreview");
        // The preview stays at the world root so shape points, given in world space, need no
        // transform.
        go.transform.SetParent(null, false);

        MeshFilter f = go.AddComponent<MeshFilter>();
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        mesh = new Mesh();
        mesh.name = "Mesh Draw preview";
        // MarkDynamic suits a mesh that is refilled on every Show.
        mesh.MarkDynamic();
        f.sharedMesh = mesh;

        Shader unlit = Shader.Find("Sprites/Default");
        if (unlit == null)
        {
            unlit = Shader.Find("Unlit/Color");
        }
        material = new Material(unlit);
        // White leaves the vertex colors unchanged, so the shade decides the final color.
        material.color = Color.white;
        r.sharedMaterial = material;

        // The object starts hidden; Show turns it on only once a mesh has been filled.
        go.SetActive(false);
    }

    void OnDisable()
    {
        Hide();
    }

    void OnDestroy()
    {
        // Mesh and material were made at runtime, so they are destroyed here along with the
        // object.
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        if (go != null) Destroy(go);
    }

    // Counts from the last shape shown
    public int points;
    public int faces;
}
