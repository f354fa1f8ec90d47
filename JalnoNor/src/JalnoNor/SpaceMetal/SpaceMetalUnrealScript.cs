/*
 * Builds, as one string, a Python script for the Unreal Editor that imports a kit's textures and
 * studio EXR and builds one material per surface. Build writes a header, a preamble that settles
 * the KIT, TEX, DEST and ENV_FILE paths, a PARAMS list taken from the controller, a SURFACES list
 * with one dict per surface, and the HLSL as CUSTOM_HLSL, then appends the fixed Body. Body reads
 * all of those names and ends by calling main(), so it must come last. Every PARAMS name also
 * becomes an input of the Custom node, and CustomHlsl reads each one by that same name.
 */
using System.Text;
using UnityEngine;

namespace JalnoNor.SpaceMetal {
    // A Python script for Unreal Engine 5. It uses the Python Editor Script
    // Plugin (Tools > Python > Enable Python Editor Script Plugin), which is
    // the supported way of driving the editor from a script.
    //
    // Each surface gets a material with the engine's own base color, metallic,
    // roughness and normal inputs, plus the Space Metal Custom node feeding
    // Emissive. Diffuse, Fresnel, Reflect Tint and the rest are exposed as
    // scalar parameters on the material.
    public static class SpaceMetalUnrealScript {
        /// <summary>
        /// Build does not read this constant; it is public for whatever saves the returned text.
        /// </summary>
        public const string FileName = "Unreal_SpaceMetal.py";

        // The HLSL body of the Custom node. Each input is read by its input
        // name, so SunDir.xyz, not SunDir.
        public const string CustomHlsl =
            "float3 Nn = normalize(N.xyz);\n" +
            "float3 Vn = normalize(V.xyz);\n" +
            "float3 Ln = normalize(SunDir.xyz);\n" +
            "float3 alb = Albedo.rgb;\n" +
            "float mask = (MetalOnly.r > 0.5) ? saturate(Metal.r) : 1.0;\n" +
            "float NdotL = saturate(dot(Nn, Ln));\n" +
            "float3 H = normalize(Ln + Vn);\n" +
            "float NdotH = saturate(dot(Nn, H));\n" +
            "float3 tint = lerp(float3(1, 1, 1), alb, SheenTint.r);\n" +
            "float sheen = SheenStrength.r * pow(NdotH, exp2(lerp(6.0, 1.0, SheenWidth.r)));\n" +
            "float hl = HighlightBoost.r * pow(NdotH, exp2(lerp(5.0, 11.0, HighlightSharp.r)));\n" +
            "float3 lightTerm = ((sheen + hl) * tint + Diffuse.r * alb) * NdotL * SunColor.rgb * (1.0 - SunShadowed.r);\n" +
            "float NoV = saturate(dot(Nn, Vn));\n" +
            "float F = lerp(FresnelFace.r, FresnelEdge.r, pow(1.0 - NoV, FresnelPower.r));\n" +
            "float3 R = reflect(-Vn, Nn);\n" +
            "float3 d = float3(R.y, R.z, R.x);\n" +
            "float cr = cos(EnvRotation.r * 0.01745329);\n" +
            "float sr = sin(EnvRotation.r * 0.01745329);\n" +
            "d = float3(cr * d.x - sr * d.z, d.y, sr * d.x + cr * d.z);\n" +
            "float2 uv = float2(0.5 + atan2(d.x, d.z) / 6.2831853, 0.5 - asin(clamp(d.y, -1.0, 1.0)) / 3.1415927);\n" +
            "float3 env = Texture2DSampleLevel(Env, EnvSampler, uv, Rough.r * 6.0).rgb;\n" +
            "float3 rtint = lerp(float3(1, 1, 1), alb, ReflectTint.r);\n" +
            "float3 view = ReflectStrength.r * F * env * rtint + AmbientFloor.r * alb;\n" +
            "return (lightTerm + view) * mask * SpaceMetalScale.r;\n";

        /// <summary>
        /// Reads the names defined above it. import_texture caches by (path, kind), so a packed map
        /// used for both metal and rough is imported once per kind. It warns only when a path was
        /// given and the file is missing or fails to import. sun_direction negates the first
        /// DirectionalLight's forward vector, or falls back to a fixed direction. build reuses an
        /// existing asset at DEST/name but deletes all its expressions first, so a rerun rebuilds
        /// the graph from scratch. Invalid name characters become underscores, and the PARAMS
        /// scalars are stacked 60 units apart from y=900.
        /// </summary>
        const string Body = "\n" +
            "CUSTOM_INPUTS = ['Albedo', 'Metal', 'Rough', 'N', 'V', 'SunDir', 'SunColor', 'Env'] + [p[0] for p in PARAMS]\n" +
            "\n" +
            "tools = unreal.AssetToolsHelpers.get_asset_tools()\n" +
            "mel = unreal.MaterialEditingLibrary\n" +
            "eal = unreal.EditorAssetLibrary\n" +
            "_imported = {}\n" +
            "\n" +
            "\n" +
            "def import_texture(path, kind):\n" +
            "    # kind: 'color', 'mask', 'normal', 'normal_dx', 'hdr'\n" +
            "    if not path or not os.path.isfile(path):\n" +
            "        if path:\n" +
            "            unreal.log_warning('Space Metal: missing ' + path)\n" +
            "        return None\n" +
            "    key = (path, kind)\n" +
            "    if key in _imported:\n" +
            "        return _imported[key]\n" +
            "    task = unreal.AssetImportTask()\n" +
            "    task.set_editor_property('filename', path)\n" +
            "    task.set_editor_property('destination_path', DEST)\n" +
            "    task.set_editor_property('automated', True)\n" +
            "    task.set_editor_property('replace_existing', True)\n" +
            "    task.set_editor_property('save', False)\n" +
            "    tools.import_asset_tasks([task])\n" +
            "    paths = task.get_editor_property('imported_object_paths')\n" +
            "    tex = unreal.load_asset(paths[0]) if paths else None\n" +
            "    if tex is None:\n" +
            "        unreal.log_warning('Space Metal: could not import ' + path)\n" +
            "        return None\n" +
            "    if kind == 'color':\n" +
            "        tex.set_editor_property('srgb', True)\n" +
            "    elif kind == 'mask':\n" +
            "        tex.set_editor_property('srgb', False)\n" +
            "        tex.set_editor_property('compression_settings', unreal.TextureCompressionSettings.TC_MASKS)\n" +
            "    elif kind in ('normal', 'normal_dx'):\n" +
            "        tex.set_editor_property('srgb', False)\n" +
            "        tex.set_editor_property('compression_settings', unreal.TextureCompressionSettings.TC_NORMALMAP)\n" +
            "        # Unreal wants DirectX (green down). An OpenGL map is flipped on import.\n" +
            "        tex.set_editor_property('flip_green_channel', kind == 'normal')\n" +
            "    elif kind == 'hdr':\n" +
            "        tex.set_editor_property('srgb', False)\n" +
            "        tex.set_editor_property('compression_settings', unreal.TextureCompressionSettings.TC_HDR)\n" +
            "        tex.set_editor_property('address_x', unreal.TextureAddress.TA_WRAP)\n" +
            "        tex.set_editor_property('address_y', unreal.TextureAddress.TA_CLAMP)\n" +
            "    eal.save_loaded_asset(tex)\n" +
            "    _imported[key] = tex\n" +
            "    return tex\n" +
            "\n" +
            "\n" +
            "def sun_direction():\n" +
            "    actors = []\n" +
            "    try:\n" +
            "        actors = unreal.get_editor_subsystem(unreal.EditorActorSubsystem).get_all_level_actors()\n" +
            "    except Exception:\n" +
            "        try:\n" +
            "            actors = unreal.EditorLevelLibrary.get_all_level_actors()\n" +
            "        except Exception:\n" +
            "            actors = []\n" +
            "    for a in actors:\n" +
            "        if isinstance(a, unreal.DirectionalLight):\n" +
            "            f = a.get_actor_forward_vector()\n" +
            "            return unreal.LinearColor(-f.x, -f.y, -f.z, 0.0)\n" +
            "    return unreal.LinearColor(0.3, -0.4, 0.85, 0.0)\n" +
            "\n" +
            "\n" +
            "def scalar_param(mat, name, value, x, y):\n" +
            "    e = mel.create_material_expression(mat, unreal.MaterialExpressionScalarParameter, x, y)\n" +
            "    e.set_editor_property('parameter_name', name)\n" +
            "    e.set_editor_property('default_value', value)\n" +
            "    return e\n" +
            "\n" +
            "\n" +
            "def vector_param(mat, name, color, x, y):\n" +
            "    e = mel.create_material_expression(mat, unreal.MaterialExpressionVectorParameter, x, y)\n" +
            "    e.set_editor_property('parameter_name', name)\n" +
            "    e.set_editor_property('default_value', color)\n" +
            "    return e\n" +
            "\n" +
            "\n" +
            "def texture_param(mat, name, tex, sampler, x, y):\n" +
            "    e = mel.create_material_expression(mat, unreal.MaterialExpressionTextureSampleParameter2D, x, y)\n" +
            "    e.set_editor_property('parameter_name', name)\n" +
            "    e.set_editor_property('texture', tex)\n" +
            "    e.set_editor_property('sampler_type', sampler)\n" +
            "    return e\n" +
            "\n" +
            "\n" +
            "def build(s, env_tex, sun):\n" +
            "    name = 'M_SpaceMetal_' + ''.join(ch if ch.isalnum() or ch == '_' else '_' for ch in s['name'])\n" +
            "    path = DEST + '/' + name\n" +
            "    mat = unreal.load_asset(path) if eal.does_asset_exist(path) else None\n" +
            "    if mat is None:\n" +
            "        mat = tools.create_asset(name, DEST, unreal.Material, unreal.MaterialFactoryNew())\n" +
            "    mel.delete_all_material_expressions(mat)\n" +
            "\n" +
            "    # ---- base color ----\n" +
            "    tex = import_texture(os.path.join(TEX, s['base']) if s['base'] else None, 'color')\n" +
            "    if tex is not None:\n" +
            "        base = texture_param(mat, 'BaseColor', tex, unreal.MaterialSamplerType.SAMPLERTYPE_COLOR, -1400, -600)\n" +
            "        base_out = 'RGB'\n" +
            "    else:\n" +
            "        c = s['base_color']\n" +
            "        base = vector_param(mat, 'BaseColor', unreal.LinearColor(c[0], c[1], c[2], 1.0), -1400, -600)\n" +
            "        base_out = ''\n" +
            "    mel.connect_material_property(base, base_out, unreal.MaterialProperty.MP_BASE_COLOR)\n" +
            "\n" +
            "    # ---- metallic / roughness (separate or packed) ----\n" +
            "    def scalar(fname, ch, fallback, pname, y, invert):\n" +
            "        t = import_texture(os.path.join(TEX, fname) if fname else None, 'mask')\n" +
            "        if t is None:\n" +
            "            e = scalar_param(mat, pname, fallback, -1400, y)\n" +
            "            return e, ''\n" +
            "        e = texture_param(mat, pname + 'Map', t, unreal.MaterialSamplerType.SAMPLERTYPE_MASKS, -1400, y)\n" +
            "        if invert:\n" +
            "            inv = mel.create_material_expression(mat, unreal.MaterialExpressionOneMinus, -1100, y)\n" +
            "            mel.connect_material_expressions(e, ch, inv, '')\n" +
            "            return inv, ''\n" +
            "        return e, ch\n" +
            "\n" +
            "    metal, metal_out = scalar(s['metal'], s['metal_ch'], s['metallic'], 'Metallic', -300, False)\n" +
            "    mel.connect_material_property(metal, metal_out, unreal.MaterialProperty.MP_METALLIC)\n" +
            "    rough, rough_out = scalar(s['rough'], s['rough_ch'], s['roughness'], 'Roughness', -50, s['rough_is_smooth'])\n" +
            "    mel.connect_material_property(rough, rough_out, unreal.MaterialProperty.MP_ROUGHNESS)\n" +
            "\n" +
            "    ntex = import_texture(os.path.join(TEX, s['normal']) if s['normal'] else None,\n" +
            "                          'normal_dx' if s['normal_dx'] else 'normal')\n" +
            "    if ntex is not None:\n" +
            "        nrm = texture_param(mat, 'Normal', ntex, unreal.MaterialSamplerType.SAMPLERTYPE_NORMAL, -1400, 200)\n" +
            "        mel.connect_material_property(nrm, 'RGB', unreal.MaterialProperty.MP_NORMAL)\n" +
            "\n" +
            "    # ---- the Space Metal Custom node -> Emissive ----\n" +
            "    cu = mel.create_material_expression(mat, unreal.MaterialExpressionCustom, -300, 500)\n" +
            "    cu.set_editor_property('code', CUSTOM_HLSL)\n" +
            "    cu.set_editor_property('description', 'SpaceMetal')\n" +
            "    cu.set_editor_property('output_type', unreal.CustomMaterialOutputType.CMOT_FLOAT3)\n" +
            "    ins = []\n" +
            "    for n in CUSTOM_INPUTS:\n" +
            "        ci = unreal.CustomInput()\n" +
            "        ci.set_editor_property('input_name', n)\n" +
            "        ins.append(ci)\n" +
            "    cu.set_editor_property('inputs', ins)\n" +
            "\n" +
            "    mel.connect_material_expressions(base, base_out, cu, 'Albedo')\n" +
            "    mel.connect_material_expressions(metal, metal_out, cu, 'Metal')\n" +
            "    mel.connect_material_expressions(rough, rough_out, cu, 'Rough')\n" +
            "    pn = mel.create_material_expression(mat, unreal.MaterialExpressionPixelNormalWS, -700, 450)\n" +
            "    mel.connect_material_expressions(pn, '', cu, 'N')\n" +
            "    cv = mel.create_material_expression(mat, unreal.MaterialExpressionCameraVectorWS, -700, 520)\n" +
            "    mel.connect_material_expressions(cv, '', cu, 'V')\n" +
            "    sd = vector_param(mat, 'SunDirection', sun, -1000, 600)\n" +
            "    mel.connect_material_expressions(sd, '', cu, 'SunDir')\n" +
            "    sc = vector_param(mat, 'SunColor', unreal.LinearColor(1.0, 0.98, 0.95, 1.0), -1000, 700)\n" +
            "    mel.connect_material_expressions(sc, '', cu, 'SunColor')\n" +
            "    envp = mel.create_material_expression(mat, unreal.MaterialExpressionTextureObjectParameter, -1000, 800)\n" +
            "    envp.set_editor_property('parameter_name', 'SpaceMetalStudio')\n" +
            "    if env_tex is not None:\n" +
            "        envp.set_editor_property('texture', env_tex)\n" +
            "    envp.set_editor_property('sampler_type', unreal.MaterialSamplerType.SAMPLERTYPE_LINEAR_COLOR)\n" +
            "    mel.connect_material_expressions(envp, '', cu, 'Env')\n" +
            "    y = 900\n" +
            "    for pname, pval in PARAMS:\n" +
            "        e = scalar_param(mat, pname, pval, -1000, y)\n" +
            "        mel.connect_material_expressions(e, '', cu, pname)\n" +
            "        y += 60\n" +
            "    mel.connect_material_property(cu, '', unreal.MaterialProperty.MP_EMISSIVE_COLOR)\n" +
            "\n" +
            "    mel.recompile_material(mat)\n" +
            "    eal.save_loaded_asset(mat)\n" +
            "    return path\n" +
            "\n" +
            "\n" +
            "def main():\n" +
            "    if not eal.does_directory_exist(DEST):\n" +
            "        eal.make_directory(DEST)\n" +
            "    env_tex = import_texture(ENV_FILE, 'hdr')\n" +
            "    sun = sun_direction()\n" +
            "    made = [build(s, env_tex, sun) for s in SURFACES]\n" +
            "    unreal.log('Space Metal: built ' + str(len(made)) + ' material(s) in ' + DEST)\n" +
            "    for m in made:\n" +
            "        unreal.log('  ' + m)\n" +
            "\n" +
            "\n" +
            "main()\n";

        /// <summary>
        /// Dereferences c and surfaces, so both must be non-null, while a null stem becomes an
        /// empty string in the header. It returns the whole script text and writes no file.
        /// </summary>
        public static string Build(SpaceMetalController c,
                                   System.Collections.Generic.List<SpaceMetalKitSurface> surfaces,
                                   string kitFolderAbs, string stem) {
            // 20000 is only a starting capacity; the builder grows if the surface list makes the
            // text longer.
            StringBuilder sb = new StringBuilder(20000);
            L(sb, "# JalnoNor Space Metal for Unreal Engine 5 (Python Editor Script Plugin).");
            // Double quotes in the stem are swapped for single ones so the quoted name in this
            // header line stays balanced.
            L(sb, "# Made by SpaceMetal 1.0 for \"" + (stem ?? "").Replace("\"", "'") + "\".");
            L(sb, "# HOW: Tools > Execute Python Script... > pick this file. Imports the textures and");
            L(sb, "# the studio EXR into DEST, and builds M_SpaceMetal_<surface> for every surface.");
            L(sb, "# Drag the materials onto your mesh's slots. SunDirection is copied from the first");
            L(sb, "# Directional Light in the open level; set it again if you move the sun.");
            // The preamble and Body both use os.path, so this import must come before them.
            L(sb, "import unreal, os");
            L(sb, "");

            // Unreal's Execute Python Script may run the file without __file__
            // defined at module level, so the absolute kit folder is baked in as
            // a fallback. The __file__ route is tried first and kept when the
            // studio EXR sits beside the script.
            L(sb, "KIT_DIR_AT_EXPORT = r" + SpaceMetalKitText.Q(kitFolderAbs).Replace("\\\\", "\\"));
            // The script's own folder is kept only when SpaceMetal_Env.exr sits beside it.
            // Otherwise, or when __file__ raises NameError, the folder baked in at export is used.
            // The raw r'' prefix takes backslashes literally, which is why doubled ones are
            // collapsed above.
            L(sb, "try:");
            L(sb, "    KIT = os.path.dirname(os.path.abspath(__file__))");
            L(sb, "    if not os.path.isfile(os.path.join(KIT, " + SpaceMetalKitText.Q("SpaceMetal_Env.exr") + ")):");
            L(sb, "        KIT = KIT_DIR_AT_EXPORT");
            L(sb, "except NameError:");
            L(sb, "    KIT = KIT_DIR_AT_EXPORT");
            // Texture file names in SURFACES are joined to TEX, the parent of KIT, so they must
            // sit one folder above the kit folder; a KIT of .../Textures/SpaceMetal gives a TEX of
            // .../Textures.
            L(sb, "TEX = os.path.dirname(KIT)");
            // main creates this content folder if it is absent, and every imported texture and
            // built material lands in it.
            L(sb, "DEST = " + SpaceMetalKitText.Q("/Game/SpaceMetal/" + SpaceMetalKitText.Ident(stem)));
            // The HLSL samples this file as an equirectangular map, with uv.x = 0.5 + atan2(d.x,
            // d.z)/2π and uv.y = 0.5 - asin(d.y)/π, at mip level Rough×6. That is why the hdr
            // import wraps in X and clamps in Y. A missing file leaves the SpaceMetalStudio
            // parameter without a texture.
            L(sb, "ENV_FILE = os.path.join(KIT, " + SpaceMetalKitText.Q("SpaceMetal_Env.exr") + ")");
            L(sb, "");
            // Each tuple becomes both a Custom node input and a scalar parameter of the same name,
            // and the HLSL reads it as Name.r, so the names here must match the identifiers in
            // CustomHlsl exactly.
            L(sb, "PARAMS = [");
            // The bool is written as 1 or 0 because the HLSL tests MetalOnly.r > 0.5; at 1 the
            // whole output is multiplied by saturate(Metal), and at 0 the mask is 1.0.
            P(sb, "MetalOnly", c.metalOnly ? 1f : 0f);
            P(sb, "SheenStrength", c.sheenStrength);
            // In the HLSL the sheen exponent is exp2(lerp(6, 1, w)), so w=0 gives pow(NdotH, 64),
            // a narrow sheen, and w=1 gives pow(NdotH, 2), a wide one.
            P(sb, "SheenWidth", c.sheenWidth);
            // The tint is lerp(white, albedo, t): 0 keeps the sheen and highlight white, and 1
            // colours them fully by the base colour.
            P(sb, "SheenTint", c.sheenTint);
            P(sb, "HighlightBoost", c.highlightBoost);
            // The HLSL name is HighlightSharp even though the field is highlightSharpness. The
            // exponent exp2(lerp(5, 11, x)) runs from 32 at x=0 to 2048 at x=1.
            P(sb, "HighlightSharp", c.highlightSharpness);
            P(sb, "ReflectStrength", c.reflectStrength);
            P(sb, "ReflectTint", c.reflectTint);
            P(sb, "FresnelFace", c.fresnelFace);
            P(sb, "FresnelEdge", c.fresnelEdge);
            // F = lerp(FresnelFace, FresnelEdge, (1 - NoV)^FresnelPower), so a surface facing the
            // camera (NoV=1) gets the face value and a grazing one gets the edge value.
            P(sb, "FresnelPower", c.fresnelPower);
            // Diffuse scales albedo inside the sun term only, so it is also multiplied by NdotL,
            // SunColor and the shadow factor.
            P(sb, "Diffuse", c.diffuseAmount);
            // AmbientFloor × albedo is added to the view term without NdotL, so it still shows on
            // the side facing away from the sun.
            P(sb, "AmbientFloor", c.ambientFloor);
            // The value is in degrees; the HLSL multiplies it by 0.01745329 (π/180) and turns the
            // reflection vector about its vertical axis before the lookup. It is exported as 0 and
            // meant to be changed on the material.
            P(sb, "EnvRotation", 0f);
            // The sun term is multiplied by (1 - SunShadowed): 0 leaves full sunlight, and 1
            // removes it, leaving only the reflection and the ambient floor.
            P(sb, "SunShadowed", 0f);
            // Multiplies the whole Emissive result after the MetalOnly mask.
            P(sb, "SpaceMetalScale", 1f);
            L(sb, "]");
            L(sb, "");
            // Each dict key written below is read by Body as s['key'], so a renamed key must be
            // renamed in Body as well.
            L(sb, "SURFACES = [");
            // An empty list writes SURFACES = [], and main then builds nothing and logs 0
            // material(s).
            for (int i = 0; i < surfaces.Count; i++) {
                SpaceMetalKitSurface s = surfaces[i];
                // Unity's Color.linear converts the gamma-space colour to linear, which suits the
                // unreal.LinearColor that Body builds from base_color.
                Color m = s.baseColor.linear;
                sb.Append("    {");
                sb.Append("\"name\": ").Append(SpaceMetalKitText.Q(s.name)).Append(", ");
                // This is a bare file name that Body joins to TEX; when no texture imports,
                // base_color becomes a BaseColor vector parameter instead.
                sb.Append("\"base\": ").Append(SpaceMetalKitText.Q(s.baseColorFile)).Append(", ");
                sb.Append("\"normal\": ").Append(SpaceMetalKitText.Q(s.normalFile)).Append(", ");
                // True selects the 'normal_dx' kind, which imports without flipping green; false
                // imports as 'normal', whose green channel is flipped on import.
                sb.Append("\"normal_dx\": ").Append(SpaceMetalKitText.PyBool(s.normalFlipGreen)).Append(", ");
                sb.Append("\"metal\": ").Append(SpaceMetalKitText.Q(s.metallicFile)).Append(", ");
                // Body passes this letter as the output pin name when it wires a metal mask
                // texture into Metallic and the Custom node's Metal input.
                sb.Append("\"metal_ch\": ").Append(SpaceMetalKitText.Q(SpaceMetalKitSurface.ChannelLetter(s.metallicChannel))).Append(", ");
                sb.Append("\"rough\": ").Append(SpaceMetalKitText.Q(s.roughnessFile)).Append(", ");
                sb.Append("\"rough_ch\": ").Append(SpaceMetalKitText.Q(SpaceMetalKitSurface.ChannelLetter(s.roughnessChannel))).Append(", ");
                // When true, Body routes the roughness texture channel through a OneMinus node
                // before it reaches Roughness and the Custom node's Rough input.
                sb.Append("\"rough_is_smooth\": ").Append(SpaceMetalKitText.PyBool(s.roughnessIsSmoothness)).Append(", ");
                // Used only when the base colour texture is absent or fails to import.
                sb.Append("\"base_color\": (").Append(SpaceMetalKitText.F(m.r)).Append(", ")
                  .Append(SpaceMetalKitText.F(m.g)).Append(", ").Append(SpaceMetalKitText.F(m.b)).Append("), ");
                // Both constants are fallbacks: a scalar parameter gets one of them only when the
                // matching texture is not imported.
                sb.Append("\"metallic\": ").Append(SpaceMetalKitText.F(s.metallic)).Append(", ");
                sb.Append("\"roughness\": ").Append(SpaceMetalKitText.F(s.roughness));
                // The trailing comma after each dict is valid in a Python list, so the last entry
                // needs no special case.
                sb.Append("},\n");
            }
            L(sb, "]");
            L(sb, "");

            // Triple-quoted: the HLSL has no quote characters, nothing to escape.
            sb.Append("CUSTOM_HLSL = '''").Append(CustomHlsl).Append("'''\n");
            // Appended last because Body ends with main(), which runs at once and needs every name
            // written above it.
            sb.Append(Body);
            return sb.ToString();
        }

        /// <summary>
        /// Writes one ("Name", value) tuple line into PARAMS, formatting the number with
        /// SpaceMetalKitText.F in the same way as the surface values.
        /// </summary>
        static void P(StringBuilder sb, string name, float v) {
            sb.Append("    (").Append(SpaceMetalKitText.Q(name)).Append(", ")
              .Append(SpaceMetalKitText.F(v)).Append("),\n");
        }

        /// <summary>
        /// Ends each line with a bare '\n' rather than Environment.NewLine, so the script has the
        /// same line endings on every platform.
        /// </summary>
        static void L(StringBuilder sb, string line) { sb.Append(line).Append('\n'); }
    }
}
