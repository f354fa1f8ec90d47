/*
 * Turns the caller's lists of parts, accessors and buffer views into a glTF 2.0 JSON string
 * through StringBuilder appends. There are three variants: color map only, PBR with several maps,
 * and skinned with a joint hierarchy. Every writer points all views at one buffer 0 and only
 * echoes the indices the caller already laid out, so each part's accessor and view numbers must
 * match positions in those lists. Part i owns mesh i and material i, and texture and image indices
 * are handed out in part order while the materials are written. The shared Float, Int and Escape
 * helpers keep numbers culture-invariant and strings legal inside JSON literals.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Builds a glTF 2.0 JSON document: a root node with one
    /// child node per part, one mesh per part, one embedded-PNG image per textured
    /// part (referencing the shared buffer view), and a single material per part.
    ///
    /// The layout is hand-rolled rather than going through a serializer so the
    /// exact glTF tokens ("POSITION", "NORMAL", "TEXCOORD_0", the numeric enums)
    /// are visible and verifiable in one place.
    /// </summary>
    public static class GltfJsonWriter
    {
        /// <summary>
        /// All three writers write this as asset.generator, and it passes through Escape like every
        /// other string.
        /// </summary>
        public const string Generator = "JalnoNor";

        /// <summary>
        /// `parts`         : the parts being emitted (nodes, meshes, materials, images)
        /// `accessors`     : every accessor the buffer view layout referenced, in order
        /// `views`         : every buffer view, in order
        /// `bufferLength`  : the length of the binary buffer holding all binary views
        /// </summary>
        public static string Build(string rootName, List<GltfWritePart> parts,
            List<GltfAccessor> accessors, List<GltfBufferView> views, int bufferLength)
        {
            // The lists must be non-null, since their Count is read directly. An empty parts list
            // still yields a document: a root node with an empty children array and no meshes or
            // materials.
            StringBuilder sb = new StringBuilder(4096);

            sb.Append("{");

            // asset
            sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"")
              .Append(Escape(Generator)).Append("\"},");

            // The document has one scene, scene 0, whose only top-level node is the root at index
            // 0; the parts are reached through its children.
            sb.Append("\"scene\":0,");
            sb.Append("\"scenes\":[{\"nodes\":[0]}],");

            // nodes: a single root, with each part a child.
            sb.Append("\"nodes\":[");
            // The root is node 0, so part i becomes node i+1; with three parts the children are
            // [1,2,3].
            sb.Append("{\"name\":\"").Append(Escape(rootName)).Append("\",\"children\":[");
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(Int(i + 1));
            }
            sb.Append("]}");
            // Each part node refers to mesh i, the same index as its position in parts, so node 2
            // shows mesh 1.
            for (int i = 0; i < parts.Count; i++)
            {
                sb.Append(",{\"name\":\"").Append(Escape(parts[i].name)).Append("\",\"mesh\":").Append(Int(i)).Append("}");
            }
            sb.Append("],");

            sb.Append("\"meshes\":[");
            // Each mesh gets exactly one primitive. positionAccessor and indexAccessor are written
            // without any check, so the caller must have set both, while the default -1 on the
            // normal and uv accessors drops those attributes.
            for (int i = 0; i < parts.Count; i++)
            {
                GltfWritePart part = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(Escape(part.name)).Append("\",\"primitives\":[{\"attributes\":{");

                // POSITION is the anchor attribute; NORMAL/TEXCOORD_0 are optional.
                sb.Append("\"POSITION\":").Append(Int(part.positionAccessor));
                if (part.normalAccessor >= 0)
                    sb.Append(",\"NORMAL\":").Append(Int(part.normalAccessor));

                if (part.uvAccessor >= 0)
                    sb.Append(",\"TEXCOORD_0\":").Append(Int(part.uvAccessor));

                // The material index equals the part index. This matches the materials loop below,
                // which writes one material per part in the same order.
                sb.Append("},\"indices\":").Append(Int(part.indexAccessor));
                sb.Append(",\"material\":").Append(Int(i));
                sb.Append(",\"mode\":4}]}");
            }
            sb.Append("],");

            sb.Append("\"materials\":[");
            int texIndex = 0; // sequential image and therefore sequential texture indices
            for (int i = 0; i < parts.Count; i++)
            {
                GltfWritePart part = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(Escape(part.name)).Append("_mat\",\"doubleSided\":false,");
                sb.Append("\"pbrMetallicRoughness\":{");
                // Only parts whose HasTexture is true (image view and UVs both present) consume a
                // texture index. With parts A textured, B untextured and C textured, A gets
                // texture 0, C gets texture 1, and B falls back to a white baseColorFactor.
                if (part.HasTexture)
                {
                    sb.Append("\"baseColorTexture\":{\"index\":").Append(Int(texIndex)).Append("},");
                    texIndex++;
                }
                else
                    sb.Append("\"baseColorFactor\":[1,1,1,1],");
                // Flat-shaded look: treat surfaces as non-metallic and fully rough so nothing
                // in the importer adds a highlight.
                sb.Append("\"metallicFactor\":0,\"roughnessFactor\":1}}");
            }
            sb.Append("]");

            // textures + images
            if (CountTextures(parts) > 0)
            {
                // The textures, images and samplers arrays are written only when some part is
                // textured, so a fully untextured document has none of those keys.
                sb.Append(",\"textures\":[");
                // tIndex replays the texIndex sequence from the materials loop. Walking the parts
                // in the same order with the same HasTexture skip makes texture k point at image
                // k, which is the k-th textured part.
                int tIndex = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (tIndex > 0) sb.Append(",");
                    // Every texture uses sampler 0, the single sampler written after the images.
                    sb.Append("{\"sampler\":0,\"source\":").Append(Int(tIndex)).Append("}");
                    tIndex++;
                }
                sb.Append("],\"images\":[");
                tIndex = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (tIndex > 0) sb.Append(",");
                    sb.Append("{\"name\":\"").Append(Escape(parts[i].name)).Append("_color\"");
                    // imageView is the caller's buffer view holding that part's PNG bytes; the
                    // image carries no uri, only this view reference.
                    sb.Append(",\"mimeType\":\"image/png\",\"bufferView\":").Append(Int(parts[i].imageView)).Append("}");
                    tIndex++;
                }
                // One sampler is shared by every texture; its filter and wrap fields are fixed
                // numeric values that no part can change.
                sb.Append("],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9729,")
                  .Append("\"wrapS\":10497,\"wrapT\":10497}]");
            }

            // accessors
            sb.Append(",\"accessors\":[");
            // Accessors are copied in list order, so an accessor index stored on a part is its
            // position in this list. type is appended without Escape, so it must already be a
            // plain glTF type token.
            for (int i = 0; i < accessors.Count; i++)
            {
                GltfAccessor accessor = accessors[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"bufferView\":").Append(Int(accessor.bufferView));
                sb.Append(",\"componentType\":").Append(Int(accessor.componentType));
                sb.Append(",\"count\":").Append(Int(accessor.count));
                sb.Append(",\"type\":\"").Append(accessor.type).Append("\"");
                // min and max are emitted only when set, so the caller must supply them wherever
                // glTF requires them, as it does for POSITION accessors.
                if (accessor.min != null)
                {
                    sb.Append(",\"min\":");
                    AppendFloatArray(sb, accessor.min);
                }
                if (accessor.max != null)
                {
                    sb.Append(",\"max\":");
                    AppendFloatArray(sb, accessor.max);
                }
                sb.Append("}");
            }
            sb.Append("],");

            // bufferViews
            sb.Append("\"bufferViews\":[");
            // Every view lives in buffer 0. byteStride is left out when zero or negative and
            // target when zero, so a view holding PNG bytes can leave both unset.
            for (int i = 0; i < views.Count; i++)
            {
                GltfBufferView view = views[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"buffer\":0,\"byteOffset\":").Append(Int(view.byteOffset));
                sb.Append(",\"byteLength\":").Append(Int(view.byteLength));
                if (view.byteStride > 0) sb.Append(",\"byteStride\":").Append(Int(view.byteStride));
                if (view.target != 0) sb.Append(",\"target\":").Append(Int(view.target));
                sb.Append("}");
            }
            sb.Append("],");

            // buffers: the single binary buffer holding every view.
            sb.Append("\"buffers\":[{\"byteLength\":").Append(Int(bufferLength)).Append("}]");

            // The buffer entry carries no uri, so its bytes must come from the binary chunk of a
            // .glb container packed with this JSON. bufferLength must reach the end of the
            // furthest view.
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Counts the parts with HasTexture. Build uses it only to decide whether to write the
        /// textures, images and samplers arrays at all.
        /// </summary>
        static int CountTextures(List<GltfWritePart> parts)
        {
            int count = 0;
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].HasTexture)
                    count++;
            return count;
        }

        /// <summary>
        /// Writes a JSON array of floats through Float, so NaN or infinite bounds come out as 0; an
        /// empty array gives [].
        /// </summary>
        static void AppendFloatArray(StringBuilder sb, float[] values)
        {
            sb.Append("[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(Float(values[i]));
            }
            sb.Append("]");
        }

        /// <summary>
        /// `v` : the float formatted for JSON, always with a "." decimal and a trailing zero
        ///       suppressed (e.g. 1f -> "1", 0.25f -> "0.25"); NaN and infinities become "0".
        /// </summary>
        public static string Float(float v)
        {
            // NaN and infinities have no JSON number form, so they are replaced here rather than
            // written as text a JSON parser would reject.
            if (float.IsNaN(v) || float.IsInfinity(v)) return "0";
            // The round-trip format with the invariant culture keeps '.' as the decimal mark under
            // any locale. It can yield exponent form such as 1E-05, which JSON number syntax
            // accepts.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Int(int v)
        {
            // The invariant culture keeps the digits and minus sign plain ASCII whatever the
            // current locale is.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// `s` : a string escaped for inclusion inside a JSON string literal.
        /// </summary>
        public static string Escape(string s)
        {
            // Null and empty both give an empty result, so a null part name is written as an empty
            // JSON string instead of throwing.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    // Quote and backslash are escaped because either would end or corrupt the
                    // literal; newline, carriage return and tab use their short JSON escapes.
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7E) sb.Append('_');
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// PBR glTF document: the same structure as GltfJsonWriter, but each textured part
    /// emits every material texture it supplies (color, metallicRoughness, normal, occlusion,
    /// emissive, and the JALNONOR_materials_height extension), one embedded PNG per map,
    /// and pbrMetallicRoughness carries metallicFactor/roughnessFactor.
    /// The extension is declared in extensionsUsed whenever any part emits a height map.
    /// </summary>
    public static class GltfPbrJsonWriter
    {
        /// <summary>
        /// The same constant feeds extensionsUsed and the key under each material's extensions
        /// object, so the two always match.
        /// </summary>
        public const string HeightExtension = "JALNONOR_materials_height";

        /// <summary>
        /// The lists must be non-null. Node and mesh numbering is the same as in
        /// GltfJsonWriter.Build: root node 0, part i at node i+1 with mesh i and material i. The
        /// differences are TANGENT, extensionsUsed, one image per map and caller-supplied factors.
        /// </summary>
        public static string Build(string rootName, List<GltfPbrWritePart> parts,
            List<GltfAccessor> accessors, List<GltfBufferView> views, int bufferLength)
        {
            StringBuilder sb = new StringBuilder(8192);

            sb.Append("{");
            sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"").Append(GltfJsonWriter.Escape(GltfJsonWriter.Generator)).Append("\"},");

            // AnyHeight uses the same HasHeight test as the materials loop, so extensionsUsed
            // appears exactly when some material below carries the height extension.
            if (AnyHeight(parts))
                sb.Append("\"extensionsUsed\":[\"").Append(HeightExtension).Append("\"],");

            sb.Append("\"scene\":0,");
            sb.Append("\"scenes\":[{\"nodes\":[0]}],");

            sb.Append("\"nodes\":[");
            sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(rootName)).Append("\",\"children\":[");
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(GltfJsonWriter.Int(i + 1));
            }
            sb.Append("]}");
            for (int i = 0; i < parts.Count; i++)
                sb.Append(",{\"name\":\"").Append(GltfJsonWriter.Escape(parts[i].name)).Append("\",\"mesh\":").Append(GltfJsonWriter.Int(i)).Append("}");
            sb.Append("],");

            sb.Append("\"meshes\":[");
            for (int i = 0; i < parts.Count; i++)
            {
                GltfPbrWritePart part = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(part.name)).Append("\",\"primitives\":[{\"attributes\":{");
                sb.Append("\"POSITION\":").Append(GltfJsonWriter.Int(part.positionAccessor));
                if (part.normalAccessor >= 0)
                    sb.Append(",\"NORMAL\":").Append(GltfJsonWriter.Int(part.normalAccessor));
                // TANGENT comes from tangentAccessor, declared on GltfWritePart, and is left out
                // while it is -1.
                if (part.tangentAccessor >= 0)
                    sb.Append(",\"TANGENT\":").Append(GltfJsonWriter.Int(part.tangentAccessor));
                if (part.uvAccessor >= 0)
                    sb.Append(",\"TEXCOORD_0\":").Append(GltfJsonWriter.Int(part.uvAccessor));
                sb.Append("},\"indices\":").Append(GltfJsonWriter.Int(part.indexAccessor));
                sb.Append(",\"material\":").Append(GltfJsonWriter.Int(i));
                sb.Append(",\"mode\":4}]}");
            }
            sb.Append("],");

            // images/textures: one PNG per emitted map, in part order then map order.
            List<int> imageViews = new List<int>();
            // imageViews and imageNames grow in step inside AddImage, so entry t of both describes
            // image t and, since texture t uses source t, texture t as well. They are filled while
            // the materials are written and read only afterwards.
            List<string> imageNames = new List<string>();
            sb.Append("\"materials\":[");
            for (int i = 0; i < parts.Count; i++)
            {
                GltfPbrWritePart part = parts[i];
                // The name is escaped once here and stored into imageNames, which is why the
                // images loop appends those names without escaping them again.
                string partName = GltfJsonWriter.Escape(part.name);
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(partName).Append("_mat\",\"doubleSided\":false,");
                sb.Append("\"pbrMetallicRoughness\":{");
                // Maps are registered in the order they are appended: baseColor,
                // metallicRoughness, normal, occlusion, emissive, height. Part A with baseColor
                // and normal gets textures 0 and 1, and a following part B with only baseColor
                // gets 2.
                if (part.HasTexture)
                    sb.Append("\"baseColorTexture\":{\"index\":").Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.imageView, partName + "_baseColor"))).Append("},");
                else
                    sb.Append("\"baseColorFactor\":[1,1,1,1],");
                // Clamp01 bounds both factors to [0,1], so a metallicFactor of 1.3 is written as 1
                // and NaN as 0. With the field defaults of 0 and 0.5, a part comes out
                // non-metallic and half rough.
                sb.Append("\"metallicFactor\":").Append(GltfJsonWriter.Float(Clamp01(part.metallicFactor)));
                sb.Append(",\"roughnessFactor\":").Append(GltfJsonWriter.Float(Clamp01(part.roughnessFactor)));
                // The metallicRoughness texture belongs inside pbrMetallicRoughness, so it is
                // written before that object closes on the next line. The normal, occlusion,
                // emissive and height entries after it sit at material level.
                if (part.HasMetallicRoughness)
                    sb.Append(",\"metallicRoughnessTexture\":{\"index\":").Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.metallicRoughnessView, partName + "_metallicRoughness"))).Append("}");
                sb.Append("}");
                if (part.HasNormal)
                    sb.Append(",\"normalTexture\":{\"index\":").Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.normalView, partName + "_normal"))).Append("}");
                if (part.HasOcclusion)
                    sb.Append(",\"occlusionTexture\":{\"index\":").Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.occlusionView, partName + "_occlusion"))).Append("}");
                // emissiveFactor is forced to [1,1,1] alongside the texture, because glTF
                // multiplies the emissive texture by this factor and its default of zero would
                // hide the map.
                if (part.HasEmissive)
                    sb.Append(",\"emissiveFactor\":[1,1,1],\"emissiveTexture\":{\"index\":").Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.emissiveView, partName + "_emissive"))).Append("}");
                // The height map goes under the material's extensions object with a fixed midLevel
                // of 0.5; any part with HasHeight also triggered the extensionsUsed entry at the
                // top.
                if (part.HasHeight)
                    sb.Append(",\"extensions\":{\"").Append(HeightExtension).Append("\":{\"heightTexture\":{\"index\":")
                      .Append(GltfJsonWriter.Int(AddImage(imageViews, imageNames, part.heightView, partName + "_height"))).Append("},\"midLevel\":0.5}}");
                sb.Append("}");
            }
            sb.Append("]");

            // The textures, images and samplers arrays are written only when at least one map was
            // registered; texture t uses sampler 0 and image t.
            if (imageViews.Count > 0)
            {
                sb.Append(",\"textures\":[");
                for (int t = 0; t < imageViews.Count; t++)
                {
                    if (t > 0) sb.Append(",");
                    sb.Append("{\"sampler\":0,\"source\":").Append(GltfJsonWriter.Int(t)).Append("}");
                }
                sb.Append("],\"images\":[");
                for (int t = 0; t < imageViews.Count; t++)
                {
                    if (t > 0) sb.Append(",");
                    // imageNames entries were escaped when built, so they are appended as they
                    // are; imageViews[t] is the caller's buffer view for that PNG.
                    sb.Append("{\"name\":\"").Append(imageNames[t]).Append("\",\"mimeType\":\"image/png\",\"bufferView\":").Append(GltfJsonWriter.Int(imageViews[t])).Append("}");
                }
                sb.Append("],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9729,")
                  .Append("\"wrapS\":10497,\"wrapT\":10497}]");
            }

            // Accessors are written in list order with bufferView, componentType, count and type,
            // plus min and max only when non-null.
            sb.Append(",\"accessors\":[");
            for (int i = 0; i < accessors.Count; i++)
            {
                GltfAccessor accessor = accessors[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"bufferView\":").Append(GltfJsonWriter.Int(accessor.bufferView));
                sb.Append(",\"componentType\":").Append(GltfJsonWriter.Int(accessor.componentType));
                sb.Append(",\"count\":").Append(GltfJsonWriter.Int(accessor.count));
                sb.Append(",\"type\":\"").Append(accessor.type).Append("\"");
                if (accessor.min != null) { sb.Append(",\"min\":"); AppendFloatArray(sb, accessor.min); }
                if (accessor.max != null) { sb.Append(",\"max\":"); AppendFloatArray(sb, accessor.max); }
                sb.Append("}");
            }
            sb.Append("],");

            sb.Append("\"bufferViews\":[");
            // Geometry and image data share these views. byteStride is written only when positive
            // and target only when nonzero.
            for (int i = 0; i < views.Count; i++)
            {
                GltfBufferView view = views[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"buffer\":0,\"byteOffset\":").Append(GltfJsonWriter.Int(view.byteOffset));
                sb.Append(",\"byteLength\":").Append(GltfJsonWriter.Int(view.byteLength));
                if (view.byteStride > 0) sb.Append(",\"byteStride\":").Append(GltfJsonWriter.Int(view.byteStride));
                if (view.target != 0) sb.Append(",\"target\":").Append(GltfJsonWriter.Int(view.target));
                sb.Append("}");
            }
            sb.Append("],");

            // bufferLength is echoed as given, so it must cover every view's byteOffset plus
            // byteLength.
            sb.Append("\"buffers\":[{\"byteLength\":").Append(GltfJsonWriter.Int(bufferLength)).Append("}]");

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Stops at the first part with HasHeight. A part without UVs never counts, because
        /// HasHeight also requires uvAccessor &gt;= 0.
        /// </summary>
        static bool AnyHeight(List<GltfPbrWritePart> parts)
        {
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].HasHeight) return true;
            return false;
        }

        /// <summary>
        /// Appends the view and the name together and returns their shared new position, which
        /// serves as both the image index and the texture index. Each call reserves an index, so it
        /// is called only where the reference is being written.
        /// </summary>
        static int AddImage(List<int> views, List<string> names, int view, string name)
        {
            views.Add(view);
            names.Add(name);
            return views.Count - 1;
        }

        /// <summary>
        /// NaN compares false both ways, so it is caught first and mapped to 0. Otherwise values
        /// below 0 become 0 and values above 1 become 1: -0.2 gives 0, 0.7 stays 0.7, and positive
        /// infinity gives 1.
        /// </summary>
        static float Clamp01(float v)
        {
            if (float.IsNaN(v)) return 0;
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// Floats go through GltfJsonWriter.Float, so NaN and infinities in min or max appear as 0.
        /// </summary>
        static void AppendFloatArray(StringBuilder sb, float[] values)
        {
            sb.Append("[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(GltfJsonWriter.Float(values[i]));
            }
            sb.Append("]");
        }
    }

    /// <summary>
    /// A submesh destined for glTF PBR export: the standard mesh parts plus a material
    /// whose texture channels are emitted as extra embedded PNGs.
    /// </summary>
    public class GltfPbrWritePart : GltfWritePart
    {
        /// <summary>
        /// Each map flag needs both its view and UVs, so a part without uvAccessor emits no maps
        /// even when views are set. HasTexture for the base color comes from GltfWritePart under
        /// the same rule.
        /// </summary>
        public bool HasNormal { get { return normalView >= 0 && uvAccessor >= 0; } }
        public bool HasMetallicRoughness { get { return metallicRoughnessView >= 0 && uvAccessor >= 0; } }
        public bool HasOcclusion { get { return occlusionView >= 0 && uvAccessor >= 0; } }
        public bool HasHeight { get { return heightView >= 0 && uvAccessor >= 0; } }
        public bool HasEmissive { get { return emissiveView >= 0 && uvAccessor >= 0; } }

        /// <summary>
        /// -1 means the map is absent; any other value is the index of the buffer view holding that
        /// map's PNG.
        /// </summary>
        public int normalView = -1;
        public int metallicRoughnessView = -1;
        public int occlusionView = -1;
        public int heightView = -1;
        public int emissiveView = -1;
        /// <summary>
        /// These factors are written even when a metallicRoughness map is present, in which case
        /// glTF multiplies the map's channels by them.
        /// </summary>
        public float metallicFactor;
        public float roughnessFactor = 0.5f;
    }

    /// <summary>
    /// glTF skeleton-skin document: one node per joint carrying its rest
    /// translation/rotation/scale, a single skin shared by the deforming parts, a mesh per
    /// part wired to that skin and, when textured, its PNG. Joint node indices are
    /// parts.Count+1+i; root joints hang under the scene root at node 0, and the part
    /// nodes are listed in the scene directly.
    /// </summary>
    public static class GltfSkinnedJsonWriter
    {
        /// <summary>
        /// Unlike the other writers, this one replaces null lists with empty ones. It returns null
        /// instead of a string when parts, accessors or views are empty, so callers must check the
        /// result.
        /// </summary>
        public static string Build(string rootName, List<GltfSkinnedPart> parts, List<GltfJointNode> joints,
            int inverseBindAccessor,
            List<GltfAccessor> accessors, List<GltfBufferView> views, int bufferLength)
        {
            if (parts == null) parts = new List<GltfSkinnedPart>();
            if (joints == null) joints = new List<GltfJointNode>();
            if (accessors == null) accessors = new List<GltfAccessor>();
            if (views == null) views = new List<GltfBufferView>();
            if (parts.Count == 0 || accessors.Count == 0 || views.Count == 0)
                return null;   // Nothing usable.

            StringBuilder sb = new StringBuilder(8192);

            int partCount = parts.Count;
            // Nodes are laid out as root 0, then parts 1..partCount, then joints. With 2 parts and
            // 3 joints, the parts are nodes 1 and 2 and joints 0, 1, 2 become nodes 3, 4, 5.
            int jointNodeBase = 1 + partCount;
            // Skinning needs both joints and an inverse-bind accessor. Without either, no skins
            // array, skin references or JOINTS_0/WEIGHTS_0 attributes are written, and the meshes
            // come out unskinned.
            bool hasSkin = joints.Count > 0 && inverseBindAccessor >= 0;

            sb.Append("{");
            sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"").Append(GltfJsonWriter.Escape(GltfJsonWriter.Generator)).Append("\"},");

            sb.Append("\"scene\":0,");
            // Part nodes are listed as scene roots beside node 0 rather than as its children; node
            // 0 only parents the root joints.
            sb.Append("\"scenes\":[{\"nodes\":[0");
            for (int i = 0; i < partCount; i++)
                sb.Append(",").Append(GltfJsonWriter.Int(i + 1));
            sb.Append("]}],");

            sb.Append("\"nodes\":[");
            sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(rootName)).Append("\"");
            bool rootsWritten = false;
            // A joint whose parentIndex is below 0 is a root. The children key opens on the first
            // root found, so a joint list with no roots leaves node 0 without a children key.
            for (int i = 0; i < joints.Count; i++)
            {
                if (joints[i].parentIndex >= 0)
                    continue;
                if (!rootsWritten)
                {
                    sb.Append(",\"children\":[");
                    rootsWritten = true;
                }
                else
                    sb.Append(",");
                sb.Append(GltfJsonWriter.Int(jointNodeBase + i));
            }
            if (rootsWritten)
                sb.Append("]");
            sb.Append("}");

            for (int i = 0; i < partCount; i++)
            {
                GltfSkinnedPart part = parts[i];

                sb.Append(",{\"name\":\"").Append(GltfJsonWriter.Escape(part.name)).Append("\",\"mesh\":").Append(GltfJsonWriter.Int(i));
                // skins holds a single entry, so a part's skinIndex must be 0 to resolve. Parts
                // without HasSkin stay unskinned even when the skin exists.
                if (hasSkin && part.HasSkin)
                    sb.Append(",\"skin\":").Append(GltfJsonWriter.Int(part.skinIndex));
                sb.Append("}");
            }

            for (int i = 0; i < joints.Count; i++)
            {
                GltfJointNode joint = joints[i];

                sb.Append(",{\"name\":\"").Append(GltfJsonWriter.Escape(joint.name)).Append("\"");
                // The transform is all or nothing. When IsIdentity() is false, translation,
                // rotation in x,y,z,w order and scale are all written; otherwise none are, and
                // glTF's defaults apply.
                if (!joint.IsIdentity())
                {
                    sb.Append(",\"translation\":[").Append(GltfJsonWriter.Float(joint.translation.x)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.translation.y)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.translation.z)).Append("]");
                    sb.Append(",\"rotation\":[").Append(GltfJsonWriter.Float(joint.rotation.x)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.rotation.y)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.rotation.z)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.rotation.w)).Append("]");
                    sb.Append(",\"scale\":[").Append(GltfJsonWriter.Float(joint.scale.x)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.scale.y)).Append(",")
                      .Append(GltfJsonWriter.Float(joint.scale.z)).Append("]");
                }

                // parentIndex is a position in joints, not a node index; AppendJointChildren adds
                // jointNodeBase when writing the children.
                AppendJointChildren(sb, joints, i, jointNodeBase);
                sb.Append("}");
            }
            sb.Append("],");

            if (hasSkin)
            {
                // inverseBindMatrices must hold one matrix per joint in the order of the joints
                // list, because the joints array below lists every joint in that same order.
                sb.Append("\"skins\":[{\"inverseBindMatrices\":").Append(GltfJsonWriter.Int(inverseBindAccessor));
                // skeleton is named only when exactly one root exists; with several roots or none,
                // it is omitted.
                int singleRoot = FindSingleRoot(joints);
                if (singleRoot >= 0)
                    sb.Append(",\"skeleton\":").Append(GltfJsonWriter.Int(jointNodeBase + singleRoot));
                sb.Append(",\"joints\":[");
                // JOINTS_0 values index this array, so joint j in a vertex stream means joints[j]
                // of the input list, which is node jointNodeBase + j.
                for (int i = 0; i < joints.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(GltfJsonWriter.Int(jointNodeBase + i));
                }
                sb.Append("]}],");
            }

            sb.Append("\"meshes\":[");
            for (int i = 0; i < partCount; i++)
            {
                GltfSkinnedPart part = parts[i];
                if (i > 0) sb.Append(",");

                sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(part.name)).Append("\",\"primitives\":[{\"attributes\":{");
                sb.Append("\"POSITION\":").Append(GltfJsonWriter.Int(part.positionAccessor));
                if (part.normalAccessor >= 0)
                    sb.Append(",\"NORMAL\":").Append(GltfJsonWriter.Int(part.normalAccessor));
                if (part.tangentAccessor >= 0)
                    sb.Append(",\"TANGENT\":").Append(GltfJsonWriter.Int(part.tangentAccessor));
                if (part.uvAccessor >= 0)
                    sb.Append(",\"TEXCOORD_0\":").Append(GltfJsonWriter.Int(part.uvAccessor));
                // JOINTS_0 and WEIGHTS_0 use the same hasSkin && HasSkin test as the node's skin
                // reference, so a mesh never carries joint streams without a skin on its node.
                if (hasSkin && part.HasSkin)
                {
                    sb.Append(",\"JOINTS_0\":").Append(GltfJsonWriter.Int(part.jointsAccessor));
                    sb.Append(",\"WEIGHTS_0\":").Append(GltfJsonWriter.Int(part.weightsAccessor));
                }
                sb.Append("},\"indices\":").Append(GltfJsonWriter.Int(part.indexAccessor));
                sb.Append(",\"material\":").Append(GltfJsonWriter.Int(i));
                sb.Append(",\"mode\":4}]}");
            }
            sb.Append("],");

            sb.Append("\"materials\":[");
            // Texture numbering is sequential as in GltfJsonWriter: only textured parts consume an
            // index, and the textures and images loops below walk the parts in the same order.
            int texIndex = 0;
            for (int i = 0; i < partCount; i++)
            {
                GltfSkinnedPart part = parts[i];
                if (i > 0) sb.Append(",");

                sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(part.name)).Append("_mat\",\"doubleSided\":false,\"pbrMetallicRoughness\":{");
                if (part.HasTexture)
                {
                    sb.Append("\"baseColorTexture\":{\"index\":").Append(GltfJsonWriter.Int(texIndex)).Append("},");
                    texIndex++;
                }
                else
                    sb.Append("\"baseColorFactor\":[1,1,1,1],");
                sb.Append("\"metallicFactor\":0,\"roughnessFactor\":1}}");
            }
            sb.Append("]");

            if (CountTextures(parts) > 0)
            {
                sb.Append(",\"textures\":[");
                int tIndex = 0;
                for (int i = 0; i < partCount; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (tIndex > 0) sb.Append(",");
                    sb.Append("{\"sampler\":0,\"source\":").Append(GltfJsonWriter.Int(tIndex)).Append("}");
                    tIndex++;
                }
                sb.Append("],\"images\":[");
                tIndex = 0;
                for (int i = 0; i < partCount; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (tIndex > 0) sb.Append(",");
                    sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(parts[i].name)).Append("_color\"");
                    sb.Append(",\"mimeType\":\"image/png\",\"bufferView\":").Append(GltfJsonWriter.Int(parts[i].imageView)).Append("}");
                    tIndex++;
                }
                sb.Append("],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9729,")
                  .Append("\"wrapS\":10497,\"wrapT\":10497}]");
            }

            sb.Append(",\"accessors\":[");
            for (int i = 0; i < accessors.Count; i++)
            {
                GltfAccessor accessor = accessors[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"bufferView\":").Append(GltfJsonWriter.Int(accessor.bufferView));
                sb.Append(",\"componentType\":").Append(GltfJsonWriter.Int(accessor.componentType));
                sb.Append(",\"count\":").Append(GltfJsonWriter.Int(accessor.count));
                sb.Append(",\"type\":\"").Append(accessor.type).Append("\"");
                // normalized is written only when true, which lets unsigned integer components be
                // read as fractions in [0,1]; false is glTF's default and is omitted.
                if (accessor.normalized)
                    sb.Append(",\"normalized\":true");
                if (accessor.min != null)
                {
                    sb.Append(",\"min\":");
                    AppendFloatArray(sb, accessor.min);
                }
                if (accessor.max != null)
                {
                    sb.Append(",\"max\":");
                    AppendFloatArray(sb, accessor.max);
                }
                sb.Append("}");
            }
            sb.Append("],");

            sb.Append("\"bufferViews\":[");
            for (int i = 0; i < views.Count; i++)
            {
                GltfBufferView view = views[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"buffer\":0,\"byteOffset\":").Append(GltfJsonWriter.Int(view.byteOffset));
                sb.Append(",\"byteLength\":").Append(GltfJsonWriter.Int(view.byteLength));
                if (view.byteStride > 0) sb.Append(",\"byteStride\":").Append(GltfJsonWriter.Int(view.byteStride));
                if (view.target != 0) sb.Append(",\"target\":").Append(GltfJsonWriter.Int(view.target));
                sb.Append("}");
            }
            sb.Append("],");

            // bufferLength must cover every view, and, as in the other writers, the buffer carries
            // no uri.
            sb.Append("\"buffers\":[{\"byteLength\":").Append(GltfJsonWriter.Int(bufferLength)).Append("}]");

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Only the joints parented directly under `self` -- the hierarchy is expressed
        /// through each node's children list (or the skin skeleton root).
        /// </summary>
        static void AppendJointChildren(StringBuilder sb, List<GltfJointNode> joints, int self,
            int jointNodeBase)
        {
            // Scans every joint for each parent, so writing the whole hierarchy takes joints.Count
            // squared checks. Children appear in list order, and the key is written only when at
            // least one child exists.
            bool opened = false;
            for (int i = 0; i < joints.Count; i++)
            {
                if (joints[i].parentIndex != self)
                    continue;

                if (!opened)
                {
                    sb.Append(",\"children\":[");
                    opened = true;
                }
                else
                    sb.Append(",");
                // List positions are shifted by jointNodeBase to become node indices. With base 3,
                // joint 1 under joint 0 is written as node 4 in node 3's children.
                sb.Append(GltfJsonWriter.Int(jointNodeBase + i));
            }
            if (opened)
                sb.Append("]");
        }

        /// <summary>
        /// The single root joint of the joint hierarchy, or -1 when
        /// there are 0 or several roots.
        /// </summary>
        static int FindSingleRoot(List<GltfJointNode> joints)
        {
            // Returns early on the second root. Roots at positions 0 and 4 give -1 as soon as 4 is
            // reached, while a single root at 2 returns 2.
            int root = -1;
            for (int i = 0; i < joints.Count; i++)
            {
                if (joints[i].parentIndex >= 0)
                    continue;
                if (root >= 0)
                    return -1;
                root = i;
            }
            return root;
        }

        /// <summary>
        /// Counts textured parts; the result gates the textures, images and samplers arrays in the
        /// same way as in GltfJsonWriter.
        /// </summary>
        static int CountTextures(List<GltfSkinnedPart> parts)
        {
            int count = 0;
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].HasTexture)
                    count++;
            return count;
        }

        /// <summary>
        /// Writes float arrays through GltfJsonWriter.Float, so NaN and infinities appear as 0.
        /// </summary>
        static void AppendFloatArray(StringBuilder sb, float[] values)
        {
            sb.Append("[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(GltfJsonWriter.Float(values[i]));
            }
            sb.Append("]");
        }
    }

    /// <summary>
    /// A part destined for glTF skeleton-skin export: ordinary mesh/material data plus
    /// the JOINTS_0/WEIGHTS_0 streams and the skin the mesh deforms through.
    /// </summary>
    public class GltfSkinnedPart
    {
        /// <summary>
        /// Both flags gate output. HasTexture needs an image view and UVs, and HasSkin needs a skin
        /// index plus both joint streams, so setting only jointsAccessor writes no skin data.
        /// </summary>
        public bool HasTexture { get { return imageView >= 0 && uvAccessor >= 0; } }
        public bool HasSkin { get { return skinIndex >= 0 && jointsAccessor >= 0 && weightsAccessor >= 0; } }

        /// <summary>
        /// Accessor and view fields are positions in the lists passed to Build, and -1 means
        /// absent. positionAccessor and indexAccessor are written without a check, so they must be
        /// set.
        /// </summary>
        public string name = "Part";
        public int positionAccessor = -1;
        public int normalAccessor = -1;
        public int tangentAccessor = -1;
        public int uvAccessor = -1;
        public int indexAccessor = -1;
        public int imageView = -1;
        public int jointsAccessor = -1;
        public int weightsAccessor = -1;
        public int skinIndex = -1;
    }

    /// <summary>
    /// A part destined for glTF export: a mesh, a material whose baseColor is the part's
    /// color map, and the image that backs it.
    /// </summary>
    public class GltfWritePart
    {
        /// <summary>
        /// A texture needs both an image view and UVs; a part with an image but uvAccessor -1 gets
        /// a white baseColorFactor instead.
        /// </summary>
        public bool HasTexture { get { return imageView >= 0 && uvAccessor >= 0; } }

        /// <summary>
        /// The name is escaped on output and reused as the base for the "_mat" material name and
        /// the "_color" image name. positionAccessor and indexAccessor are written without a check,
        /// so they must be set.
        /// </summary>
        public string name = "Part";
        public int positionAccessor = -1;
        public int normalAccessor = -1;
        public int tangentAccessor = -1;
        public int uvAccessor = -1;
        public int indexAccessor = -1;
        public int imageView = -1;
    }
}
