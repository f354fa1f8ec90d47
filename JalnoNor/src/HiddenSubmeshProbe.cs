/*
 * Builds a text diagnostic for paint managers whose submesh is marked hidden. Dump walks the
 * engine's active paint managers, and for each index the visibility controller reports as hidden,
 * it records the painted object's renderer state and materials. It then scans the scene's
 * renderers for any that share that mesh or have overlapping bounds of comparable size. Every
 * report ends in Finish, which keeps it in lastReport and writes it to the log; nothing in the
 * scene is changed.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XDPaint;

// Read-only probe: logs, for each hidden paint manager, whether its renderer is still present + enabled, what
// material / shader / queue actually draw, and whether ANOTHER live renderer is drawing the same mesh (the
// leftover-double-visibility candidate). Dump() reports; no gameplay effect. Placed on the same object as
// SubmeshVisibilityController.
public class HiddenSubmeshProbe : MonoBehaviour
{
    // PaintEngine.GetPaintManagerMesh resolves the mesh each paint manager paints on.
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;

    public bool probeEnabled = true;

    public string lastReport = "";

    void Update()
    {
        if (probeEnabled)
        {
        }
    }

    public void Dump()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("[HiddenSubmeshProbe] ================");

        // Without both references there is nothing to probe, so a short report is still stored and
        // logged.
        if (paintEngine == null || submeshVisibility == null)
        {
            sb.AppendLine("not wired");
            Finish(sb);
            return;
        }

        // The position i in this list is the same index handed to IsSubmeshHidden, so the two are
        // read as aligned by position.
        IList<PaintManager> pms = paintEngine.activePaintManagers;
        sb.AppendLine("activePMs=" + pms.Count + " HasHidden=" + submeshVisibility.HasHidden);

        // Fetched once, before the loop, and reused for every hidden entry.
        Renderer[] all = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);

        for (int i = 0; i < pms.Count; i++)
        {
            if (!submeshVisibility.IsSubmeshHidden(i))
            {
                continue;
            }

            PaintManager pm = pms[i];
            if (pm == null || pm.ObjectForPainting == null)
            {
                sb.AppendLine("#" + i + " null pm");
                continue;
            }

            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            Mesh pmMesh = PaintEngine.GetPaintManagerMesh(pm);
            sb.AppendLine("HIDDEN #" + i
                + " go=" + pm.ObjectForPainting.name
                + " slot=" + pm.SubMesh
                + " mesh=" + (pmMesh != null ? pmMesh.name + "(sub" + pmMesh.subMeshCount + ")" : "null"));

            if (r != null)
            {
                sb.AppendLine("  renderer " + r.GetType().Name
                    + " enabled=" + r.enabled
                    + " activeInHier=" + r.gameObject.activeInHierarchy
                    + " layer=" + r.gameObject.layer);
                Material[] mats = r.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    sb.AppendLine("   mat[" + m + "] " + Desc(mats[m]));
                }
            }

            // Candidate detection: another enabled renderer drawing the same mesh (the leftover second quad).
            Bounds b = r != null ? r.bounds : new Bounds();
            for (int k = 0; k < all.Length; k++)
            {
                Renderer o = all[k];
                if (o == null || o == r || !o.enabled || !o.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Mesh om = null;
                MeshFilter omf = o.GetComponent<MeshFilter>();
                if (omf != null)
                {
                    om = omf.sharedMesh;
                }
                // For a skinned renderer its own sharedMesh wins over any MeshFilter mesh.
                if (o is SkinnedMeshRenderer smr)
                {
                    om = smr.sharedMesh;
                }

                // Unity's == on Mesh matches the same mesh object, not two meshes with equal
                // contents.
                bool sameMesh = om != null && pmMesh != null && om == pmMesh;
                // The size cap keeps large enclosing renderers out. For example, with a hidden
                // bounds diagonal of 2, only overlapping renderers with a diagonal under 8 are
                // listed.
                bool overlapping = r != null && o.bounds.Intersects(b) && o.bounds.size.magnitude < b.size.magnitude * 4f;

                if (sameMesh || overlapping)
                {
                    sb.AppendLine("  OTHER " + o.gameObject.name + " (" + o.GetType().Name + ") sameMesh=" + sameMesh
                        + " mesh=" + (om != null ? om.name : "null")
                        + " layer=" + o.gameObject.layer
                        + " parent=" + (o.transform.parent != null ? o.transform.parent.name : "-"));
                    Material[] om2 = o.sharedMaterials;
                    for (int m = 0; m < om2.Length; m++)
                    {
                        sb.AppendLine("     mat[" + m + "] " + Desc(om2[m]));
                    }
                }
            }
        }

        Finish(sb);
    }

    private static string Desc(Material m)
    {
        if (m == null)
        {
            return "null";
        }
        // Produces lines such as "name shader=... q=3000" so the draw order of each slot can be
        // compared.
        return m.name + " shader=" + (m.shader != null ? m.shader.name : "null") + " q=" + m.renderQueue;
    }

    private void Finish(StringBuilder sb)
    {
        lastReport = sb.ToString();
        Debug.Log(lastReport);
    }
}
