/*
 * Produces the text of a Python script for Blender that rebuilds the Space Metal look as node
 * materials. Build writes, in this order, a header, a kit_dir lookup, module constants taken from
 * the SpaceMetalController settings, a SURFACES list with one dict per surface, and then the fixed
 * Body. The order matters because Body reads every name defined above it and ends by calling
 * main(). When the script runs, main builds one material per surface and puts it into each mesh
 * material slot whose name matches. If nothing matched, the selected meshes get the first
 * surface's material instead.
 */
using System.Text;
using System.Collections.Generic;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Writes a small Blender script for the exported model.
    /// It builds one node material per surface - a PBR base plus a broad sheen, a tight
    /// highlight, a diffuse term and a fake reflection environment with an artist Fresnel -
    /// with the tuning left as editable constants and nodes.
    /// </summary>
    public static class SpaceMetalBlenderScript
    {
        /// <summary>
        /// Also written into the script as SCRIPT_NAME, so kit_dir can find the kit beside a
        /// Blender text block loaded from a file with this exact name. A copy saved under another
        /// name loses that candidate and falls back to the other lookups.
        /// </summary>
        public const string FileName = "Blender_SpaceMetal.py";

        // ------------------------------------------------------------------
        // The script is data-driven: one table per surface, everything else
        // written as Python constants.
        // ------------------------------------------------------------------

        /// <summary>The Python the script needs, after the CONFIG table.</summary>
        const string Body = @"

def _node(nt, kind, x, y, label=None):
    n = nt.nodes.new(kind)
    n.location = (x, y)
    if label:
        n.label = label
    return n


def _image(fname, non_color):
    if not fname:
        return None
    path = os.path.join(TEX, fname)
    if not os.path.isfile(path):
        print('Space Metal: missing texture', path)
        return None
    img = bpy.data.images.load(path, check_existing=True)
    if non_color:
        try:
            img.colorspace_settings.name = 'Non-Color'
        except TypeError:
            pass
    return img


def _vmath(nt, op, x, y, a=None, b=None, scale=None):
    n = _node(nt, 'ShaderNodeVectorMath', x, y)
    n.operation = op
    L = nt.links
    if a is not None:
        if isinstance(a, tuple):
            n.inputs[0].default_value = a
        else:
            L.new(a, n.inputs[0])
    if b is not None:
        if isinstance(b, tuple):
            n.inputs[1].default_value = b
        else:
            L.new(b, n.inputs[1])
    if scale is not None:
        sock = n.inputs['Scale'] if 'Scale' in n.inputs else n.inputs[3]
        if isinstance(scale, (int, float)):
            sock.default_value = scale
        else:
            L.new(scale, sock)
    return n.outputs['Vector']


def _math(nt, op, x, y, a, b):
    n = _node(nt, 'ShaderNodeMath', x, y)
    n.operation = op
    for i, v in enumerate((a, b)):
        if isinstance(v, (int, float)):
            n.inputs[i].default_value = v
        else:
            nt.links.new(v, n.inputs[i])
    return n.outputs[0]


def _separate(nt, color_sock, x, y):
    kind = 'ShaderNodeSeparateColor' if hasattr(bpy.types, 'ShaderNodeSeparateColor') else 'ShaderNodeSeparateRGB'
    n = _node(nt, kind, x, y)
    nt.links.new(color_sock, n.inputs[0])
    return n


def _scalar(nt, fname, channel, fallback, invert, x, y, label):
    img = _image(fname, True)
    if img is None:
        v = _node(nt, 'ShaderNodeValue', x, y, label)
        v.outputs[0].default_value = fallback
        return v.outputs[0]
    t = _node(nt, 'ShaderNodeTexImage', x, y, label)
    t.image = img
    if channel == 3:
        out = t.outputs['Alpha']
    else:
        out = _separate(nt, t.outputs['Color'], x + 300, y).outputs[channel]
    if invert:
        out = _math(nt, 'SUBTRACT', x + 480, y, 1.0, out)
    return out


def _tint(nt, base, t, x, y):
    # mix(white, base, t) = base * t + (1 - t)
    scaled = _vmath(nt, 'SCALE', x, y, a=base, scale=t)
    return _vmath(nt, 'ADD', x + 180, y, a=scaled, b=(1.0 - t, 1.0 - t, 1.0 - t))


def build_material(s):
    name = 'SpaceMetal_' + s['name']
    mat = bpy.data.materials.get(name) or bpy.data.materials.new(name)
    if hasattr(mat, 'use_nodes') and not mat.use_nodes:
        mat.use_nodes = True
    nt = mat.node_tree
    nt.nodes.clear()
    L = nt.links

    out = _node(nt, 'ShaderNodeOutputMaterial', 1900, 0)
    bsdf = _node(nt, 'ShaderNodeBsdfPrincipled', 700, 500, 'PBR base')

    img = _image(s['base'], False)
    if img is not None:
        t = _node(nt, 'ShaderNodeTexImage', -900, 700, 'Base Color')
        t.image = img
        base = t.outputs['Color']
    else:
        rgb = _node(nt, 'ShaderNodeRGB', -900, 700, 'Base Color')
        c = s['base_color']
        rgb.outputs[0].default_value = (c[0], c[1], c[2], 1.0)
        base = rgb.outputs[0]
    L.new(base, bsdf.inputs['Base Color'])

    metal = _scalar(nt, s['metal'], s['metal_ch'], s['metallic'], False, -900, 350, 'Metallic')
    L.new(metal, bsdf.inputs['Metallic'])
    rough = _scalar(nt, s['rough'], s['rough_ch'], s['roughness'], s['rough_is_smooth'], -900, 50, 'Roughness')
    L.new(rough, bsdf.inputs['Roughness'])

    normal = None
    nimg = _image(s['normal'], True)
    if nimg is not None:
        t = _node(nt, 'ShaderNodeTexImage', -900, -250, 'Normal')
        t.image = nimg
        col = t.outputs['Color']
        if s['normal_dx']:
            sep = _separate(nt, col, -600, -250)
            g = _math(nt, 'SUBTRACT', -420, -300, 1.0, sep.outputs[1])
            kind = 'ShaderNodeCombineColor' if hasattr(bpy.types, 'ShaderNodeCombineColor') else 'ShaderNodeCombineRGB'
            comb = _node(nt, kind, -240, -250, 'DirectX to OpenGL')
            L.new(sep.outputs[0], comb.inputs[0])
            L.new(g, comb.inputs[1])
            L.new(sep.outputs[2], comb.inputs[2])
            col = comb.outputs[0]
        nm = _node(nt, 'ShaderNodeNormalMap', -60, -250)
        L.new(col, nm.inputs['Color'])
        normal = nm.outputs['Normal']
        L.new(normal, bsdf.inputs['Normal'])

    # --- broad sheen and tight boost: two un-normalized sun lobes ---
    sheen = _node(nt, 'ShaderNodeBsdfGlossy', 700, 0, 'Space Metal: broad sheen')
    sheen.inputs['Roughness'].default_value = SHEEN_ROUGHNESS
    L.new(_vmath(nt, 'SCALE', 450, 50, a=_tint(nt, base, SHEEN_TINT, 100, 50), scale=SHEEN_COLOR_SCALE),
          sheen.inputs['Color'])
    hl = _node(nt, 'ShaderNodeBsdfGlossy', 700, -200, 'Space Metal: tight highlight')
    hl.inputs['Roughness'].default_value = HIGHLIGHT_ROUGHNESS
    L.new(_vmath(nt, 'SCALE', 450, -150, a=_tint(nt, base, SHEEN_TINT, 100, -150), scale=HIGHLIGHT_COLOR_SCALE),
          hl.inputs['Color'])
    diff = _node(nt, 'ShaderNodeBsdfDiffuse', 700, -400, 'Space Metal: diffuse')
    L.new(_vmath(nt, 'SCALE', 450, -400, a=base, scale=DIFFUSE), diff.inputs['Color'])
    for n in (sheen, hl, diff):
        if normal is not None:
            L.new(normal, n.inputs['Normal'])
        if 'distribution' in dir(n) and n.bl_idname == 'ShaderNodeBsdfGlossy':
            try:
                n.distribution = 'GGX'
            except TypeError:
                pass

    # --- fake reflection environment x artist Fresnel ---
    geo = _node(nt, 'ShaderNodeNewGeometry', -900, -700)
    nrm = normal if normal is not None else geo.outputs['Normal']
    minus_i = _vmath(nt, 'SCALE', -700, -700, a=geo.outputs['Incoming'], scale=-1.0)
    refl = _vmath(nt, 'REFLECT', -520, -700, a=minus_i, b=nrm)
    rot = _node(nt, 'ShaderNodeVectorRotate', -340, -700, 'Env Rotation')
    rot.rotation_type = 'Z_AXIS'
    rot.inputs['Angle'].default_value = math.radians(ENV_ROTATION_DEG)
    L.new(refl, rot.inputs['Vector'])
    env = _node(nt, 'ShaderNodeTexEnvironment', -160, -700, 'Space Metal studio')
    if os.path.isfile(ENV_FILE):
        env.image = bpy.data.images.load(ENV_FILE, check_existing=True)
    else:
        print('Space Metal: missing', ENV_FILE)
    L.new(rot.outputs['Vector'], env.inputs['Vector'])

    lw = _node(nt, 'ShaderNodeLayerWeight', -340, -1000)
    lw.inputs['Blend'].default_value = 0.5
    if normal is not None:
        L.new(normal, lw.inputs['Normal'])
    powr = _math(nt, 'POWER', -160, -1000, lw.outputs['Facing'], FRESNEL_POWER)
    mr = _node(nt, 'ShaderNodeMapRange', 20, -1000, 'Artist Fresnel')
    L.new(powr, mr.inputs[0])
    mr.inputs[1].default_value = 0.0
    mr.inputs[2].default_value = 1.0
    mr.inputs[3].default_value = FRESNEL_FACE
    mr.inputs[4].default_value = FRESNEL_EDGE

    e = _vmath(nt, 'MULTIPLY', 200, -750, a=env.outputs['Color'], b=_tint(nt, base, REFLECT_TINT, -160, -850))
    e = _vmath(nt, 'SCALE', 380, -750, a=e, scale=mr.outputs[0])
    e = _vmath(nt, 'SCALE', 560, -750, a=e, scale=REFLECT_STRENGTH)
    amb = _vmath(nt, 'SCALE', 380, -950, a=base, scale=AMBIENT_FLOOR)
    e = _vmath(nt, 'ADD', 740, -800, a=e, b=amb)
    em = _node(nt, 'ShaderNodeEmission', 920, -800, 'Space Metal: reflections')
    L.new(e, em.inputs['Color'])
    em.inputs['Strength'].default_value = 1.0

    a1 = _node(nt, 'ShaderNodeAddShader', 1100, -100)
    L.new(sheen.outputs[0], a1.inputs[0])
    L.new(hl.outputs[0], a1.inputs[1])
    a2 = _node(nt, 'ShaderNodeAddShader', 1250, -250)
    L.new(a1.outputs[0], a2.inputs[0])
    L.new(diff.outputs[0], a2.inputs[1])
    a3 = _node(nt, 'ShaderNodeAddShader', 1400, -400)
    L.new(a2.outputs[0], a3.inputs[0])
    L.new(em.outputs[0], a3.inputs[1])
    total = _node(nt, 'ShaderNodeAddShader', 1550, 100, 'PBR + Space Metal')
    L.new(bsdf.outputs[0], total.inputs[0])
    L.new(a3.outputs[0], total.inputs[1])

    mix = _node(nt, 'ShaderNodeMixShader', 1720, 150, 'Metal mask')
    if METAL_ONLY:
        L.new(metal, mix.inputs['Fac'])
    else:
        mix.inputs['Fac'].default_value = 1.0
    L.new(bsdf.outputs[0], mix.inputs[1])
    L.new(total.outputs[0], mix.inputs[2])
    L.new(mix.outputs[0], out.inputs['Surface'])
    return mat


def _base_name(n):
    n = n.lower()
    if len(n) > 4 and n[-4] == '.' and n[-3:].isdigit():
        n = n[:-4]
    return n


def main():
    built = {}
    for s in SURFACES:
        built[_base_name(s['name'])] = build_material(s)
    replaced = 0
    for ob in bpy.data.objects:
        if ob.type != 'MESH':
            continue
        for slot in ob.material_slots:
            if slot.material is None:
                continue
            key = _base_name(slot.material.name)
            if key.startswith('spacemetal_'):
                key = key[len('spacemetal_'):]
            if key in built:
                slot.material = built[key]
                replaced += 1
    if replaced == 0 and SURFACES:
        first = built[_base_name(SURFACES[0]['name'])]
        for ob in bpy.context.selected_objects:
            if ob.type != 'MESH':
                continue
            if len(ob.material_slots) == 0:
                ob.data.materials.append(first)
            else:
                for slot in ob.material_slots:
                    slot.material = first
                    replaced += 1
    print('Space Metal: built %d material(s), assigned %d slot(s). Kit: %s' % (len(built), replaced, KIT))


main()
";

        /// <param name="kitFolderAbs">Absolute path, to bake in the fallback. The script itself starts from where it is.</param>
        public static string Build(SpaceMetalController c, List<SpaceMetalKitSurface> surfaces,
                                   string kitFolderAbs, string stem)
        {
            // Each exponent is used twice below: once to scale its lobe's colour and once,
            // converted, as that Glossy node's roughness.
            float sheenExp = SpaceMetalMath.SheenExponent(c.sheenWidth);
            float highlightExp = SpaceMetalMath.HighlightExponent(c.highlightSharpness);

            // Starting capacity only, so the builder need not grow while the constants, the
            // surface table and the long Body are appended.
            var sb = new StringBuilder(16 * 1024);
            L(sb, "# JalnoNor Space Metal for Blender (2.93 - 4.x).");
            // The stem sits inside a Python comment, so it goes through Clean first.
            L(sb, "# Made by SpaceMetal 1.0 for \"" + Clean(stem) + "\".");
            L(sb, "# HOW: import your exported model, then Scripting > Open this file > Run Script.");
            L(sb, "# Every material whose name matches a surface below becomes Space Metal.");
            L(sb, "# Nothing matched? Select the objects first - they get the first surface.");
            L(sb, "# Light it with ONE Sun (Strength about 3 matches JalnoNor's key light at 1)");
            L(sb, "# and a black World. The reflections come from this material, not the World.");
            // Body uses bpy for nodes and data, os for path checks, and math.radians for the
            // environment rotation.
            L(sb, "import bpy, os, math");
            L(sb, "");
            // The r prefix makes Python keep backslashes as written, so any doubled backslash in
            // the quoted path is collapsed to one. Without this, a Windows path would keep both
            // backslashes of each pair.
            L(sb, "KIT_DIR_AT_EXPORT = r" + SpaceMetalKitText.Q(kitFolderAbs).Replace("\\\\", "\\"));
            L(sb, "SCRIPT_NAME = " + SpaceMetalKitText.Q(FileName));
            L(sb, "");
            // Find the kit anywhere it plausibly is, so the script can sit in the
            // Texts pane, be run from Scripting, or be dropped in the model folder
            // without ever being edited. The path baked in at export time is the
            // last resort.
            L(sb, "def kit_dir():");
            // Candidates are tried in order: the running file's folder, then the folder of any
            // text block whose file carries SCRIPT_NAME, and last the path baked in at export.
            L(sb, "    cands = []");
            L(sb, "    try:");
            L(sb, "        cands.append(os.path.dirname(os.path.abspath(__file__)))");
            // When __file__ is not defined, the NameError is swallowed and only the other
            // candidates remain.
            L(sb, "    except NameError:");
            L(sb, "        pass");
            L(sb, "    for t in bpy.data.texts:");
            L(sb, "        if t.filepath and os.path.basename(bpy.path.abspath(t.filepath)) == SCRIPT_NAME:");
            L(sb, "            cands.append(os.path.dirname(bpy.path.abspath(t.filepath)))");
            L(sb, "    cands.append(KIT_DIR_AT_EXPORT)");
            L(sb, "    for d in cands:");
            // A folder counts as the kit only if SpaceMetal_Env.exr is inside it. The first
            // candidate that has it wins.
            L(sb, "        if os.path.isfile(os.path.join(d, " + SpaceMetalKitText.Q("SpaceMetal_Env.exr") + ")):");
            L(sb, "            return d");
            // If no candidate holds the environment file, the export path is still returned.
            // build_material then prints a missing-file line instead of failing.
            L(sb, "    return KIT_DIR_AT_EXPORT");
            L(sb, "");
            L(sb, "KIT = kit_dir()");
            // Texture file names from SURFACES are joined to TEX, the kit folder's parent, not to
            // KIT itself.
            L(sb, "TEX = os.path.dirname(KIT)");
            L(sb, "ENV_FILE = os.path.join(KIT, " + SpaceMetalKitText.Q("SpaceMetal_Env.exr") + ")");
            L(sb, "");
            L(sb, "# The dials, as set in JalnoNor's Space Metal window.");
            // In build_material this decides the Metal mask. When true, the metallic scalar drives
            // the mix Fac. When false, Fac is fixed at 1.0, so every surface gets the full effect.
            L(sb, "METAL_ONLY = " + SpaceMetalKitText.PyBool(c.metalOnly));
            // The colour scale equals the strength times 8/(exponent+8), so it shrinks as the lobe
            // tightens. For example, strength 1.2 at exponent 8 gives 1.2*8/16 = 0.6. At exponent
            // 0 the factor is 1 and the scale is the full strength.
            L(sb, "SHEEN_COLOR_SCALE = " + SpaceMetalKitText.F(c.sheenStrength * 8f / (sheenExp + 8f)));
            L(sb, "SHEEN_ROUGHNESS = " + SpaceMetalKitText.F(SpaceMetalMath.ExponentToRoughness(sheenExp)));
            // SHEEN_TINT feeds _tint, which mixes from white toward the base colour. Both the
            // sheen and highlight colours use it, so the highlight has no tint constant of its
            // own.
            L(sb, "SHEEN_TINT = " + SpaceMetalKitText.F(c.sheenTint));
            // Same damping as the sheen, driven by the highlight exponent and highlightBoost.
            L(sb, "HIGHLIGHT_COLOR_SCALE = " + SpaceMetalKitText.F(c.highlightBoost * 8f / (highlightExp + 8f)));
            L(sb, "HIGHLIGHT_ROUGHNESS = " + SpaceMetalKitText.F(SpaceMetalMath.ExponentToRoughness(highlightExp)));
            L(sb, "REFLECT_STRENGTH = " + SpaceMetalKitText.F(c.reflectStrength));
            // REFLECT_TINT mixes white toward the base colour. The result multiplies the
            // environment colour before the Fresnel and strength scales are applied.
            L(sb, "REFLECT_TINT = " + SpaceMetalKitText.F(c.reflectTint));
            // The Map Range node maps Facing raised to FRESNEL_POWER from 0..1 onto
            // FRESNEL_FACE..FRESNEL_EDGE.
            L(sb, "FRESNEL_FACE = " + SpaceMetalKitText.F(c.fresnelFace));
            L(sb, "FRESNEL_EDGE = " + SpaceMetalKitText.F(c.fresnelEdge));
            L(sb, "FRESNEL_POWER = " + SpaceMetalKitText.F(c.fresnelPower));
            L(sb, "DIFFUSE = " + SpaceMetalKitText.F(c.diffuseAmount));
            // AMBIENT_FLOOR times the base colour is added into the reflection emission, so some
            // base colour shows even where the environment term is black.
            L(sb, "AMBIENT_FLOOR = " + SpaceMetalKitText.F(c.ambientFloor));
            // A fixed value, independent of the controller's settings. build_material turns it
            // with math.radians into the Z-axis angle of the Env Rotation node.
            L(sb, "ENV_ROTATION_DEG = 90.0   # turn this if the reflections look rotated");
            L(sb, "");
            // With an empty list, main builds nothing and skips the selected-object fallback,
            // because that fallback checks SURFACES first.
            L(sb, "SURFACES = [");
            for (int i = 0; i < surfaces.Count; i++)
            {
                // Every entry has the same twelve keys, all of them read by build_material.
                SpaceMetalKitSurface s = surfaces[i];
                sb.Append("    {");
                // The name becomes the material name 'SpaceMetal_' plus the name. main keys it
                // lowercased, with a trailing .NNN suffix dropped.
                sb.Append("\"name\": ").Append(SpaceMetalKitText.Q(s.name)).Append(", ");
                sb.Append("\"base\": ").Append(SpaceMetalKitText.Q(s.baseColorFile)).Append(", ");
                sb.Append("\"normal\": ").Append(SpaceMetalKitText.Q(s.normalFile)).Append(", ");
                // When true, build_material splits the normal map, replaces green with 1 minus
                // green, and recombines the channels before the Normal Map node.
                sb.Append("\"normal_dx\": ").Append(SpaceMetalKitText.PyBool(s.normalFlipGreen)).Append(", ");
                sb.Append("\"metal\": ").Append(SpaceMetalKitText.Q(s.metallicFile)).Append(", ");
                // Channel 3 takes the texture's Alpha output. Any other value indexes the outputs
                // of the Separate Color node.
                sb.Append("\"metal_ch\": ").Append(s.metallicChannel).Append(", ");
                sb.Append("\"rough\": ").Append(SpaceMetalKitText.Q(s.roughnessFile)).Append(", ");
                sb.Append("\"rough_ch\": ").Append(s.roughnessChannel).Append(", ");
                // When true, the roughness channel is inverted as 1 minus the value. The fixed
                // fallback is not inverted, because it is used only when no texture loads.
                sb.Append("\"rough_is_smooth\": ").Append(SpaceMetalKitText.PyBool(s.roughnessIsSmoothness)).Append(", ");
                // Used only when the base texture is absent or missing on disk. The first three
                // values fill an RGB node with alpha 1.
                sb.Append("\"base_color\": ").Append(SpaceMetalKitText.PyLinear(s.baseColor)).Append(", ");
                // Fallback value for a Value node when the metallic texture does not load. The
                // same applies to roughness on the next line.
                sb.Append("\"metallic\": ").Append(SpaceMetalKitText.F(s.metallic)).Append(", ");
                sb.Append("\"roughness\": ").Append(SpaceMetalKitText.F(s.roughness));
                // The trailing comma after the last dict is legal in a Python list, so no entry
                // needs special handling.
                sb.Append("},\n");
            }
            L(sb, "]");
            // Body comes last because it reads every constant above and ends with a bare main()
            // call, so running the file builds and assigns the materials at once.
            sb.Append(Body);
            return sb.ToString();
        }

        /// <summary>
        /// A null stem becomes an empty string. Double quotes are swapped for single quotes and
        /// newlines for spaces.
        /// </summary>
        static string Clean(string s)
        {
            // A custom kit can be named anything, and a stray newline in the
            // header comment would turn the rest of it into code.
            return (s ?? "").Replace("\"", "'").Replace("\n", " ");
        }

        /// <summary>
        /// Always appends '\n', never the platform newline, so the script has the same line endings
        /// on every system.
        /// </summary>
        static void L(StringBuilder sb, string line) { sb.Append(line).Append('\n'); }
    }
}
