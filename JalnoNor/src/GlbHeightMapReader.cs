/*
 * Recovers height maps from a GLB by reading the container itself. Apply releases the previous
 * result, splits the file into its JSON and BIN chunks, and skips parsing when the extension name
 * does not occur in the JSON text. For each material whose extension object holds a heightTexture,
 * it follows texture to image to bufferView to copy the image bytes out of BIN, finds the
 * ImportedPbrMapSet row for that material with FindRow, decodes the bytes and sets the row's
 * heightMap. Every texture it assigns is kept in owned and destroyed by the next Apply,
 * ReleaseTextures or OnDestroy, so a row's heightMap does not outlive those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Reads material maps TriLib does not pull out of a GLB itself, currently
/// the height map stored under the JALNONOR_materials_height extension.
///
/// TriLib turns every other map into a Texture2D, but there is no clean hook
/// for an authored extension, so this reads that one piece directly and hands
/// the bytes to the rows the loader already built.
/// </summary>
public class GlbHeightMapReader : MonoBehaviour
{
    public const string HeightExtension = "JALNONOR_materials_height";

    /// <summary>
    /// Compared with 32-bit values read by BitConverter: the first at offset 0 of the file, the
    /// chunk types in each chunk header.
    /// </summary>
    const uint GlbMagic = 0x46546C67;
    const uint ChunkJson = 0x4E4F534A;
    const uint ChunkBin = 0x004E4942;

    /// <summary>
    /// When false, Apply still releases earlier textures and zeroes the counters before returning.
    /// </summary>
    public bool readEnabled = true;

    /// <summary>Decoded textures, freed when the import is released.</summary>
    public List<Texture2D> owned = new List<Texture2D>();

    /// <summary>Heights found, and how many of them landed on a row.</summary>
    public int lastFound;
    public int lastMatched;
    /// <summary>
    /// Built only when Apply gets through the materials loop; any early return leaves it empty.
    /// </summary>
    public string lastReport = "";

    public bool logReads = true;

    // --- apply ---

    /// <summary>
    /// Reads heights from <paramref name="path"/> and lands each on the row
    /// that owns its material. Safe to call with readEnabled off.
    /// </summary>
    public void Apply(string path, List<ImportedPbrMapSet> sets)
    {
        // Runs before every early return, so even a call for a non-GLB file destroys the textures
        // a previous call handed to rows.
        ReleaseTextures();
        lastFound = 0;
        lastMatched = 0;
        lastReport = "";

        if (!readEnabled || sets == null || string.IsNullOrEmpty(path))
        {
            return;
        }
        // Only GLB carries this. An FBX goes through TriLib's normal paths.
        if (!path.ToLowerInvariant().EndsWith(".glb"))
        {
            return;
        }

        byte[] file;
        try
        {
            file = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GlbHeightMapReader] Cannot read " + path + ": " + e.Message);
            return;
        }

        string json;
        int binStart;
        int binLength;
        if (!SplitGlb(file, out json, out binStart, out binLength))
        {
            return;
        }
        // Most imports carry no height at all. Skip the JSON parse entirely.
        if (json.IndexOf(HeightExtension, StringComparison.Ordinal) < 0)
        {
            return;
        }

        JsonValue root = JsonValue.Parse(json);
        if (root == null || !root.IsObject)
        {
            Debug.LogWarning("[GlbHeightMapReader] JSON chunk did not parse: " + JsonValue.LastError);
            return;
        }
        JsonValue materials = root.Member("materials");
        if (materials == null || !materials.IsArray)
        {
            return;
        }

        int unmatched = 0;
        // i is the material's array index, which FindRow's node walk compares with each
        // primitive's material.
        for (int i = 0; i < materials.Count; i++)
        {
            JsonValue mat = materials.At(i);
            if (mat == null)
            {
                continue;
            }
            JsonValue exts = mat.Member("extensions");
            JsonValue height = exts != null ? exts.Member(HeightExtension) : null;
            JsonValue tex = height != null ? height.Member("heightTexture") : null;
            if (tex == null)
            {
                continue;
            }

            // A missing index becomes -1, which ImageBytes rejects.
            int texIndex = tex.Member("index") != null ? tex.Member("index").AsInt(-1) : -1;
            byte[] png = ImageBytes(root, file, binStart, binLength, texIndex);
            if (png == null)
            {
                continue;
            }
            // Counts maps whose bytes came out of BIN, before any row lookup or decode.
            lastFound++;

            string matName = mat.Str("name", "");
            ImportedPbrMapSet row = FindRow(root, sets, i, matName);
            if (row == null)
            {
                unmatched++;
                Debug.LogWarning("[GlbHeightMapReader] Height for material '" + matName
                    + "' found no imported submesh to land on.");
                continue;
            }

            // LoadImage replaces the 2x2 size; the last argument makes the texture linear, so
            // heights are not treated as sRGB colour.
            Texture2D tex2d = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            if (!tex2d.LoadImage(png))
            {
                // Not yet in owned, so it is destroyed here; such a map counts in lastFound but in
                // neither lastMatched nor unmatched.
                Destroy(tex2d);
                Debug.LogWarning("[GlbHeightMapReader] Height PNG for '" + matName + "' did not decode.");
                continue;
            }
            tex2d.name = matName + "_height";
            tex2d.wrapMode = TextureWrapMode.Repeat;
            owned.Add(tex2d);
            row.heightMap = tex2d;
            lastMatched++;
        }

        // With 3 found, 2 matched and 1 unmatched this reads "GLB height: 2 of 3 map(s) restored,
        // 1 with no matching submesh".
        lastReport = "GLB height: " + lastMatched + " of " + lastFound + " map(s) restored"
            + (unmatched > 0 ? ", " + unmatched + " with no matching submesh" : "");
        if (logReads)
        {
            Debug.Log("[GlbHeightMapReader] " + lastReport + " from " + Path.GetFileName(path));
        }
    }

    public void ReleaseTextures()
    {
        for (int i = 0; i < owned.Count; i++)
        {
            // The null check also skips textures already destroyed elsewhere, which Unity compares
            // equal to null.
            if (owned[i] != null)
            {
                Destroy(owned[i]);
            }
        }
        owned.Clear();
    }

    public void OnDestroy()
    {
        ReleaseTextures();
    }

    // --- finding the row ---

    /// <summary>
    /// First tries the material name, with Unity's " (Instance)" suffixes
    /// stripped. Falls back to walking nodes for the case where two materials
    /// share a name.
    /// </summary>
    static ImportedPbrMapSet FindRow(JsonValue root, List<ImportedPbrMapSet> sets, int materialIndex, string matName)
    {
        // A name match wins only when it names one material; with duplicate names the node walk
        // is the only way to pick the right one.
        if (!string.IsNullOrEmpty(matName))
        {
            // Rows sharing one material object, such as several submeshes, count as one match;
            // only a second distinct material with the same cleaned name makes it ambiguous.
            ImportedPbrMapSet named = null;
            bool ambiguous = false;
            for (int s = 0; s < sets.Count; s++)
            {
                ImportedPbrMapSet row = sets[s];
                if (row != null && row.material != null && CleanName(row.material.name) == matName)
                {
                    if (named == null)
                    {
                        named = row;
                    }
                    else if (named.material != row.material)
                    {
                        ambiguous = true;
                    }
                }
            }
            if (named != null && !ambiguous)
            {
                return named;
            }
        }

        // Fallback: for each node with a mesh and each primitive using this material, take the
        // first row whose renderer GameObject has the node's name and whose subMesh equals the
        // primitive's index.
        JsonValue nodes = root.Member("nodes");
        JsonValue meshes = root.Member("meshes");
        if (nodes == null || meshes == null)
        {
            return null;
        }
        for (int n = 0; n < nodes.Count; n++)
        {
            JsonValue node = nodes.At(n);
            if (node == null || node.Member("mesh") == null)
            {
                continue;
            }
            JsonValue mesh = meshes.At(node.Member("mesh").AsInt(-1));
            JsonValue prims = mesh != null ? mesh.Member("primitives") : null;
            if (prims == null)
            {
                continue;
            }
            string nodeName = node.Str("name", "");
            for (int p = 0; p < prims.Count; p++)
            {
                JsonValue prim = prims.At(p);
                if (prim == null || prim.Member("material") == null
                    || prim.Member("material").AsInt(-1) != materialIndex)
                {
                    continue;
                }
                for (int s = 0; s < sets.Count; s++)
                {
                    ImportedPbrMapSet row = sets[s];
                    if (row == null || row.renderer == null || row.subMesh != p)
                    {
                        continue;
                    }
                    if (row.renderer.gameObject.name == nodeName)
                    {
                        return row;
                    }
                }
            }
        }
        return null;
    }

    static string CleanName(string n)
    {
        if (string.IsNullOrEmpty(n))
        {
            return "";
        }
        // Loops so stacked suffixes go too: "Rock (Instance) (Instance)" becomes "Rock".
        while (n.EndsWith(" (Instance)"))
        {
            n = n.Substring(0, n.Length - " (Instance)".Length);
        }
        return n;
    }

    // --- the GLB itself ---

    /// <summary>Raw PNG bytes of one texture, out of the BIN chunk.</summary>
    static byte[] ImageBytes(JsonValue root, byte[] file, int binStart, int binLength, int textureIndex)
    {
        // binStart below zero means SplitGlb found no BIN chunk.
        if (textureIndex < 0 || binStart < 0)
        {
            return null;
        }
        JsonValue textures = root.Member("textures");
        JsonValue images = root.Member("images");
        JsonValue views = root.Member("bufferViews");
        if (textures == null || images == null || views == null)
        {
            return null;
        }

        JsonValue tex = textures.At(textureIndex);
        if (tex == null || tex.Member("source") == null)
        {
            return null;
        }
        JsonValue image = images.At(tex.Member("source").AsInt(-1));
        if (image == null || image.Member("bufferView") == null)
        {
            return null;
        }
        JsonValue view = views.At(image.Member("bufferView").AsInt(-1));
        if (view == null)
        {
            return null;
        }

        // byteOffset defaults to 0. With binLength 1000, offset 900 and length 200, the end is
        // 1100 > 1000 and the view is rejected, so the copy stays inside the BIN chunk.
        int offset = view.Member("byteOffset") != null ? view.Member("byteOffset").AsInt(0) : 0;
        int length = view.Member("byteLength") != null ? view.Member("byteLength").AsInt(0) : 0;
        if (length <= 0 || offset < 0 || offset + length > binLength)
        {
            return null;
        }
        byte[] png = new byte[length];
        Buffer.BlockCopy(file, binStart + offset, png, 0, length);
        return png;
    }

    /// <summary>
    /// Walks the chunks after the 12-byte header, whose version and total length are not read; each
    /// chunk is an 8-byte length and type header followed by its data. The first JSON and first BIN
    /// chunk are kept, other types are skipped, and the walk stops at a chunk whose length would
    /// run past the file. Returns true with binStart still -1 when only JSON was found.
    /// </summary>
    static bool SplitGlb(byte[] file, out string json, out int binStart, out int binLength)
    {
        json = null;
        binStart = -1;
        binLength = 0;

        // 20 bytes is the 12-byte header plus one chunk header.
        if (file == null || file.Length < 20)
        {
            return false;
        }
        if (BitConverter.ToUInt32(file, 0) != GlbMagic)
        {
            return false;
        }

        int pos = 12;
        while (pos + 8 <= file.Length)
        {
            // A length above int.MaxValue turns negative in the cast and is caught by the check
            // below.
            int length = (int)BitConverter.ToUInt32(file, pos);
            uint type = BitConverter.ToUInt32(file, pos + 4);
            int data = pos + 8;
            if (length < 0 || data + length > file.Length)
            {
                break;
            }
            if (type == ChunkJson && json == null)
            {
                json = System.Text.Encoding.UTF8.GetString(file, data, length);
            }
            else if (type == ChunkBin && binStart < 0)
            {
                binStart = data;
                binLength = length;
            }
            pos = data + length;
        }
        return json != null;
    }
}
