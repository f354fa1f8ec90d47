/*
 * Moves the PhotoMesh to the previous or next image in the current photo's folder and regenerates
 * it. Step lists the folder's images with ListPhotos, finds the current file with SamePath, wraps
 * the index around the ends, and snapshots the camera before loading the new photo. It checks the
 * load took effect by comparing paths, cancelling the hold when it did not; otherwise it
 * regenerates with current settings, holds the camera and reports the position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// Steps through the images in the folder the current PhotoMesh came from: -1/+1 to walk the
/// folder, and each photo reached regenerates the mesh straight away with the current settings.
///
/// It needs a real file on disk, so clipboard photos simply have nothing to walk.
public class PhotoMeshFolderNavigator : MonoBehaviour
{
    public static readonly string[] PhotoExtensions = ImageFileExtensions.AllDotted;

    public PhotoMeshWindowController photoMeshWindow;

    /// Keeps the camera still while the mesh regenerates during a folder step.
    public PhotoMeshCameraHold cameraHold;
    public StatusBarController statusBar;

    /// direction is -1 going back, +1 going forward. Returns true when the mesh was regenerated.
    public bool Step(int direction)
    {
        if (photoMeshWindow == null)
        {
            Report("The Photo To Mesh window is not available.");
            return false;
        }

        string current = photoMeshWindow.GetLoadedPhotoPath();
        if (string.IsNullOrEmpty(current) || !File.Exists(current))
        {
            Report("JalnoNor does not know which file this mesh came from, so it cannot step through the folder.");
            return false;
        }

        string folder = Path.GetDirectoryName(current);
        List<string> files = ListPhotos(folder);
        if (files.Count == 0)
        {
            Report("There are no images in that folder.");
            return false;
        }

        int index = IndexOf(files, current);
        if (index < 0)
        {
            // If the current file is not among the listed images, stepping counts from the first:
            // +1 reaches the second file and -1 the last.
            index = 0;
        }

        // Stops only when the sole image is the current file; a single image that differs from the
        // current file is still loaded.
        if (files.Count == 1 && index == 0 && SamePath(files[0], current))
        {
            Report("This is the only image in that folder.");
            return false;
        }

        // Wraps both ways, since C# % keeps the dividend's sign: index 0, direction -1 and 5 files
        // gives ((-1 % 5) + 5) % 5 = 4, the last file.
        int next = ((index + direction) % files.Count + files.Count) % files.Count;

        // The view is captured before loading so the pre-step camera can be put back after
        // regeneration.
        bool held = cameraHold != null && cameraHold.Capture();

        photoMeshWindow.LoadPhoto(files[next]);
        if (!SamePath(photoMeshWindow.GetLoadedPhotoPath(), files[next]))
        {
            if (held)
            {
                // The unused snapshot is dropped when the step fails.
                cameraHold.Cancel();
            }
            return false;
        }

        photoMeshWindow.GenerateWithCurrentSettings();

        if (held)
        {
            cameraHold.Hold();
        }

        // Position is shown 1-based: index 2 of 5 files reads as 3 of 5.
        Report(Path.GetFileName(files[next]) + "  (" + (next + 1) + " of " + files.Count + ")");
        return true;
    }

    /// Image files directly in a folder, sorted by name.
    public static List<string> ListPhotos(string folder)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return result;
        }

        string[] all;
        try
        {
            all = Directory.GetFiles(folder);
        }
        catch (Exception)
        {
            // An unreadable folder gives an empty list, which Step reports as having no images.
            return result;
        }

        for (int i = 0; i < all.Length; i++)
        {
            string ext = Path.GetExtension(all[i]);
            // Files with no extension can never match the image list.
            if (string.IsNullOrEmpty(ext))
            {
                continue;
            }

            for (int e = 0; e < PhotoExtensions.Length; e++)
            {
                if (string.Equals(ext, PhotoExtensions[e], StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(all[i]);
                    break;
                }
            }
        }

        // Sorting by file name alone, ignoring case, sets the step order.
        result.Sort((a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase));
        return result;
    }

    static int IndexOf(List<string> files, string path)
    {
        for (int i = 0; i < files.Count; i++)
        {
            if (SamePath(files[i], path))
            {
                return i;
            }
        }
        return -1;
    }

    public static bool SamePath(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        // Both sides are normalised and then compared ignoring case.
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    static string Normalize(string path)
    {
        try
        {
            // GetFullPath resolves relative parts, then slashes become '/' and a trailing one is
            // trimmed, so 'C:\Photos\' becomes 'C:/Photos'; if GetFullPath throws, only the slash
            // handling is applied.
            return Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/');
        }
        catch (Exception)
        {
            return path.Replace('\\', '/').TrimEnd('/');
        }
    }

    void Report(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
