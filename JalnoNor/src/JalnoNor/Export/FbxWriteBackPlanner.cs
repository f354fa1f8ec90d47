/*
 * Plans an FBX write-back by comparing a raw capture of texture and video objects with the
 * materials a paint-out exported. Build finds the material ids that captured objects connect into
 * and pairs each with exported materials by normalized name. It then sorts every texture link into
 * replaced, when the export already wrote that role, or carried, when a new link is rebuilt.
 * Carried objects grow along incoming connections until nothing changes, and only connections
 * between two carried objects are kept. Canonical and Key supply the role and name matching, and
 * CarriesExtra decides what keepReplaced also preserves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.Fbx;

namespace JalnoNor.Export
{
    /// <summary>
    /// Turns a paint-out into a minimal FBX patch: the exported textures (+ canonical
    /// bindings for new maps), everything untouched kept, replaced maps dropped.
    /// </summary>
    public static class FbxWriteBackPlanner
    {
        /// <summary>
        /// Texture-row children that CarriesExtra tolerates when unread; any other unread child
        /// marks the row as carrying extra data.
        /// </summary>
        private static readonly HashSet<string> StandardTextureChildren = new HashSet<string>{"Version","FileName","Cropping"};
        /// <summary>
        /// Same rule for Video rows.
        /// </summary>
        private static readonly HashSet<string> StandardVideoChildren = new HashSet<string>{"Version","UseMipMap"};
        /// <summary>
        /// An unread Properties70/60 entry is ignored only when its first value is one of these
        /// names; an entry with any other name, or none, counts as extra.
        /// </summary>
        private static readonly HashSet<string> StandardProps = new HashSet<string>{"UseMipMap"};
        /// <summary>
        /// Compared against a lowercased file name in HasImageFileName, so every entry must stay
        /// lowercase.
        /// </summary>
        private static readonly string[] ImageExtensions = new[]{".png",".jpg",".jpeg",".tga",".tif",".tiff",".bmp",".dds",".exr",".hdr",".psd",".gif",".webp",".ktx"};

        /// <summary>Canonical map role for a material property, across FBX dialects.</summary>
        public static string Canonical(string property)
        {
            if (string.IsNullOrEmpty(property)) return "";
            string p = property;
            // Only the text after the last '|', and then after the last ':', reaches the switch,
            // so "Maps|base_color_map" is matched as "base_color_map" and gives "diffuse".
            int bar = p.LastIndexOf('|'); if (bar >= 0) p = p.Substring(bar + 1);
            int colon = p.LastIndexOf(':'); if (colon >= 0) p = p.Substring(colon + 1);
            switch (p)
            {
                case "DiffuseColor": case "Diffuse": case "base_color_map": case "texmap_diffuse":
                case "baseColor": case "color_map": case "texmapDiffuse": case "diffuse_map": return "diffuse";
                case "normalCamera": case "NormalMap": case "texmap_bump": case "Bump": case "bump":
                case "bump_map": case "norm_map": case "normal_map": return "normal";
                case "specular_map": case "refl_color_map": case "SpecularColor": case "specularColor":
                case "Specular": case "texmap_specular": return "specular";
                case "emissive_map": case "emission_map": case "emit_color_map": case "EmissiveColor":
                case "emissionColor": case "Emissive": case "texmap_self_illumination": return "emissive";
                case "opacity": case "texmap_opacity": case "opacity_map": case "cutout_map": case "trans_color_map":
                case "TransparentColor": case "TransparencyFactor": return "transparency";
                case "Displacement": case "displacement_map": case "DisplacementColor": case "texmap_displacement": return "displacement";
                case "glossiness_map": case "Shininess": case "roughness_map": case "texmap_roughness":
                case "ShininessExponent": case "specularRoughness": case "texmap_glossiness": case "specular_roughness_map": return "gloss";
                case "metallic_map": case "metalness": case "metalness_map": case "ReflectionFactor":
                case "texmap_metalness": case "base_metalness_map": return "metal";
                case "AmbientOcclusion": case "ao_map": return "ao";
                // Unknown names come back whole, prefixes included, not as the stripped p, so they
                // equal only the identical raw property string.
                default: return property;
            }
        }

        /// <summary>Normalize a material name for id matching (trilib resource paths, prefixes).</summary>
        public static string Key(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (name.StartsWith("Material::")) name = name.Substring("Material::".Length);
            // CleanName may return null, in which case the unprefixed name is used.
            name = ImportedMaterialNameCapture.CleanName(name) ?? name;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(name.Length);
            for (int i=0;i<name.Length;++i)
            {
                char c = char.ToLowerInvariant(name[i]);
                // Only ASCII letters and digits survive, lowercased, so "Body_Mat 01" and "body
                // mat01" both give "bodymat01"; a name with none of them gives "", which Build
                // never matches.
                if ((c>='a' && c<='z') || (c>='0' && c<='9')) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The sourceFile argument is reduced to its file name, and a null or empty capture returns
        /// the plan before any matching.
        /// </summary>
        public static FbxWriteBackPlan Build(FBXRawCapture raw, List<FbxWriteBackMaterial> exported, bool keepReplaced, string sourceFile)
        {
            FbxWriteBackPlan plan = new FbxWriteBackPlan();
            plan.Raw = raw;
            plan.SourceFile = Path.GetFileName(sourceFile ?? "");
            plan.Materials = exported ?? new List<FbxWriteBackMaterial>();
            if (raw == null || raw.Objects.Count == 0) return plan;

            // 1. Match each source material to the rows we export, by canonical name.
            Dictionary<long, FBXRawObject> objs = new Dictionary<long, FBXRawObject>();
            // A repeated id overwrites the earlier object in this lookup.
            for (int i=0;i<raw.Objects.Count;++i) objs[raw.Objects[i].Id] = raw.Objects[i];
            List<long> materialIds = new List<long>();
            for (int i=0;i<raw.Connections.Count;++i)
            {
                FBXRawConnection connection = raw.Connections[i];
                // A material is a destination outside the captured objects, named with the
                // "Material::" prefix and fed by a captured object; first-seen order is kept and
                // repeats are dropped.
                if (objs.ContainsKey(connection.Source) && !objs.ContainsKey(connection.Destination)
                    && raw.NameOf(connection.Destination).StartsWith("Material::") && !materialIds.Contains(connection.Destination))
                    materialIds.Add(connection.Destination);
            }
            Dictionary<long, List<FbxWriteBackMaterial>> targets = new Dictionary<long, List<FbxWriteBackMaterial>>();
            for (int m=0;m<materialIds.Count;++m)
            {
                string key = Key(raw.NameOf(materialIds[m]));
                List<FbxWriteBackMaterial> matched = new List<FbxWriteBackMaterial>();
                for (int e=0;e<plan.Materials.Count;++e)
                    if (key.Length>0 && Key(plan.Materials[e].Name)==key) matched.Add(plan.Materials[e]);
                // With exactly one material, every exported material is attached to it even when
                // names differ; with several, a material that matches nothing gets no entry in
                // targets.
                if (matched.Count==0 && materialIds.Count==1) matched.AddRange(plan.Materials); // single object: all go there
                if (matched.Count>0) targets[materialIds[m]] = matched;
            }

            // 2. Replaced maps (video carrier and its texture row), and new links to patch in.
            HashSet<long> carrier = new HashSet<long>();
            HashSet<long> replaced = new HashSet<long>();
            for (int i=0;i<raw.Connections.Count;++i)
            {
                FBXRawConnection connection = raw.Connections[i];
                FBXRawObject source;
                if (!objs.TryGetValue(connection.Source, out source) || !materialIds.Contains(connection.Destination)) continue;
                List<FbxWriteBackMaterial> matched;
                // Links into a material with no matched export are only counted and stay out of
                // the plan.
                if (!targets.TryGetValue(connection.Destination, out matched)) { plan.UnmatchedLinks++; continue; }
                for (int m=0;m<matched.Count;++m)
                {
                    // If the export already wrote this role (property "DiffuseColor" gives
                    // "diffuse"), the source is marked replaced; otherwise it is carried and one
                    // link is made per matched export. A source feeding several exports can land
                    // in both sets.
                    if (matched[m].WrittenCanonical.Contains(Canonical(connection.Property))) { replaced.Add(source.Id); continue; }
                    carrier.Add(source.Id);
                    FbxWriteBackLink link = new FbxWriteBackLink();
                    link.Texture = source;
                    link.Material = matched[m];
                    // A missing connection type defaults to "OP".
                    link.Type = string.IsNullOrEmpty(connection.Type)?"OP":connection.Type;
                    link.Property = connection.Property ?? "";
                    plan.Links.Add(link);
                }
            }

            // 3. Keep everything un-replaced; with keepReplaced, rows that carry
            //    extra data are kept as well.
            if (keepReplaced)
                for (int i=0;i<raw.Objects.Count;++i)
                    if (CarriesExtra(raw, raw.Objects[i], objs)) carrier.Add(raw.Objects[i].Id);
            // objects feeding a carrier ride along on it.
            bool grew=true;
            // Each pass adds the captured sources of connections into the carrier set, so a
            // carried Texture pulls in its Video, then anything feeding that Video. The loop ends
            // because the set only grows and is bounded by objs.
            while (grew)
            {
                grew=false;
                for (int i=0;i<raw.Connections.Count;++i)
                {
                    FBXRawConnection c=raw.Connections[i];
                    if (carrier.Contains(c.Destination) && objs.ContainsKey(c.Source) && carrier.Add(c.Source)) grew=true;
                }
            }
            // Objects are emitted in capture order, not in discovery order.
            for (int i=0;i<raw.Objects.Count;++i)
            {
                FBXRawObject o = raw.Objects[i];
                if (!carrier.Contains(o.Id)) continue;
                plan.Objects.Add(o);
                if (o.Kind=="Video") plan.VideoCount++; else if (o.Kind=="Texture") plan.TextureCount++;
            }
            for (int i=0;i<raw.Connections.Count;++i)
            {
                FBXRawConnection connection=raw.Connections[i];
                // Only connections with both ends carried are copied; links into materials are
                // rebuilt from plan.Links instead.
                if (carrier.Contains(connection.Source) && carrier.Contains(connection.Destination)) plan.Internal.Add(connection);
            }
            // A replaced texture that still has a link for another export is not counted here.
            foreach (long id in replaced) if (!HasLink(plan, id)) plan.ReplacedTextures++; // replaced but nothing to carry it
            return plan;
        }

        private static bool HasLink(FbxWriteBackPlan plan, long texId)
        {
            for (int i=0;i<plan.Links.Count;++i) if (plan.Links[i].Texture.Id==texId) return true;
            return false;
        }
        private static bool HasImageFileName(FBXRawNode videoNode)
        {
            for (int i=0;i<videoNode.Children.Count;++i)
            {
                FBXRawNode child=videoNode.Children[i];
                // Only the first data value of a Filename or RelativeFilename child is checked,
                // case-insensitively, against ImageExtensions.
                if (child.Name!="Filename" && child.Name!="RelativeFilename") continue;
                string s = child.Data.Count>0 ? child.Data[0] as string : null;
                if (string.IsNullOrEmpty(s)) continue;
                s = s.ToLowerInvariant();
                for (int e=0;e<ImageExtensions.Length;++e) if (s.EndsWith(ImageExtensions[e])) return true;
            }
            return false;
        }

        /// <summary>Does this row carry anything we do not reproduce? (unread children, odd props,
        /// embedded non-image content, non-video sources feeding a texture)</summary>
        public static bool CarriesExtra(FBXRawCapture raw, FBXRawObject o, Dictionary<long, FBXRawObject> objs)
        {
            // Rows without a node report no extra data.
            if (o==null || o.Node==null) return false;
            bool isVideo = o.Kind=="Video";
            HashSet<string> standard = isVideo ? StandardVideoChildren : StandardTextureChildren;
            for (int i=0;i<o.Node.Children.Count;++i)
            {
                FBXRawNode child=o.Node.Children[i];
                // Properties70/60 are in neither standard set, so an unread properties block
                // returns true here before its entries are looked at.
                if (child.NotRead && !standard.Contains(child.Name)) return true;
                if (child.Name=="Properties70" || child.Name=="Properties60")
                    for (int p=0;p<child.Children.Count;++p)
                    {
                        FBXRawNode prop=child.Children[p];
                        if (!prop.NotRead) continue;
                        string name = prop.Data.Count>0 ? prop.Data[0] as string : null;
                        if (name==null || !StandardProps.Contains(name)) return true;
                    }
                if (isVideo && child.Name=="Content")
                    for (int d=0;d<child.Data.Count;++d)
                    {
                        FBXRawBlob blob = child.Data[d] as FBXRawBlob;
                        // Embedded content counts as extra only when a non-empty blob does not
                        // look like an image and no file-name child ends in an image extension.
                        if (blob!=null && blob.Length>0 && !FBXRawValueFormatter.LooksLikeImage(blob.Head)
                            && !HasImageFileName(o.Node)) return true;
                    }
            }
            // For a texture row, every captured source connected into it must be a Video without
            // extra data; recursion stops there because video rows skip this loop.
            if (!isVideo)
                for (int i=0;i<raw.Connections.Count;++i)
                {
                    FBXRawConnection c=raw.Connections[i];
                    FBXRawObject s;
                    if (c.Destination!=o.Id || !objs.TryGetValue(c.Source,out s)) continue;
                    if (s.Kind!="Video") return true;      // a non-video feeding a texture
                    if (CarriesExtra(raw, s, objs)) return true;
                }
            return false;
        }
    }
}
