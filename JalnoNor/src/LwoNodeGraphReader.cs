using System.Collections.Generic;
using UnityEngine;

// A LightWave node graph that feeds a Principled BSDF, lifted back onto the LwoSurface: the images linked
// into the BSDF's inputs become the surface's texture clips, and the base-colour image's UV map and
// projection become the surface's.
public static class LwoNodeGraphReader
{
    private const string LogPrefix = "[LwoNodeGraphReader]";

    public const string PrincipledServer = "Principled BSDF";

    public const string ImageServer = "Image";

    public const string NormalMapServer = "NormalMap";

    // bytes is the data the chunks' payload offsets point into; surfBlocks are the SURF body's blocks.
    public static bool Read(byte[] bytes, List<LwoChunk> surfBlocks, LwoSurface surface, LwoDocument doc)
    {
        // Returns false when the surface has no node graph or no Principled BSDF. The surface is
        // then left unchanged.
        if (bytes == null || surfBlocks == null || surface == null || doc == null)
        {
            return false;
        }

        LwoChunk nods = FindChild(surfBlocks, "NODS");
        if (nods == null)
        {
            return false;
        }

        LwoChunk nnds = FindChild(nods.children, "NNDS");
        LwoChunk ncon = FindChild(nods.children, "NCON");
        if (nnds == null || ncon == null)
        {
            return false;
        }

        string principled;
        // Reading the nodes can add clips to doc.clips, even if the method returns false later.
        List<LwoNodeImage> images = ReadNodes(bytes, nnds.children, doc, out principled);
        if (string.IsNullOrEmpty(principled))
        {
            // No Principled BSDF: there is no material to read back.
            return false;
        }

        List<LwoNodeLink> links = ReadLinks(bytes, ncon.children);

        bool any = false;
        LwoNodeImage driver = null;  // whichever Image feeds the base colour - it is the painted texture
        for (int i = 0; i < links.Count; i++)
        {
            LwoNodeLink link = links[i];
            // Only links into the first Principled BSDF are used. Links between other nodes, such
            // as Image into NormalMap, are ignored.
            if (link.target != principled)
            {
                continue;
            }

            LwoNodeImage image = FindImage(images, link.source);
            // An image with no file name has no clip and cannot drive a channel.
            if (image == null || image.clipIndex < 0)
            {
                continue;
            }

            switch (link.input)
            {
                case "Color":
                    surface.clipIndex = image.clipIndex;
                    // When several links feed Color, the last one wins.
                    driver = image;
                    any = true;
                    break;

                // Roughness and metallic also keep which output of the image feeds them.
                case "Roughness":
                    surface.roughnessClipIndex = image.clipIndex;
                    surface.roughnessOutput = link.output;
                    any = true;
                    break;

                case "Metallic":
                    surface.metallicClipIndex = image.clipIndex;
                    surface.metallicOutput = link.output;
                    any = true;
                    break;

                case "Normal":
                    surface.normalClipIndex = image.clipIndex;
                    surface.normalInvertY = image.invertY;
                    any = true;
                    break;

                // A bump input is read as the height map.
                case "Bump Height":
                case "Bump":
                    surface.heightClipIndex = image.clipIndex;
                    any = true;
                    break;

                default:
                    // Any other input has no channel.
                    Debug.Log(LogPrefix + " Surface '" + surface.name + "': Principled input '" + link.input +
                              "' is fed by " + link.source + " - JalnoNor has no channel for it, skipped.");
                    break;
            }
        }

        // The UV projection and UV map belong to the texture the artist paints on, so they follow the
        // base-colour driver. Only when that has no UV map is the first textured Image with one taken
        // instead.
        LwoNodeImage projSource = driver;
        // When there is no base-colour driver, or it has no UV map, the first textured image with
        // a UV map supplies the UV map.
        if (projSource == null || string.IsNullOrEmpty(projSource.uvMapName))
        {
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i].clipIndex >= 0 && !string.IsNullOrEmpty(images[i].uvMapName))
                {
                    projSource = images[i];
                    break;
                }
            }
        }

        if (projSource != null)
        {
            if (!string.IsNullOrEmpty(projSource.uvMapName))
            {
                surface.uvMapName = projSource.uvMapName;
            }

            // A projection below zero means IMAP was missing, and the surface keeps its current
            // projection mode.
            if (projSource.projection >= 0)
            {
                surface.projectionMode = projSource.projection;
            }
        }

        // This is set even when no input matched and the method returns false.
        surface.fromNodeGraph = true;
        return any;
    }

    private static List<LwoNodeImage> ReadNodes(byte[] bytes, List<LwoChunk> blocks, LwoDocument doc,
        out string principledName)
    {
        principledName = null;
        List<LwoNodeImage> images = new List<LwoNodeImage>();
        if (blocks == null)
        {
            return images;
        }

        // Each NSRV names the server of the next NTAG only. It is reset after each NTAG, so an
        // NTAG with no NSRV before it is ignored.
        string pendingServer = "";
        for (int i = 0; i < blocks.Count; i++)
        {
            LwoChunk block = blocks[i];
            if (block.Kind() == "NSRV")
            {
                pendingServer = ReadString(bytes, block);
                continue;
            }

            if (block.Kind() != "NTAG")
            {
                continue;
            }

            string name = ReadString(bytes, FindChild(block.children, "NNME"));
            if (pendingServer == PrincipledServer)
            {
                if (principledName == null)
                {
                    principledName = name;
                }
                else
                {
                    Debug.LogWarning(LogPrefix + " More than one Principled BSDF node; using the first ('" +
                                     principledName + "').");
                }
            }
            else if (pendingServer == ImageServer || pendingServer == NormalMapServer)
            {
                LwoNodeImage image = new LwoNodeImage();
                image.server = pendingServer;
                image.nodeName = name;
                ReadImageData(bytes, FindChild(block.children, "NDTA"), image, doc);
                images.Add(image);
            }

            pendingServer = "";
        }

        return images;
    }

    private static void ReadImageData(byte[] bytes, LwoChunk ndta, LwoNodeImage image, LwoDocument doc)
    {
        if (ndta == null)
        {
            return;
        }

        LwoChunk iimg = FindChild(ndta.children, "IIMG");
        if (iimg != null)
        {
            // The image's file name, from the first STIL under IIMG.
            LwoChunk stil = LwoChunkWalker.FindFirst(iimg.children, "STIL");
            string fileName = ReadString(bytes, stil);
            if (!string.IsNullOrEmpty(fileName))
            {
                image.fileName = fileName;
                // Only nodes that name a file get a clip. The rest keep the default clipIndex.
                image.clipIndex = ClipIndexFor(doc, fileName);
            }
        }

        image.uvMapName = ReadString(bytes, FindChild(ndta.children, "IUVI"));

        uint raw;
        if (ReadU4(bytes, FindChild(ndta.children, "IMAP"), out raw))
        {
            image.projection = (int)raw;
        }

        if (ReadU4(bytes, FindChild(ndta.children, "IINY"), out raw))
        {
            image.invertY = raw != 0u;
        }
    }

    // The clip index the surface must name. Reuses a clip that already names the same file, so a node
    // graph and a flat BLOK naming one STIL share one image; otherwise it adds a clip with the next free
    // index.
    private static int ClipIndexFor(LwoDocument doc, string neutralPath)
    {
        // The new clip takes one more than the highest existing index, so gaps are never reused.
        // For example, existing clips 1 and 4 give a new clip 5.
        int nextIndex = 0;
        for (int i = 0; i < doc.clips.Count; i++)
        {
            LwoClip existing = doc.clips[i];
            // Exact, case-sensitive string comparison.
            if (existing.fileName == neutralPath)
            {
                return existing.index;
            }

            if (existing.index > nextIndex)
            {
                nextIndex = existing.index;
            }
        }

        LwoClip clip = new LwoClip();
        clip.index = nextIndex + 1;
        clip.fileName = neutralPath;
        doc.clips.Add(clip);
        return clip.index;
    }

    private static List<LwoNodeLink> ReadLinks(byte[] bytes, List<LwoChunk> blocks)
    {
        List<LwoNodeLink> links = new List<LwoNodeLink>();
        if (blocks == null)
        {
            return links;
        }

        // Each INME starts a new link. Input, source and output chunks before the first INME are
        // dropped.
        LwoNodeLink current = null;
        for (int i = 0; i < blocks.Count; i++)
        {
            LwoChunk block = blocks[i];
            string kind = block.Kind();
            if (kind == "INME")
            {
                current = new LwoNodeLink();
                current.target = ReadString(bytes, block);
                links.Add(current);
            }
            else if (current != null)
            {
                // A repeated chunk kind within one link overwrites the earlier value.
                if (kind == "IINM")
                {
                    current.input = ReadString(bytes, block);
                }
                else if (kind == "IINN")
                {
                    current.source = ReadString(bytes, block);
                }
                else if (kind == "IONM")
                {
                    current.output = ReadString(bytes, block);
                }
            }
        }

        return links;
    }

    private static LwoNodeImage FindImage(List<LwoNodeImage> images, string nodeName)
    {
        if (string.IsNullOrEmpty(nodeName))
        {
            return null;
        }

        for (int i = 0; i < images.Count; i++)
        {
            // If two nodes share a name, the first one is used.
            if (images[i].nodeName == nodeName)
            {
                return images[i];
            }
        }

        return null;
    }

    private static LwoChunk FindChild(List<LwoChunk> blocks, string kind)
    {
        if (blocks == null)
        {
            return null;
        }

        for (int i = 0; i < blocks.Count; i++)
        {
            if (blocks[i].Kind() == kind)
            {
                return blocks[i];
            }
        }

        return null;
    }

    // The chunk's payload read as a zero-terminated string. A chunk with no payload, or one that cannot
    // be read, answers "".
    private static string ReadString(byte[] bytes, LwoChunk block)
    {
        int p, len;
        if (!LwoChunkWalker.TryGetPayload(block, out p, out len) || len <= 0)
        {
            return "";
        }

        try
        {
            int offset = p;
            return LwoReader.ReadS0(bytes, ref offset);
        }
        catch
        {
            return "";
        }
    }

    // IMAP/IINY hold a single unsigned 32-bit value.
    private static bool ReadU4(byte[] bytes, LwoChunk block, out uint value)
    {
        value = 0u;
        int p, len;
        if (!LwoChunkWalker.TryGetPayload(block, out p, out len) || len < 4)
        {
            return false;
        }

        int offset = p;
        // Assumes the payload offset lies inside bytes. Only the payload length is checked.
        value = LwoReader.ReadU4(bytes, ref offset);
        return true;
    }
}
