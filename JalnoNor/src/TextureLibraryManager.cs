using UnityEngine;
using System;
using System.Collections.Generic;
using TriLibCore;
using TriLibCore.SFB;  // Cross-platform file dialog (iOS/Android/Windows/Mac)

/// <summary>
/// Manages texture library - loading, selecting, and applying textures.
/// </summary>
public class TextureLibraryManager : MonoBehaviour
{
    /// <summary>
    /// OnTextureChanged reports a change to the selected pattern; OnLibraryChanged reports a change
    /// to the list's contents.
    /// </summary>
    public event Action OnTextureChanged;
    public event Action OnLibraryChanged;

    public DecalSettings decalSettings;

    public List<Texture2D> textures = new List<Texture2D>();
    /// <summary>
    /// -1 means no library entry is selected, which is also the case while a live texture is
    /// applied.
    /// </summary>
    public int currentTextureIndex = -1;
    
    // Track texture sources for cleanup - only destroy textures WE create, not TriLib's
    private List<Texture2D> runtimeTextures = new List<Texture2D>();
    
    // Track built-in textures (shipped with app) in UI - these should never be destroyed
    public List<Texture2D> builtIns = new List<Texture2D>();

    private void RaiseLibraryChanged()
    {
        OnLibraryChanged?.Invoke();
    }

    public void SelectTexture(int index)
    {
        // An out-of-range index is ignored silently, with no event and no brush release.
        if (index < 0 || index >= textures.Count) return;
        MaterialBrushRelease.UserChangedWhatIsDrawn($"you picked a texture");
        currentTextureIndex = index;
        if (decalSettings != null) decalSettings.patternTexture = textures[index];
        OnTextureChanged?.Invoke();
    }

    public void ClearTexture()
    {
        currentTextureIndex = -1;
        if (decalSettings != null) decalSettings.patternTexture = null;
        OnTextureChanged?.Invoke();
    }
    
    /// <summary>
    /// Apply a texture directly without adding to library (for color replacer etc).
    /// </summary>
    public void ApplyLiveTexture(Texture2D texture)
    {
        // The live texture is not added to the library, so the library never destroys it.
        currentTextureIndex = -1;
        if (decalSettings != null) decalSettings.patternTexture = texture;
        OnTextureChanged?.Invoke();
    }
    
    /// <summary>
    /// Open file dialog to pick and load a texture image. Returns loaded index, or -1.
    /// </summary>
    public int LoadImageTextureFromDialog()
    {
        ExtensionFilter[] extensions = ImageFileExtensions.Filters();
        string defaultPath = ImageDialogFolder.Start();

        int loaded = -1;
        // FilePicker runs the dialog and its callback before it returns; the texture is loaded in the callback.
        FilePicker.Open("Load Texture", defaultPath, extensions, false, paths =>
        {
            if (paths.Count > 0) loaded = LoadImageTexture(paths[0]);
        });
        return loaded;
    }
    
    /// <summary>
    /// Load a texture from a file path. Returns loaded index, or -1 on failure.
    /// </summary>
    public int LoadImageTexture(string filePath)
    {
        // A missing file returns -1 without an alert; only an image that failed to decode shows
        // one.
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return -1;
        
        try
        {
            Texture2D loadedTex = ImageFileLoader.Load(filePath);
            if (loadedTex == null)
            {
                ImageLoadAlert.Failure(filePath);  // tell the user the image could not be loaded
                return -1;
            }

            // Repeat wrapping lets the pattern tile when it is painted.
            loadedTex.wrapMode = TextureWrapMode.Repeat;
            loadedTex.filterMode = FilterMode.Bilinear;

            // Track and add to library
            runtimeTextures.Add(loadedTex);
            textures.Add(loadedTex);
            RaiseLibraryChanged();
            
            Debug.Log($"[TextureLibraryManager] Loaded texture: {filePath}");
            // New entries always go at the end, so the index equals Count - 1.
            return textures.Count - 1; // return index
        }
        catch (Exception e)
        {
            Debug.LogError($"[TextureLibraryManager] Failed to load texture: {e.Message}");
            return -1;
        }
    }
    
    /// <summary>
    /// Add a readable copy of a texture to the library (for color replacer result).
    /// </summary>
    public int AddTextureFromTexture(Texture2D source, string name, bool linear = false)
    {
        if (source == null) return -1;
        // Zero-size sources are clamped to 1×1, so the render texture and copy are never created
        // with a zero dimension.
        int w = Mathf.Max(1, source.width);
        int h = Mathf.Max(1, source.height);

        // Blit the source onto a temporary RenderTexture. linear = true keeps the bytes
        // untouched in a linear target for data maps; false uses the project's default
        // colour handling for colour textures.
        RenderTexture temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
            linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.Default);
        // The active target is saved because ReadPixels reads from whatever is active. It is
        // restored before the temporary is released, so other rendering is not left pointing at
        // it.
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(source, temp);
        RenderTexture.active = temp;

        // Copy pixels into an ordinary Texture2D with matching encoding flag
        Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
        copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        copy.Apply(false);

        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(temp);

        copy.name = string.IsNullOrEmpty(name) ? "Texture" : name;
        copy.wrapMode = TextureWrapMode.Repeat;
        copy.filterMode = FilterMode.Bilinear;

        runtimeTextures.Add(copy);
        textures.Add(copy);
        RaiseLibraryChanged();
        Debug.Log($"[TextureLibraryManager] Added texture: {copy.name}");
        return textures.Count - 1;
    }
    
    /// <summary>
    /// Add an existing texture to the library as it is, without copying it.
    /// The library takes ownership and destroys it on clear.
    /// </summary>
    public int AddRestoredTexture(Texture2D texture)
    {
        if (texture == null) return -1;
        runtimeTextures.Add(texture);
        textures.Add(texture);
        RaiseLibraryChanged();
        return textures.Count - 1;
    }
    
    /// <summary>
    /// Register a built-in texture that ships with the app (not user-loaded).
    /// These appear in the UI list but are never destroyed on clear.
    /// </summary>
    public int AddBuiltInTexture(Texture2D texture)
    {
        if (texture == null) return -1;

        // A texture already in the list is only marked as built-in. It keeps its current position
        // instead of being moved to the front.
        int existing = textures.IndexOf(texture);
        if (existing >= 0)
        {
            if (!builtIns.Contains(texture)) builtIns.Add(texture);
            return existing;
        }

        builtIns.Add(texture);

        // Built-ins stay grouped at the front, so a new one goes just after the existing ones. For
        // example, with 2 built-ins, 3 user textures and index 3 selected, the new one goes in at
        // index 2 and the selection moves to 4, so it still points at the same texture.
        int index = builtIns.Count - 1;
        textures.Insert(index, texture);
        if (currentTextureIndex >= index) currentTextureIndex++;
        RaiseLibraryChanged();
        return index;
    }
    
    /// <summary>
    /// Returns true if the given texture is a built-in (not runtime-loaded).
    /// </summary>
    public bool IsBuiltIn(Texture2D texture)
    {
        return texture != null && builtIns.Contains(texture);
    }
    
    /// <summary>
    /// Clear all textures from library (keeps built-in textures).
    /// </summary>
    public void ClearAll()
    {
        // The selection is cleared first, so the decal never holds a texture that is destroyed
        // below.
        ClearTexture();
        
        // Destroy runtime textures (we created them)
        foreach (var tex in runtimeTextures)
        {
            if (tex != null) Destroy(tex);
        }
        runtimeTextures.Clear();
        
        // Keep only built-in textures in the library
        textures.Clear();
        // The list is rebuilt from builtIns in order, dropping any that were destroyed elsewhere.
        for (int i = 0; i < builtIns.Count; i++)
        {
            if (builtIns[i] != null) textures.Add(builtIns[i]);
        }
        RaiseLibraryChanged();
    }

    void OnDestroy()
    {
        // Only destroy textures we created, not TriLib's embedded textures
        foreach (var tex in runtimeTextures)
        {
            if (tex != null) Destroy(tex);
        }
        runtimeTextures.Clear();
    }
}
