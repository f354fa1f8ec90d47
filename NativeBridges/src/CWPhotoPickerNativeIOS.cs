/*
 * iOS photo picker that reports itself unavailable: Pick returns false without invoking onPicked,
 * Version is empty, and DestFolder names a PickedPhotos folder under the temporary cache path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public static class CWPhotoPickerNativeIOS
{
    public static string DestFolder()
    {
        return Path.Combine(Application.temporaryCachePath, "PickedPhotos");
    }
    public static bool Available { get { return false; } }
    public static bool Pick(bool multiselect, System.Action<System.Collections.Generic.List<string>> onPicked) { return false; }
    public static string Version() { return ""; }
}
