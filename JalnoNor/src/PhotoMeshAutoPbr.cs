/*
 * Reapplies the photo material after each mesh build while a saved auto flag is on. The handler is
 * hooked to the builder's OnBuilt event from Update once meshBuilder is assigned, and unhooked in
 * OnDestroy. On each build it skips override builds and unarmed states, then loads the mesh
 * window's photo from disk. It swaps that photo into photoMaterial.sourcePhoto for one ApplyPhoto
 * call, restores the previous source and destroys the loaded texture, reporting to the status bar.
 */
using UnityEngine;
using JalnoNor.PBR;

public class PhotoMeshAutoPbr : MonoBehaviour
{
    public PhotoMeshBuilder meshBuilder;
    public PhotoMaterialController photoMaterial;
    public PhotoMaterialWindowController photoMaterialWindow;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;

    public bool autoOn;

    private const string PrefKey = "smp.photomesh.autopbr";
    private bool subscribed;

    private void OnEnable()
    {
        // Read on enable; a missing key defaults to 0, so auto starts off on first run.
        autoOn = PlayerPrefs.GetInt(PrefKey, 0) != 0;
    }

    private void Update()
    {
        // Hooking from Update also covers a builder assigned after enable; subscribed keeps the
        // handler from being added twice.
        if (subscribed || meshBuilder == null)
        {
            return;
        }

        meshBuilder.OnBuilt += HandleBuilt;
        subscribed = true;
    }

    private void OnDestroy()
    {
        if (subscribed && meshBuilder != null)
        {
            meshBuilder.OnBuilt -= HandleBuilt;
        }

        subscribed = false;
    }

    public void SetAuto(bool on)
    {
        autoOn = on;
        // Stored as 1 or 0 and saved at once, so OnEnable reads the same value next session.
        PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
        PlayerPrefs.Save();
    }

    public void ToggleAuto()
    {
        SetAuto(!autoOn);
    }

    public bool IsArmed()
    {
        // Armed only after the material window reports it has applied a photo at least once.
        return photoMaterial != null && photoMaterialWindow != null && photoMaterialWindow.HasEverApplied();
    }

    private void HandleBuilt()
    {
        if (!autoOn)
        {
            return;
        }

        if (meshBuilder != null && meshBuilder.lastBuildWasOverride)
        {
            return;
        }

        if (!IsArmed())
        {
            return;
        }

        string path = photoMeshWindow != null ? photoMeshWindow.GetLoadedPhotoPath() : "";
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            return;
        }

        Texture2D photo = LoadPhoto(path);
        if (photo == null)
        {
            return;
        }

        // The earlier sourcePhoto is put back after ApplyPhoto, so the auto pass leaves the
        // controller's own source as it was.
        Texture2D saved = photoMaterial.sourcePhoto;
        photoMaterial.sourcePhoto = photo;
        photoMaterial.ApplyPhoto();
        photoMaterial.sourcePhoto = saved;

        Destroy(photo);

        Report("Auto PhotoPBR applied to " + System.IO.Path.GetFileName(path) + ".");
    }

    private Texture2D LoadPhoto(string path)
    {
        try
        {
            // A null load is reported through ImageLoadAlert with the loader's LastError, while an
            // exception is reported only on the status bar.
            Texture2D loaded = ImageFileLoader.Load(path);
            if (loaded == null)
            {
                ImageLoadAlert.Failure(path, "Auto PhotoPBR could not read that image. Details: " + ImageFileLoader.LastError);
                return null;
            }

            loaded.wrapMode = TextureWrapMode.Clamp;
            loaded.filterMode = FilterMode.Bilinear;
            return loaded;
        }
        catch (System.Exception ex)
        {
            Report("Auto PhotoPBR could not read that image file. Details: " + ex.Message);
            return null;
        }
    }

    private void Report(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
