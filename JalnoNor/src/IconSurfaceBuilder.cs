using UnityEngine;

/// <summary>
/// The pieces of the Icon Builder that make pixels: the blank square canvas the icon is
/// painted on, the black backdrop shown behind it (a scene object of its own, so it is never
/// painted or exported), and the shrink from the painted canvas to the export size, either
/// Pixel Soft (each icon pixel the average of the canvas pixels it covers, alpha-weighted so the
/// transparent black around the shape does not darken its edge) or Pixel Hard (the same, with
/// alpha snapped to fully on or off so no pixel is half transparent).
/// </summary>
public class IconSurfaceBuilder : MonoBehaviour
{
    public const int CanvasSize = 2048;
    public Color backdropColor = Color.black;

    GameObject backdrop;

    /// <summary>A fully transparent square texture, the starting paint of a new icon.</summary>
    public Texture2D BlankCanvas(int size = CanvasSize)
    {
        size = Mathf.Max(1, size);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "Icon";
        tex.SetPixels32(new Color32[size * size]);
        tex.Apply(false);
        return tex;
    }

    /// <summary>Lay the black backdrop just behind the given icon plane, covering it.</summary>
    public void ShowBackdrop(GameObject iconPlane)
    {
        if (iconPlane == null) { HideBackdrop(); return; }
        if (backdrop == null)
        {
            backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
            backdrop.name = "Icon Backdrop";
            Collider c = backdrop.GetComponent<Collider>();
            if (c != null) Destroy(c);
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            var mat = new Material(sh);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", backdropColor);
            mat.color = backdropColor;
            backdrop.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }
        Renderer r = iconPlane.GetComponentInChildren<Renderer>();
        Bounds b = r != null ? r.bounds : new Bounds(iconPlane.transform.position, Vector3.one);
        // The plane faces -Z (towards the default camera), so "behind" is +Z.
        backdrop.transform.SetParent(iconPlane.transform, true);
        backdrop.transform.position = b.center + Vector3.forward * Mathf.Max(0.001f, b.size.magnitude * 0.002f);
        backdrop.transform.rotation = Quaternion.identity;
        backdrop.transform.localScale = new Vector3(b.size.x * 1.08f, b.size.y * 1.08f, 1f);
        backdrop.SetActive(true);
    }

    public void HideBackdrop()
    {
        if (backdrop != null) backdrop.SetActive(false);
    }

    /// <summary>The canvas shrunk to size x size.</summary>
    public Texture2D Shrink(Texture2D canvas, int size, bool hard)
    {
        if (canvas == null || size <= 0) return null;
        Color[] src = canvas.GetPixels();
        int sw = canvas.width, sh = canvas.height;
        var dst = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            int y0 = y * sh / size, y1 = Mathf.Max(y0 + 1, (y + 1) * sh / size);
            for (int x = 0; x < size; x++)
            {
                int x0 = x * sw / size, x1 = Mathf.Max(x0 + 1, (x + 1) * sw / size);
                float r = 0f, g = 0f, b = 0f, a = 0f;
                int n = 0;
                for (int yy = y0; yy < y1 && yy < sh; yy++)
                    for (int xx = x0; xx < x1 && xx < sw; xx++)
                    {
                        Color c = src[yy * sw + xx];
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; a += c.a;
                        n++;
                    }
                Color o = a > 1e-6f ? new Color(r / a, g / a, b / a, a / Mathf.Max(1, n)) : new Color(0f, 0f, 0f, 0f);
                if (hard) o.a = o.a >= 0.5f ? 1f : 0f;
                if (o.a <= 0f) o = new Color(0f, 0f, 0f, 0f);
                dst[y * size + x] = o;
            }
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = "Icon_" + size;
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(dst);
        tex.Apply(false);
        return tex;
    }

    void OnDestroy()
    {
        if (backdrop != null) Destroy(backdrop);
    }
}
