using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TriLibCore;
using TriLibCore.Interfaces;
using TriLibCore.Mappers;
using UnityEngine;

/// <summary>
/// One place a model's texture was looked for. This covers textures that were
/// not found, and textures that were recovered from outside the model's own
/// folder. The list is drained by whatever prints it, so the report can talk
/// about the file and not only the failure.
/// </summary>
public static class ModelTextureMissLog
{
    /// <summary>
    /// Either a miss or a recovery from one folder up; foundPath is set only for a recovery.
    /// </summary>
    public struct Entry
    {
        public string modelDirectory;
        public string textureName;
        public string reference;
        public bool recoveredOneUp;
        public string foundPath;
        public string reason;
    }

    public const int MaxEntries = 500;

    static readonly object gate = new object();
    static readonly List<Entry> entries = new List<Entry>();

    /// <summary>
    /// Once the log is full, further entries are dropped silently until Drain empties it.
    /// </summary>
    public static void Add(Entry e)
    {
        // Textures may be mapped off the main thread, so every access to the list goes through
        // this lock.
        lock (gate)
        {
            if (entries.Count < MaxEntries)
            {
                entries.Add(e);
            }
        }
    }

    /// <summary>Returns everything recorded and empties the log.</summary>
    public static List<Entry> Drain()
    {
        lock (gate)
        {
            // A copy is returned so the caller can read it outside the lock while new entries keep
            // arriving.
            var copy = new List<Entry>(entries);
            entries.Clear();
            return copy;
        }
    }
}

/// <summary>
/// A TriLibCore texture mapper that finds the texture file a model asked for,
/// even when that file is not where the model says it is.
///
/// When several files share the requested name, the mapper does not guess
/// unless <see cref="acceptAmbiguousMatch"/> is set. A guess could pair the
/// colour from one model with the roughness of another, so the material is
/// left untextured instead.
/// </summary>
public class ModelTextureMapper : TextureMapper
{
    /// <summary>Take a match even when several files share the requested name.</summary>
    public bool acceptAmbiguousMatch;

    public static ModelTextureMapper Create()
    {
        ModelTextureMapper mapper = ScriptableObject.CreateInstance<ModelTextureMapper>();
        mapper.name = "ModelTextureMapper";
        // Order 0, so that this mapper is consulted before the other texture mappers.
        mapper.CheckingOrder = 0;
        return mapper;
    }

    /// <summary>
    /// Resolves the texture the model references. The file found is handed to
    /// TriLib either decoded by JalnoNor (TGA, TIFF, WebP, EXR) or as an open
    /// stream. When the file cannot be used, the embedded copy is used if there
    /// is one.
    /// </summary>
    public override void Map(TextureLoadingContext textureLoadingContext)
    {
        if (textureLoadingContext == null || textureLoadingContext.Texture == null)
        {
            return;
        }
        // Data already supplied by an earlier mapper is left alone.
        if (textureLoadingContext.HasValidData)
        {
            return;
        }

        ITexture texture = textureLoadingContext.Texture;
        AssetLoaderContext context = textureLoadingContext.Context;
        string modelDirectory = context != null ? context.BasePath : null;
        bool hasEmbedded = textureLoadingContext.HasValidEmbeddedDataStream;
        string textureName = texture.Name;

        ModelTextureResolution resolution = ModelTexturePathResolver.Resolve(texture.Filename, modelDirectory, hasEmbedded, acceptAmbiguousMatch);
        // A recovery from above the model folder is noted even when it succeeds, so that the
        // report shows the file was found outside its own folder.
        if (resolution.Rule == ModelTextureRule.ParentRelative || resolution.Rule == ModelTextureRule.ParentSearch)
        {
            Note(modelDirectory, textureName, texture.Filename, true, resolution.Path, resolution.Rule.ToString());
        }

        if (resolution.HasPath)
        {
            string path = resolution.Path;
            // The path is recorded as soon as it is resolved, before the file is decoded, so it
            // stays findable even when reading it fails afterwards.
            RecordResolved(textureName, texture.Filename, path);

            // The order matters: TGA is tried first, then TIFF, WebP and EXR, and a plain stream
            // only last.
            if (TryHandOverTgaFile(path, textureLoadingContext))
            {
                texture.ResolvedFilename = path;
                Log(resolution, textureName);
                return;
            }

            string decodeError;
            int ownFormat = TryHandOverOwnFormatFile(path, textureLoadingContext, out decodeError);
            if (ownFormat > 0)
            {
                texture.ResolvedFilename = path;
                Log(resolution, textureName);
                return;
            }
            // -1 means the file really is one of these formats but could not be read. A raw stream
            // is not tried as a fallback, because the importer cannot decode these formats either.
            if (ownFormat < 0)
            {
                if (hasEmbedded)
                {
                    UseEmbedded(textureLoadingContext, texture);
                    Debug.LogWarning("[TextureResolver] Could not read " + path + " (" + decodeError + ") - using the texture embedded in the model instead.");
                    return;
                }
                Decline(texture);
                Note(modelDirectory, textureName, texture.Filename, false, null, "found " + path + " but could not read it: " + decodeError);
                Debug.LogWarning("[TextureResolver] Found " + path + " for '" + Describe(textureName) + "' but could not read it: " + decodeError);
                return;
            }

            if (TryOpen(path, textureLoadingContext))
            {
                texture.ResolvedFilename = path;
                Log(resolution, textureName);
                return;
            }
            if (hasEmbedded)
            {
                UseEmbedded(textureLoadingContext, texture);
                Debug.LogWarning("[TextureResolver] Could not open " + path + " - using the texture embedded in the model instead.");
                return;
            }
            Decline(texture);
            Note(modelDirectory, textureName, texture.Filename, false, null, "could not open " + path);
            Debug.LogWarning("[TextureResolver] Could not open " + path + " for texture '" + Describe(textureName) + "'.");
            return;
        }

        if (resolution.UseEmbedded)
        {
            UseEmbedded(textureLoadingContext, texture);
            Log(resolution, textureName);
            return;
        }

        // Without a resolved filename the material is left untextured instead of being given a
        // guessed texture.
        Decline(texture);
        bool ambiguous = resolution.Rule == ModelTextureRule.Ambiguous;
        string reason = ambiguous
            ? (resolution.Candidates == null ? 0 : resolution.Candidates.Count) + " files share the name, refused to guess"
            : "not in the model folder, its subfolders, or one folder up";
        Note(modelDirectory, textureName, texture.Filename, false, null, reason);
        if (ambiguous)
        {
            WarnAmbiguous(resolution, textureName, modelDirectory);
            return;
        }
        Debug.LogWarning("[TextureResolver] No texture file found for '" + Describe(textureName) + "' (" + resolution.Describe() + ") under " + modelDirectory);
    }

    /// <summary>
    /// Records the full path resolved for a texture, so that code running after
    /// the load can find what was resolved.
    /// </summary>
    public static void RecordResolved(string textureName, string referenced, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        lock (resolvedLock)
        {
            // Keyed three ways:
            //
            //   textureName - the texture's own name
            //   referenced  - the name as the file reference carries it
            //   resolved    - the actual file's stem, kept only if no other
            //                 entry already uses that key
            if (!string.IsNullOrEmpty(textureName))
            {
                // Later records overwrite these two keys, so when two textures share a name, the
                // last one resolved wins.
                resolvedPaths[textureName.ToLowerInvariant()] = path;
            }
            string bySourceFile = KeyOfFile(referenced);
            if (!string.IsNullOrEmpty(bySourceFile))
            {
                resolvedPaths[bySourceFile] = path;
            }
            string byActualFile = KeyOfFile(path);
            // The stem of the actual file is only a fallback key; it must not overwrite a
            // texture's own name or referenced key.
            if (!string.IsNullOrEmpty(byActualFile) && !resolvedPaths.ContainsKey(byActualFile))
            {
                resolvedPaths[byActualFile] = path;
            }
        }
    }

    /// <summary>The resolved path for a texture, or null.</summary>
    public static string ResolvedPathFor(string textureName)
    {
        if (string.IsNullOrEmpty(textureName))
        {
            return null;
        }
        lock (resolvedLock)
        {
            string path;
            // The texture name is looked up first, and only after that the file stem, in the same
            // order the keys take precedence when recorded.
            if (resolvedPaths.TryGetValue(textureName.ToLowerInvariant(), out path))
            {
                return path;
            }
            // Fall back to the file's stem.
            string stem = KeyOfFile(textureName);
            if (!string.IsNullOrEmpty(stem) && resolvedPaths.TryGetValue(stem, out path))
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// Reduces a reference or path to a lower-cased basename without extension,
    /// so that the three keys can be matched directly.
    /// </summary>
    static string KeyOfFile(string pathOrName)
    {
        if (string.IsNullOrEmpty(pathOrName))
        {
            return null;
        }
        string s = pathOrName.Replace('\\', '/');
        int slash = s.LastIndexOf('/');
        if (slash >= 0)
        {
            s = s.Substring(slash + 1);
        }
        int dot = s.LastIndexOf('.');
        // dot > 0, so a name like ".hidden" keeps its leading dot and is not reduced to an empty
        // key.
        if (dot > 0)
        {
            s = s.Substring(0, dot);
        }
        return s.ToLowerInvariant();
    }

    /// <summary>Drops every recorded path, so that a new model cannot read
    /// another model's paths.</summary>
    public static void ClearResolved()
    {
        lock (resolvedLock)
        {
            resolvedPaths.Clear();
        }
    }

    static readonly object resolvedLock = new object();
    static readonly Dictionary<string, string> resolvedPaths = new Dictionary<string, string>();

    /// <summary>Write each resolution and decode to the Console.</summary>
    public bool logResolution = true;

    /// <summary>Decode TGA textures ourselves instead of letting TriLib decode them.</summary>
    public bool routeTgaThroughJalnoNor = true;

    /// <summary>Decode TIFF, WebP and EXR textures with JalnoNor.</summary>
    public bool routeOwnFormats = true;

    public bool TryOpen(string path, TextureLoadingContext textureLoadingContext)
    {
        try
        {
            // The stream that is opened is left to the importer to read and close.
            textureLoadingContext.Stream = File.OpenRead(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the texture embedded in the model. It is decoded by JalnoNor when
    /// it is a format JalnoNor handles; otherwise its stream goes to TriLib.
    /// </summary>
    public void UseEmbedded(TextureLoadingContext textureLoadingContext, ITexture texture)
    {
        texture.ResolvedFilename = null;
        string nameHint = !string.IsNullOrEmpty(texture.Filename) ? texture.Filename : texture.Name;

        if (routeTgaThroughJalnoNor && ModelTgaTexture.StreamLooksLikeTga(texture.DataStream, nameHint))
        {
            // PeekAll is used so that, if the TGA decode fails, the same stream can still go to
            // the later routes.
            byte[] tgaData = ModelTgaTexture.PeekAll(texture.DataStream);
            if (TryHandOverTga(tgaData, nameHint, textureLoadingContext))
            {
                return;
            }
        }

        if (routeOwnFormats)
        {
            byte[] data = ModelTgaTexture.PeekAll(texture.DataStream);
            string decodeError;
            if (data != null && IsOwnFormat(data, nameHint) && TryHandOverDecoded(data, nameHint, textureLoadingContext, out decodeError))
            {
                return;
            }
        }

        // The last resort: the raw embedded stream is handed to the importer to decode.
        textureLoadingContext.Stream = texture.DataStream;
    }

    /// <summary>
    /// Returns 1 when the file was decoded and handed over, 0 when it is not one
    /// of JalnoNor's own formats, and -1 when it is but could not be read.
    /// </summary>
    public int TryHandOverOwnFormatFile(string path, TextureLoadingContext textureLoadingContext, out string decodeError)
    {
        decodeError = "";
        if (!routeOwnFormats || !NameSaysOwnFormat(path))
        {
            return 0;
        }

        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            decodeError = ex.Message;
            return -1;
        }

        if (!TryHandOverDecoded(data, path, textureLoadingContext, out decodeError))
        {
            return -1;
        }
        return 1;
    }

    public static bool NameSaysOwnFormat(string nameHint)
    {
        if (string.IsNullOrEmpty(nameHint))
        {
            return false;
        }
        string extension = Path.GetExtension(nameHint).ToLowerInvariant();
        return extension == ".tif" || extension == ".tiff" || extension == ".webp" || extension == ".exr";
    }

    /// <summary>
    /// True for TIFF, WebP and EXR data, by signature. Data too short to carry
    /// a signature is judged by its name.
    /// </summary>
    public static bool IsOwnFormat(byte[] data, string nameHint)
    {
        // Twelve bytes are enough to check the WebP signature, which ends at byte 11.
        if (data == null || data.Length < 12)
        {
            return NameSaysOwnFormat(nameHint);
        }
        bool tiff = (data[0] == 'I' && data[1] == 'I' && data[2] == 42 && data[3] == 0) ||
                    (data[0] == 'M' && data[1] == 'M' && data[2] == 0 && data[3] == 42);
        bool webp = data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' &&
                    data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P';
        bool exr = data[0] == 0x76 && data[1] == 0x2F && data[2] == 0x31 && data[3] == 0x01;
        return tiff || webp || exr;
    }

    /// <summary>
    /// Decodes <paramref name="data"/> with JalnoNor and hands the pixels to
    /// the model importer, without opening a stream.
    /// </summary>
    public bool TryHandOverDecoded(byte[] data, string nameHint, TextureLoadingContext textureLoadingContext, out string decodeError)
    {
        decodeError = "";
        if (data == null)
        {
            decodeError = "no data";
            return false;
        }
        if (textureLoadingContext.Context == null || textureLoadingContext.Context.Options == null ||
            !textureLoadingContext.Context.Options.LoadTexturesAtOnce)
        {
            decodeError = "the importer is not loading textures at once";
            return false;
        }

        DecodedImage image = ImageFileLoader.DecodeOnly(data, nameHint);
        if (image == null)
        {
            decodeError = "not a format JalnoNor decodes";
            return false;
        }
        if (!image.ok)
        {
            decodeError = string.IsNullOrEmpty(image.error) ? "could not decode" : image.error.Replace("\n", " ");
            return false;
        }

        // The decoded image is flipped so its rows run bottom-up. The importer is told it gets 4
        // components at 8 bits each.
        textureLoadingContext.RawData = ModelTgaTexture.ToBottomUpRgba(image);
        textureLoadingContext.Width = image.width;
        textureLoadingContext.Height = image.height;
        textureLoadingContext.Components = 4;
        textureLoadingContext.CreationBitsPerChannel = 8;
        if (logResolution)
        {
            Debug.Log("[TextureResolver] " + Describe(nameHint) + ": decoded by JalnoNor (" + image.width + "x" + image.height + ")");
        }
        return true;
    }

    public bool TryHandOverTgaFile(string path, TextureLoadingContext textureLoadingContext)
    {
        if (!routeTgaThroughJalnoNor || !ModelTgaTexture.NameSaysTga(path))
        {
            return false;
        }
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception)
        {
            // A TGA that cannot be read is not an error here; it returns false so the caller goes
            // on to try the other routes.
            return false;
        }
        return TryHandOverTga(data, path, textureLoadingContext);
    }

    public bool TryHandOverTga(byte[] data, string nameHint, TextureLoadingContext textureLoadingContext)
    {
        if (data == null)
        {
            return false;
        }
        if (textureLoadingContext.Context == null || textureLoadingContext.Context.Options == null)
        {
            return false;
        }
        if (!textureLoadingContext.Context.Options.LoadTexturesAtOnce)
        {
            return false;
        }
        if (!ModelTgaTexture.LooksLikeTga(data, nameHint))
        {
            return false;
        }

        DecodedImage image = TgaDecoder.Decode(data);
        if (!image.ok)
        {
            Debug.LogWarning("[TextureResolver] JalnoNor could not decode '" + Describe(nameHint) + "' as a TGA - handing it to the model importer instead. " + image.error);
            // False lets the caller go on to the other routes, so a TGA this decoder rejects can
            // still be read by the importer.
            return false;
        }

        textureLoadingContext.RawData = ModelTgaTexture.ToBottomUpRgba(image);
        textureLoadingContext.Width = image.width;
        textureLoadingContext.Height = image.height;
        textureLoadingContext.Components = 4;
        textureLoadingContext.CreationBitsPerChannel = 8;
        if (logResolution)
        {
            Debug.Log("[TextureResolver] " + Describe(nameHint) + ": TGA decoded by JalnoNor (" + image.width + "x" + image.height + ")");
        }
        return true;
    }

    public void Decline(ITexture texture)
    {
        texture.ResolvedFilename = null;
    }

    public void Note(string modelDirectory, string textureName, string reference, bool recovered, string foundPath, string reason)
    {
        ModelTextureMissLog.Add(new ModelTextureMissLog.Entry
        {
            modelDirectory = modelDirectory,
            textureName = Describe(textureName),
            reference = string.IsNullOrEmpty(reference) ? "(no file name)" : reference,
            recoveredOneUp = recovered,
            foundPath = foundPath,
            reason = reason
        });
    }

    public void Log(ModelTextureResolution resolution, string textureName)
    {
        if (!logResolution)
        {
            return;
        }
        Debug.Log("[TextureResolver] " + Describe(textureName) + ": " + resolution.Describe());
    }

    public void WarnAmbiguous(ModelTextureResolution resolution, string textureName, string modelDirectory)
    {
        int candidateCount = resolution.Candidates == null ? 0 : resolution.Candidates.Count;
        var sb = new StringBuilder();
        sb.Append("[TextureResolver] Refused to guess a texture for '");
        sb.Append(Describe(textureName));
        sb.Append("'. The model asks for '");
        sb.Append(resolution.OriginalReference);
        sb.Append("' and ");
        sb.Append(candidateCount);
        sb.Append(" files under ");
        sb.Append(modelDirectory);
        sb.Append(" share that name:");
        if (resolution.Candidates != null)
        {
            for (int i = 0; i < resolution.Candidates.Count; i++)
            {
                sb.Append("\n  ");
                sb.Append(resolution.Candidates[i]);
            }
        }
        sb.Append("\nMove this model into its own folder, or give the texture a unique name.");
        sb.Append(" The material is left untextured rather than wearing another model's texture.");
        Debug.LogWarning(sb.ToString());
    }

    public string Describe(string textureName)
    {
        if (!string.IsNullOrEmpty(textureName))
        {
            return textureName;
        }
        return "(unnamed texture)";
    }
}
