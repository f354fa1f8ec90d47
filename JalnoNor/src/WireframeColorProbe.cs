/*
 * Builds a text report on the wireframe overlay's colors, face counts and renderer and material
 * state, then stores it in lastReport and writes it to the Console. Update runs it on a SPACE
 * press, but only when the probe is enabled, a keyboard exists and no UI Toolkit TextField has
 * focus. Run can also be called directly and skips those checks. BuildReport reads the overlay's
 * public fields and scans every MeshRenderer, including inactive ones. It sums submesh index
 * counts and material descriptions for the overlay chunks, lists other renderers whose names
 * contain "Wire", and ends with a verdict chosen from those tallies.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Read-only diagnostic for the wireframe display mode. Press SPACE to print a
/// report to the Console:
///
///   STAGE 1 - overlay state (tri / quad / ngon / marker colors, what the last
///     rebuild saw).
///   STAGE 2 - every active renderer named WireframeOverlay: indices per submesh
///     (quad / ngon / tri lines, marker quads) and its complete material state.
///     Reports a material-slot / submesh count mismatch explicitly.
///   STAGE 3 - any other active renderer with "Wire" in its name, so it cannot be
///     mistaken for the overlay.
///
/// The WireframeOverlay and UIDocument references are looked up in the scene when
/// left empty.
/// </summary>
public class WireframeColorProbe : MonoBehaviour
{
    /// <summary>
    /// When false, Update returns before reading any input; a direct Run call still works.
    /// </summary>
    public bool probeEnabled = true;
    /// <summary>
    /// Holds the latest report so it can be read in the Inspector or by other code after Run; it
    /// stays empty until the first run.
    /// </summary>
    public string lastReport = "";

    public WireframeOverlay wireframeOverlay;
    public UIDocument uiDocument;

    void Update()
    {
        if (!probeEnabled)
        {
            return;
        }

        // Keyboard.current is null when no keyboard device is present, and the check below returns
        // in that case.
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.spaceKey.wasPressedThisFrame)
        {
            return;
        }

        // SPACE must not trigger the probe while the user is typing in a field.
        if (IsTextInputFocused())
        {
            return;
        }

        Run();
    }

    public void Run()
    {
        // Runs without the probeEnabled or focus checks, so calling Run directly always produces
        // and logs a report.
        lastReport = BuildReport();
        Debug.Log(lastReport);
    }

    string BuildReport()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("================ WIREFRAME COLOR PROBE ================");

        // An assigned reference wins; otherwise the scene is searched on every report, and the
        // result is not stored back into the field.
        WireframeOverlay overlay = wireframeOverlay != null
            ? wireframeOverlay
            : FindObjectOfType<WireframeOverlay>();

        if (overlay == null)
        {
            sb.AppendLine("NO WireframeOverlay IN THE SCENE.");
            sb.AppendLine("=======================================================");
            return sb.ToString();
        }

        sb.AppendLine("STAGE 1 - OVERLAY STATE");
        sb.AppendLine("  enabled=" + overlay.IsEnabled()
            + "  colorByFaceType=" + overlay.colorByFaceType
            + "  captureHidden=" + overlay.captureHidden
            + "  keepingOld=" + overlay.keepingOld);
        sb.AppendLine("  lineColor=" + Col(overlay.lineColor)
            + "  tri=" + Col(overlay.triColor)
            + "  quad=" + Col(overlay.quadColor)
            + "  ngon=" + Col(overlay.ngonColor)
            + "  marker=" + Col(overlay.markerColor));
        sb.AppendLine("  last build faces: tri=" + overlay.lastTriFaces
            + " quad=" + overlay.lastQuadFaces
            + " ngon=" + overlay.lastNgonFaces
            + "  1-point=" + overlay.lastPointFaces
            + " 2-point=" + overlay.lastLineFaces);
        sb.AppendLine("  sourcePolygonSubmeshes=" + overlay.sourcePolygonSubmeshes
            + "  quadDataSubmeshes=" + overlay.quadDataSubmeshes
            + "  polygonFacesDrawn=" + overlay.lastPolygonFacesDrawn
            + "  unfolded=" + overlay.lastUnfoldedFaceCount
            + "  builtFromRenderers=" + overlay.builtFromRenderers);

        // Passing true includes inactive objects, so total counts disabled overlay chunks while
        // active leaves them out.
        MeshRenderer[] all = FindObjectsOfType<MeshRenderer>(true);
        int total = 0;
        int active = 0;
        // Indexed by submesh: 0 quad lines, 1 n-gon lines, 2 tri lines, 3 marker quads, matching
        // the stage 2 labels; submeshes past index 3 are not summed.
        long[] indicesBySubmesh = new long[4];
        // Each key is a slot-prefixed material description and each value counts the renderers
        // with that exact text, so identical chunks collapse into one line such as "x5 slot2 ...".
        System.Collections.Generic.Dictionary<string, int> materialShapes =
            new System.Collections.Generic.Dictionary<string, int>();
        int withPropertyBlock = 0;

        System.Collections.Generic.List<string> otherWire = new System.Collections.Generic.List<string>();

        for (int r = 0; r < all.Length; r++)
        {
            MeshRenderer mr = all[r];
            if (mr == null)
            {
                continue;
            }
            string goName = mr.gameObject.name;
            // Only an exact name match counts as an overlay chunk. Any other name is tested for
            // "Wire" ignoring case, so "MyWireGrid" is listed in stage 3 when it is active and
            // enabled.
            if (goName != "WireframeOverlay")
            {
                if (goName.IndexOf("Wire", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && mr.gameObject.activeInHierarchy && mr.enabled)
                {
                    otherWire.Add(goName + " (parent "
                        + (mr.transform.parent != null ? mr.transform.parent.name : "none") + ")");
                }
                continue;
            }
            total++;
            if (!mr.gameObject.activeInHierarchy || !mr.enabled)
            {
                continue;
            }
            active++;
            // A property block can override material values without changing the shared material;
            // the final verdict names this as one possible cause.
            if (mr.HasPropertyBlock())
            {
                withPropertyBlock++;
            }

            MeshFilter mf = mr.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh != null)
            {
                for (int s = 0; s < 4 && s < mesh.subMeshCount; s++)
                {
                    indicesBySubmesh[s] += mesh.GetIndexCount(s);
                }
            }

            Material[] mats = mr.sharedMaterials;
            for (int m = 0; m < mats.Length; m++)
            {
                string desc = "slot" + m + " " + DescribeMat(mats[m]);
                int c;
                // TryGetValue leaves c at 0 for a new key, so the first occurrence stores 1.
                materialShapes.TryGetValue(desc, out c);
                materialShapes[desc] = c + 1;
            }
            // Mismatch lines go into the same dictionary, so they print among the material lines
            // with their own counts.
            if (mesh != null && mats.Length != mesh.subMeshCount)
            {
                string mismatch = "MISMATCH: " + mats.Length + " materials on a "
                    + mesh.subMeshCount + "-submesh mesh";
                int c;
                materialShapes.TryGetValue(mismatch, out c);
                materialShapes[mismatch] = c + 1;
            }
        }

        sb.AppendLine("");
        sb.AppendLine("STAGE 2 - CHUNK RENDERERS  total=" + total
            + "  active=" + active
            + "  withPropertyBlock=" + withPropertyBlock);
        sb.AppendLine("  line indices: quad=" + indicesBySubmesh[0]
            + " ngon=" + indicesBySubmesh[1]
            + " tri=" + indicesBySubmesh[2]
            + "  marker quad indices=" + indicesBySubmesh[3]);
        foreach (System.Collections.Generic.KeyValuePair<string, int> kv in materialShapes)
        {
            sb.AppendLine("  x" + kv.Value + "  " + kv.Key);
        }

        sb.AppendLine("");
        sb.AppendLine("STAGE 3 - OTHER ACTIVE RENDERERS NAMED *Wire*: " + otherWire.Count);
        // At most 12 names are printed, but the header shows the full count.
        for (int i = 0; i < otherWire.Count && i < 12; i++)
        {
            sb.AppendLine("  " + otherWire[i]);
        }

        sb.AppendLine("");
        sb.AppendLine("VERDICT");
        // The checks run in order and the first match wins. For example, with active chunks,
        // colorByFaceType true, 0 tri indices and 24 marker indices, the 1- / 2-point branch is
        // chosen.
        if (active == 0)
        {
            sb.AppendLine("  No active WireframeOverlay chunks: the white lines on screen are NOT this overlay (see stage 3).");
        }
        else if (!overlay.colorByFaceType)
        {
            sb.AppendLine("  colorByFaceType is FALSE - the PLAIN wireframe is up, "
                + "drawn in lineColor " + Col(overlay.lineColor) + ".");
        }
        else if (indicesBySubmesh[2] == 0 && indicesBySubmesh[3] > 0)
        {
            sb.AppendLine("  No tri line indices but marker quads present: faces were "
                + "classed as 1- / 2-point (white markers).");
        }
        else if (indicesBySubmesh[2] == 0)
        {
            sb.AppendLine("  No tri line indices at all: the triangles were classed "
                + "quad / n-gon, check stage 1 counts.");
        }
        else
        {
            sb.AppendLine("  Tri lines exist - if slot2 above is not the red URP/Unlit "
                + "material, something replaced or overrode it (property block / "
                + "material swap / unsupported shader).");
        }
        sb.AppendLine("=======================================================");
        return sb.ToString();
    }

    private static string DescribeMat(Material m)
    {
        if (m == null)
        {
            return "NULL";
        }
        Shader sh = m.shader;
        string s = "'" + m.name + "' shader=" + (sh != null ? sh.name : "null")
            + " supported=" + (sh != null && sh.isSupported)
            + " queue=" + m.renderQueue;
        // Each color property is printed only when the shader declares it, so a material can show
        // _BaseColor, _Color, both or neither.
        if (m.HasProperty("_BaseColor"))
        {
            s += " _BaseColor=" + Col(m.GetColor("_BaseColor"));
        }
        if (m.HasProperty("_Color"))
        {
            s += " _Color=" + Col(m.GetColor("_Color"));
        }
        // The texture name is added only when a texture is actually bound to _BaseMap.
        if (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap") != null)
        {
            s += " _BaseMap=" + m.GetTexture("_BaseMap").name;
        }
        return s;
    }

    private static string Col(Color c)
    {
        // Prints each channel with two decimals, so opaque red prints as "(1.00,0.00,0.00,1.00)".
        return "(" + c.r.ToString("0.00") + "," + c.g.ToString("0.00") + ","
            + c.b.ToString("0.00") + "," + c.a.ToString("0.00") + ")";
    }

    private bool IsTextInputFocused()
    {
        if (uiDocument == null)
        {
            // The found document is kept in the field, so later presses reuse it; if none exists,
            // the search repeats on each press.
            uiDocument = FindObjectOfType<UIDocument>();
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        // A null focus controller or a null root is treated as nothing being focused, which lets
        // SPACE run the probe.
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null)
        {
            return false;
        }

        // Walks from the focused element up through its parents, so focus on a child element
        // inside a TextField also counts as typing.
        for (VisualElement element = fc.focusedElement as VisualElement;
             element != null;
             element = element.parent)
        {
            if (element is TextField)
            {
                return true;
            }
        }

        return false;
    }
}
