using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using TriLibCore.SFB;
using UFile = System.IO.File;
using UPath = System.IO.Path;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Writes the Fabric cloth out as the things you can put on a render.
    ///
    /// OBJ + MTL + PNG, by hand.
    ///
    /// Positions are written with x negated, which turns Unity's left-handed space into the
    /// right-handed space OBJ expects; the triangles are wound the other way to match.
    ///
    /// Texture coordinates are the cloth's own, passed through unchanged. The mirror is an x
    /// negation and leaves u and v alone.
    /// </summary>
    public class FabricExporter : MonoBehaviour
    {
        public FabricController controller;
        public LayeredTextureExporter layeredExporter;
        public LayerManager layerManager;

        // ---- seen by the caller ----

        /// <summary>What the last export wrote, so the status line can name it. Empty until one runs.</summary>
        public string lastObjPath = "";
        /// <summary>The last export's own count, so the status line can say "29,403 vertices".</summary>
        public int lastVertexCount = 0;

        /// <summary>
        /// One sentence about what an export will be, for a tooltip on the Export button: the size
        /// of the picture, the cloth and its trim, and whether it is written flat or as posed.
        /// </summary>
        public string Describe()
        {
            FabricController c = controller;
            if (c == null || !c.IsFabricLoaded()) return "Nothing to export yet - open New Project > Fabric.";

            // The width of layer 0's render texture when one exists; before any layer is built it
            // falls back to the forced resolution, and to 0 with no controller.
            int res = CanvasSize();
            string trims = "";
            List<string> names = new List<string>();
            if (c.props != null)
                for (int i = 0; i < c.props.trim.Count; i++)
                    if (c.props.trim[i] != null) names.Add(c.props.trim[i].name.ToLowerInvariant());
            // One trim reads "plus the rod", three read "plus the rod, pin and armature": every
            // name but the last joined by commas, the last by "and".
            if (names.Count == 1) trims = " plus the " + names[0];
            else if (names.Count > 1) trims = " plus the " + string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];

            string pose = c.settings.exportFlat
                ? "laid out flat"
                : "posed as you see it now";

            return "Writes an OBJ with its MTL and a " + res + " px PNG: the "
                + FabricMeshBuilder.KindName(c.settings.kind).ToLowerInvariant()
                + trims + ", " + pose + ".";
        }

        /// <summary>The resolution the painting is built at, without building it.</summary>
        int CanvasSize()
        {
            RenderTexture rt = layerManager != null ? layerManager.GetLayerRenderTexture(0) : null;
            if (rt != null) return rt.width;
            return controller != null ? controller.forcedResolution : 0;
        }

        /// <summary>
        /// Open a save panel and write all of it. Returns what happened, for the status line.
        /// </summary>
        public string Export()
        {
            FabricController c = controller;
            if (c == null || !c.IsFabricLoaded()) return "Open New Project > Fabric first.";
            if (layeredExporter == null) return "Fabric export is not wired (needs the layered exporter).";

            string baseName = FabricMeshBuilder.KindName(c.settings.kind).Replace(" ", "");
            // name the export after the pattern too, so the files of different fabrics can be told
            // apart in one folder. An unnamed fabric keeps the plain "Rug.obj".
            if (!string.IsNullOrEmpty(c.patternName)) baseName = c.patternName + "_" + baseName;
            ItemWithStream pick = NativeDialogs.SaveFilePanel("Export Fabric", FolderRouter.Start(FolderPurpose.ExportModel), baseName, "obj");
            // A cancelled panel, or one with no name, returns an empty status so nothing is
            // written and no message shows.
            if (pick == null || !pick.HasData || string.IsNullOrEmpty(pick.Name)) return "";

            // The typed name may lack ".obj"; the PNG and MTL take their names from this final
            // path, so it has to be settled first.
            string path = SaveFileExtension.Ensure(pick.Name, "obj");
            FolderRouter.RecordUse(FolderPurpose.ExportModel, path);
            return WriteAll(path);
        }

        /// <summary>
        /// Write the OBJ, its MTL and its PNG.
        ///
        /// One object per thing, each with its own material: the cloth carries the painted
        /// picture, each piece of trim its own colour and shine.
        /// </summary>
        public string WriteAll(string objPath)
        {
            FabricController c = controller;
            string dir = UPath.GetDirectoryName(objPath);
            string stem = UPath.GetFileNameWithoutExtension(objPath);
            string pngName = stem + ".png";
            string mtlName = stem + ".mtl";
            string pngPath = UPath.Combine(dir, pngName);

            // The composite is read and written before any geometry, so a failed read leaves no
            // OBJ or MTL pointing at a missing picture.
            Texture2D tex = layeredExporter.GetSubmeshComposite(0, false);
            if (tex == null) return "Could not read the painted cloth - nothing was written.";
            int res = tex.width;
            // The composite is destroyed in the finally block even when the write throws, so a
            // failed export never leaks the texture.
            try { UFile.WriteAllBytes(pngPath, tex.EncodeToPNG()); }
            finally { Object.Destroy(tex); }

            FabricSettings st = c.settings;
            bool flat = st.exportFlat;
            // A single context serves the cloth and every piece of trim, built from the animator's
            // current time, or 0 with no animator.
            FabricPoseContext ctx = FabricPose.MakeContext(st, c.animator != null ? c.animator.time : 0f, flat);

            StringBuilder obj = new StringBuilder();
            obj.Append("# JalnoNor Fabric export\n");
            obj.Append("mtllib ").Append(mtlName).Append('\n');
            StringBuilder mtl = new StringBuilder();
            mtl.Append("# JalnoNor Fabric export\n");

            // OBJ indices start at 1 and run across the whole file, so v and vt carry on from one
            // object to the next instead of starting again.
            int v = 1, vt = 1, verts = 0;

            // Flat export asks the cloth for posed positions from the context; otherwise the
            // mesh's current vertices are written as they stand.
            Vector3[] cp = flat ? c.cloth.PositionsFor(ctx) : c.cloth.mesh.vertices;
            WriteObject(obj, "Fabric", "Fabric", cp, c.cloth.mesh.uv, c.cloth.mesh.triangles, ref v, ref vt);
            verts += cp.Length;
            mtl.Append("newmtl Fabric\n");
            mtl.Append("Ka 0 0 0\nKd 1 1 1\n");
            // Specular is a quarter of smoothness, so smoothness 0.6 writes "Ks 0.15 0.15 0.15".
            mtl.Append("Ks ").Append(F(st.smoothness * 0.25f)).Append(' ').Append(F(st.smoothness * 0.25f)).Append(' ').Append(F(st.smoothness * 0.25f)).Append('\n');
            // Ns runs from 10 at smoothness 0 up to 250 at smoothness 1; smoothness 0.5 gives 130.
            mtl.Append("Ns ").Append(F(10f + st.smoothness * 240f)).Append('\n');
            mtl.Append("d 1\nillum 2\n");
            mtl.Append("map_Kd ").Append(pngName).Append('\n');
            mtl.Append('\n');

            if (c.props != null)
                for (int i = 0; i < c.props.trim.Count; i++)
                {
                    FabricPosable pr = c.props.trim[i];
                    if (pr == null || pr.mesh == null) continue;

                    // no map_Kd: trim is one flat colour of its own.
                    //
                    // Its positions go through the SAME context as the cloth, so the trim stays
                    // where it is attached when the cloth is posed.
                    Vector3[] pp = flat ? pr.PositionsFor(ctx) : pr.mesh.vertices;
                    // The material name drops spaces and the object name turns them into
                    // underscores; OBJ and MTL split their statements on whitespace.
                    string mat = pr.name.Replace(" ", "");
                    WriteObject(obj, pr.name.Replace(" ", "_"), mat, pp, null, pr.mesh.triangles, ref v, ref vt);
                    verts += pp.Length;
                    mtl.Append("newmtl ").Append(mat).Append('\n');
                    mtl.Append("Ka 0 0 0\n");
                    mtl.Append("Kd ").Append(F(pr.color.r)).Append(' ').Append(F(pr.color.g)).Append(' ').Append(F(pr.color.b)).Append('\n');
                    // trim can be metal.
                    float sp = pr.metallic > 0.5f ? 0.8f : 0.05f;
                    mtl.Append("Ks ").Append(F(sp)).Append(' ').Append(F(sp)).Append(' ').Append(F(sp)).Append('\n');
                    mtl.Append("Ns ").Append(F(10f + pr.smoothness * 240f)).Append('\n');
                    mtl.Append("d 1\nillum 2\n\n");
                }

            // The two text files are written only after everything has been built, so a throw
            // earlier on leaves no half-written OBJ.
            UFile.WriteAllText(objPath, obj.ToString());
            UFile.WriteAllText(UPath.Combine(dir, mtlName), mtl.ToString());

            lastObjPath = objPath;
            lastVertexCount = verts;
            return "Exported " + UPath.GetFileName(objPath) + ", " + mtlName + " and " + pngName
                + " (" + res + " px, " + verts.ToString("N0") + " vertices, "
                + (flat ? "flat" : "as shown") + ") to " + dir + ".";
        }

        /// <summary>Append one o-block, with its mirrored positions and its own coordinates.</summary>
        static void WriteObject(StringBuilder sb, string objName, string matName,
            Vector3[] pos, Vector2[] uv, int[] tris, ref int vBase, ref int vtBase)
        {
            // UVs are written only when there is one per vertex; trim is passed null and gets
            // faces with positions only.
            bool hasUv = uv != null && uv.Length == pos.Length;
            sb.Append("o ").Append(objName).Append('\n');
            for (int i = 0; i < pos.Length; i++)
                sb.Append("v ").Append(F(-pos[i].x)).Append(' ').Append(F(pos[i].y)).Append(' ').Append(F(pos[i].z)).Append('\n');
            if (hasUv)
                for (int i = 0; i < uv.Length; i++)
                    sb.Append("vt ").Append(F(uv[i].x)).Append(' ').Append(F(uv[i].y)).Append('\n');

            sb.Append("usemtl ").Append(matName).Append('\n');
            sb.Append("s 1\n");
            // OBJ gets its triangles the other way round to Unity, because the positions have
            // been mirrored once - and mirroring turns a triangle inside out.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                // Swapping the second and third corner turns the winding around, making up for the
                // negated x.
                int a = tris[i], b = tris[i + 2], d = tris[i + 1];
                sb.Append("f ");
                Corner(sb, a, vBase, vtBase, hasUv); sb.Append(' ');
                Corner(sb, b, vBase, vtBase, hasUv); sb.Append(' ');
                Corner(sb, d, vBase, vtBase, hasUv); sb.Append('\n');
            }
            // Advancing the bases here is what keeps the next object's face indices pointing at
            // its own vertices.
            vBase += pos.Length;
            if (hasUv) vtBase += uv.Length;
        }

        static void Corner(StringBuilder sb, int i, int vBase, int vtBase, bool hasUv)
        {
            sb.Append(i + vBase);
            if (hasUv) sb.Append('/').Append(i + vtBase);
        }

        static string F(float v)
        {
            // An invariant culture keeps the decimal point a dot whatever the machine's locale,
            // since OBJ readers expect one; at most six decimals and no trailing zeros.
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
