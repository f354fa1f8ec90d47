/*
 * Temporarily replaces the materials on the snow, sandstorm and icicle objects inside an exported
 * model with URP Lit materials built from readable copies of each source's color, normal and
 * smoothness textures, so an FBX export carries them. Apply first undoes any earlier swap, then
 * swaps each qualifying object, registers each new material with its FbxExportMaterialMaps on the
 * exporter's material mapper, and, unless maps are embedded, writes the copied textures to the
 * folder. The replaced arrays, created materials and maps stay in three collections until Restore
 * puts the originals back and destroys what was created; OnDisable also calls Restore.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Gives snow, sand and icicles a real map set on export.
    ///
    /// For the export it swaps each extra object's materials for Lit materials carrying copies of
    /// the color, normal and smoothness maps, registers them with the exporter's material mapper,
    /// optionally writes the maps beside the file, and RESTORES the originals afterwards.
    /// </summary>
    public class FbxExportExtrasSwap : MonoBehaviour
    {
        /// <summary>Prefix of the written texture file names.</summary>
        public string fileStem = "Model";

        /// <summary>
        /// Each builder's object is swapped only when the builder reports geometry; a null builder
        /// is skipped.
        /// </summary>
        public SnowMeshBuilder snowMesh;
        public SandstormMeshBuilder sandstormMesh;
        public IcicleBuilder icicles;

        public bool logSwap = true;
        public string lastReport = "";
        /// <summary>
        /// lastReport, lastMaterials and lastFilesWritten describe the most recent Apply and are
        /// reset at its start.
        /// </summary>
        public int lastMaterials;
        public List<string> lastFilesWritten = new List<string>();

        /// <summary>
        /// Renderer to its material array from before the swap, so Restore can put each renderer
        /// back; only renderers that actually had a slot replaced are stored.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
        readonly List<Material> exportMaterials = new List<Material>();
        readonly List<FbxExportMaterialMaps> exportMaps = new List<FbxExportMaterialMaps>();

        /// <summary>
        /// PUTS THE EXTRAS IN PLACE. Call before the model export saves.
        /// Returns how many extra materials were registered.</summary>
        public int Apply(GameObject root, bool embed, string folder, string extension)
        {
            // Undo any swap still in place so a second Apply never stacks materials or keeps the
            // previous copies alive.
            Restore();
            lastReport = "";
            lastMaterials = 0;
            lastFilesWritten.Clear();
            if (root == null) return 0;

            string stem = string.IsNullOrEmpty(fileStem) ? "Model" : fileStem;
            // Lowercased so WriteOne's "exr" and "tga" checks match whatever the case; an empty
            // extension writes PNG.
            string ext = string.IsNullOrEmpty(extension) ? "png" : extension.ToLowerInvariant();

            // Snow part names come from SnowExport for the current look; sand uses two fixed names
            // and icicles one.
            if (snowMesh != null && snowMesh.HasGeometry())
                SwapObject(root, snowMesh.snowObject, SnowExport.ObjectPartNames(snowMesh.look), stem);

            if (sandstormMesh != null && sandstormMesh.HasGeometry())
                SwapObject(root, sandstormMesh.sandObject,
                           new[] { "Sandstorm", "SandstormSide" }, stem);

            if (icicles != null && icicles.HasGeometry())
                SwapObject(root, icicles.iceObject, new[] { "Icicles" }, stem);

            // Files are written only after every swap, from the maps gathered across all three
            // objects; with embed on or no folder, nothing is written here.
            if (!embed && !string.IsNullOrEmpty(folder))
                for (int i = 0; i < exportMaps.Count; i++) WriteFiles(exportMaps[i], folder, ext);

            lastMaterials = exportMaterials.Count;
            // This counts materials, not files: a material whose source had no readable textures
            // still counts.
            if (lastMaterials == 0) { lastReport = "no snow / sand / icicles"; return 0; }

            // The file count includes only writes that succeeded, so it can be lower than three
            // per material.
            lastReport = lastMaterials + " extra material(s) (snow / sand / ice) with color + normal + smoothness"
                + (embed ? ", embedded" : ", " + lastFilesWritten.Count + " files beside the FBX");
            if (logSwap) Debug.Log("[FbxExportExtrasSwap] " + lastReport);
            return lastMaterials;
        }

        public void Restore()
        {
            // A renderer destroyed since the swap compares equal to null and is skipped.
            foreach (KeyValuePair<Renderer, Material[]> pair in originals)
            {
                if (pair.Key != null) pair.Key.sharedMaterials = pair.Value;
            }
            originals.Clear();

            // Each created material is unregistered from the mapper and then destroyed; each maps
            // bundle then frees its texture copies, which BuildMaps leaves owned (ownsTextures
            // stays true).
            for (int i = 0; i < exportMaterials.Count; i++)
            {
                JalnoNorExporterMaterialMapper.Unregister(exportMaterials[i]);
                if (exportMaterials[i] != null) Destroy(exportMaterials[i]);
            }
            exportMaterials.Clear();

            for (int i = 0; i < exportMaps.Count; i++)
                if (exportMaps[i] != null) exportMaps[i].DestroyTextures();
            exportMaps.Clear();
        }

        /// <summary>
        /// Disabling the component puts the original materials back even if Restore was never
        /// called.
        /// </summary>
        void OnDisable() { Restore(); }

        void SwapObject(GameObject root, GameObject obj, string[] partNames, string stem)
        {
            // Only an active object inside the exported model, with an enabled renderer.
            if (obj == null || !obj.activeInHierarchy) return;
            // An object that is neither the root nor under it is not part of this export and keeps
            // its materials.
            if (!obj.transform.IsChildOf(root.transform)) return;

            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null || !rend.enabled) return;
            Material[] mats = rend.sharedMaterials;
            if (mats == null || mats.Length == 0) return;

            // COPY, do not rewrite the renderer's own array.
            Material[] swapped = (Material[])mats.Clone();
            bool changed = false;

            for (int i = 0; i < swapped.Length; i++)
            {
                // Reads from the renderer's own array, so a null slot stays null in the copy and
                // keeps its position.
                Material finish = mats[i];
                if (finish == null) continue;

                // Slots beyond the name list reuse the last name plus the slot index: with names
                // {"Icicles"}, slot 0 is "Icicles" and slot 2 is "Icicles2".
                string partName = i < partNames.Length ? partNames[i] : partNames[partNames.Length - 1] + i;
                // Texture names build on stem and part, e.g. "Model_Icicles_baseColor", and
                // WriteOne uses them as file names.
                FbxExportMaterialMaps maps = BuildMaps(finish, stem + "_" + partName);

                Shader lit = Shader.Find("Universal Render Pipeline/Lit");
                Material exportMat = new Material(lit);
                exportMat.name = partName;
                // Only the base map is set on the material itself; normal, smoothness, tint and
                // scalar values reach the exporter through the registered maps.
                if (maps.baseColor != null) exportMat.SetTexture("_BaseMap", maps.baseColor);

                JalnoNorExporterMaterialMapper.Register(exportMat, maps);
                exportMaterials.Add(exportMat);
                exportMaps.Add(maps);
                swapped[i] = exportMat;
                changed = true;
            }

            if (!changed) return;
            // Stored only after at least one slot was replaced; the renderer then gets the copied
            // array in one assignment.
            originals[rend] = mats;
            rend.sharedMaterials = swapped;
        }

        static FbxExportMaterialMaps BuildMaps(Material src, string name)
        {
            FbxExportMaterialMaps maps = new FbxExportMaterialMaps();
            // -1 marks these maps as having no source submesh.
            maps.positional = -1;

            maps.baseColor = Copy(Get(src, "_BaseMap", "_MainTex"), name + "_baseColor", false, false);
            maps.normal = Copy(Get(src, "_BumpMap"), name + "_normal", true, false);
            maps.smoothness = Copy(Get(src, "_MetallicGlossMap"), name + "_smoothness", true, true);          // Unity's map carries smoothness in ITS ALPHA, not its colour
            // A missing property falls back to white tint, metallic 0 and smoothness 0.5, the same
            // values the maps class starts with.
            maps.baseColorTint = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor") : Color.white;

            maps.baseMetallic = src.HasProperty("_Metallic") ? src.GetFloat("_Metallic") : 0f;
            maps.baseSmoothness = src.HasProperty("_Smoothness") ? src.GetFloat("_Smoothness") : 0.5f;
            return maps;
        }

        static Texture2D Get(Material m, string a, string b = null)
        {
            // Only a Texture2D counts; a texture of another kind under the first name is treated
            // as absent and the second name is tried.
            if (m.HasProperty(a) && m.GetTexture(a) is Texture2D texture) return texture;
            if (b != null && m.HasProperty(b) && m.GetTexture(b) is Texture2D fallback) return fallback;
            return null;
        }

        static Texture2D Copy(Texture2D src, string name, bool linear, bool alphaToGray)
        {
            // An unreadable or missing texture yields null, so that map is neither assigned to the
            // material nor written.
            if (src == null || !src.isReadable) return null;

            Color32[] px = src.GetPixels32();
            // For smoothness every pixel becomes opaque gray from its alpha, e.g. alpha 128 gives
            // (128, 128, 128, 255).
            if (alphaToGray)
                for (int i = 0; i < px.Length; i++)
                {
                    byte a = px[i].a;
                    px[i] = new Color32(a, a, a, 255);
                }

            // Base color is created as sRGB (linear false), normal and smoothness as linear data;
            // no mipmaps, and Apply keeps the pixels readable.
            Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, linear);
            copy.name = name;
            copy.wrapMode = TextureWrapMode.Repeat;
            copy.SetPixels32(px);
            copy.Apply(false, false);
            return copy;
        }

        void WriteFiles(FbxExportMaterialMaps m, string folder, string ext)
        {
            WriteOne(m.baseColor, folder, ext, true);
            WriteOne(m.normal, folder, ext, false);
            WriteOne(m.smoothness, folder, ext, false);
        }

        void WriteOne(Texture2D t, string folder, string ext, bool isColor)
        {
            if (t == null) return;
            string file = t.name + "." + ext;
            try
            {
                // Only "exr" and "tga" pick another encoder; any other extension gets PNG bytes
                // under that extension. isColor reaches only the EXR encoder.
                byte[] bytes = ext == "exr" ? TextureEncoder.Encode(t, TextureFileFormat.Exr, isColor)
                             : ext == "tga" ? t.EncodeToTGA()
                             : t.EncodeToPNG();

                // An empty result becomes an exception so it takes the same warning path as a
                // failed write.
                if (bytes == null || bytes.Length == 0)
                    throw new System.Exception("encoder returned nothing");

                File.WriteAllBytes(Path.Combine(folder, file), bytes);
                // Added only after the write succeeds, so the report counts real files.
                lastFilesWritten.Add(file);
            }
            catch (System.Exception ex)
            {
                // A failed extra is reported and does not stop the export.
                Debug.LogWarning("[FbxExportExtrasSwap] Could not write " + file + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// One material's maps and fallback values, registered with the exporter's material mapper
    /// beside the material they describe.
    /// </summary>
    public class FbxExportMaterialMaps
    {
        public Texture2D baseColor;
        public Texture2D normal;
        public Texture2D metallic;
        public Texture2D smoothness;
        public Texture2D occlusion;
        public Texture2D height;
        public Texture2D emissive;

        public float baseMetallic;

        public float baseSmoothness = 0.5f;

        /// <summary>The material's `_BaseColor`. White leaves a map exactly as it was.</summary>
        public Color baseColorTint = Color.white;

        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            if (baseColor != null) sb.Append("color ");
            if (normal != null) sb.Append("normal ");
            if (metallic != null) sb.Append("metallic ");
            if (smoothness != null) sb.Append("smoothness ");
            if (occlusion != null) sb.Append("ao ");
            if (height != null) sb.Append("height ");
            if (emissive != null) sb.Append("emissive ");
            // Example: only color and normal present gives "color normal".
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "no maps";
        }

        /// <summary>
        /// Drops every map except the base color. The textures are destroyed only when this
        /// object owns them; otherwise only the references are dropped.
        /// </summary>
        public void KeepColorOnly()
        {
            // baseColor is left untouched whichever branch runs.
            if (ownsTextures)
            {
                Kill(ref normal); Kill(ref metallic); Kill(ref smoothness);
                Kill(ref occlusion); Kill(ref height); Kill(ref emissive);
            }
            else
            {
                normal = null; metallic = null; smoothness = null;
                occlusion = null; height = null; emissive = null;
            }
        }

        /// <summary>`positional` is the source submesh (-1 = no source), and
        /// `ownsTextures` says whether the textures were created here and may be destroyed.</summary>
        public int positional = -1;
        public bool ownsTextures = true;

        /// <summary>Destroys the textures when owned; otherwise only drops the references.</summary>
        public void DestroyTextures()
        {
            if (!ownsTextures)
            {
                baseColor = null; normal = null; metallic = null; smoothness = null;
                occlusion = null; height = null; emissive = null;
                return;
            }
            // Each owned texture is destroyed and its field nulled, so a second call finds nothing
            // left to destroy.
            Kill(ref baseColor); Kill(ref normal); Kill(ref metallic); Kill(ref smoothness);
            Kill(ref occlusion); Kill(ref height); Kill(ref emissive);
        }

        static void Kill(ref Texture2D t)
        {
            if (t != null) UnityEngine.Object.Destroy(t);
            t = null;
        }
    }
}
