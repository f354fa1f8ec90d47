using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Numbered camera view slots: save (Ctrl+1..9, or SaveCurrent for the next free slot), recall
/// (1..9), delete, rename. Each slot keeps its own viewport THUMBNAIL so a view is recognizable
/// at a glance. The whole set is copied in and out for the project file through SnapshotForSave / LoadFrom;
/// listeners of OnViewsChanged rebuild any UI.
/// </summary>
[Serializable]
public class SavedCameraView
{
    /// <summary>
    /// Slots outside 1..9, including 0, are not reachable by hotkeys or RecallSlot.
    /// </summary>
    public int slot = 0;          // 1-9 for the numbered set, 0 = unnumbered
    public string name = "";      // user label (rename); empty = auto from the slot
    public Vector3 offset;        // orbit target
    public float distance;
    public float yaw;
    public float pitch;
    public float roll;
    public bool orthographic;
    public float orthoSize;
    /// <summary>
    /// Empty means there is no thumbnail; DecodeThumbnail then returns null.
    /// </summary>
    public string thumbnailPngBase64 = "";

    public SavedCameraView Clone()
    {
        return new SavedCameraView
        {
            slot = slot,
            name = name,
            offset = offset,
            distance = distance,
            yaw = yaw,
            pitch = pitch,
            roll = roll,
            orthographic = orthographic,
            orthoSize = orthoSize,
            thumbnailPngBase64 = thumbnailPngBase64
        };
    }

    public string DisplayName()
    {
        if (!string.IsNullOrEmpty(name)) return name;
        if (slot >= 1 && slot <= 9) return "View " + slot;
        return "View";
    }
}

/// <summary>Ctrl+1..9 saves / 1..9 recalls / Shift+1..9 recalls instantly, polled every frame.</summary>
public class SavedViewHotkeys : MonoBehaviour
{
    public SavedViewStore store;
    /// <summary>The viewport's ViewportKeyboardNavigation - when a text input has keyboard
    /// focus its IsTextInputFocused gates every Update(), so typing a number there does not
    /// also recall viewport views.</summary>
    public ViewportKeyboardNavigation keyboardNav;
    /// <summary>Switches for the whole hotkey set and for the Ctrl+digit save.</summary>
    public bool hotkeysEnabled = true;
    public bool allowSaveHotkey = true;

    private void Update()
    {
        // Each check returns before any key is read, so a disabled, unwired or text-focused frame
        // ignores every digit.
        if (!hotkeysEnabled) return;   // the toggle can clear at runtime - re-read every frame
        if (store == null) return;
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        if (keyboardNav == null) return;
        if (keyboardNav.IsTextInputFocused()) return;   // yield to text input

        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // Any Alt combination is left to other bindings, including Ctrl+Alt+digit.
        if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) return;

        int pressed = PressedDigit(kb);
        if (pressed == 0) return;

        if (ctrl || cmd)
        {
            if (!allowSaveHotkey) return;
            store.SaveToSlot(pressed, null);
            return;
        }
        if (shift)
        {
            // Shift recalls instantly instead of animating.
            float saved = store.recallDuration;
            store.recallDuration = 0f;
            store.RecallSlot(pressed);
            store.recallDuration = saved;
            return;
        }
        store.RecallSlot(pressed);
    }

    /// <summary>Which digit 1..9 was pressed THIS frame (top row or numpad), 0 if none.</summary>
    private int PressedDigit(Keyboard kb)
    {
        // Only one digit is handled per frame, and lower digits win when several are pressed
        // together.
        if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) return 1;
        if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) return 2;
        if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) return 3;
        if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) return 4;
        if (kb.digit5Key.wasPressedThisFrame || kb.numpad5Key.wasPressedThisFrame) return 5;
        if (kb.digit6Key.wasPressedThisFrame || kb.numpad6Key.wasPressedThisFrame) return 6;
        if (kb.digit7Key.wasPressedThisFrame || kb.numpad7Key.wasPressedThisFrame) return 7;
        if (kb.digit8Key.wasPressedThisFrame || kb.numpad8Key.wasPressedThisFrame) return 8;
        if (kb.digit9Key.wasPressedThisFrame || kb.numpad9Key.wasPressedThisFrame) return 9;
        return 0;
    }
}

public class SavedViewStore : MonoBehaviour
{
    /// <summary>Number of key-bound slots (1-9).</summary>
    public const int MaxKeySlots = 9;

    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public StatusBarController statusBar;
    public float recallDuration = 0.3f;
    public int thumbnailWidth = 160;
    public bool captureThumbnails = true;

    public List<SavedCameraView> views = new List<SavedCameraView>();

    /// <summary>Fired whenever the set changes (save / delete / rename / clear / load) so the UI rebuilds.</summary>
    public event Action OnViewsChanged;

    /// <summary>Save the current view as a NEW view in the lowest free slot. Empty
    /// name auto-numbers it. Null when the camera has no model to frame.</summary>
    public SavedCameraView SaveCurrent(string name)
    {
        if (orbitCamera == null) return null;
        if (!orbitCamera.GetViewState(out Vector3 o, out float d, out float yw, out float p))
        {
            Report("No model to save a view of.");
            return null;
        }

        SavedCameraView v = new SavedCameraView();
        v.name = name == null ? "" : name;
        v.offset = o;
        v.distance = d;
        v.yaw = yw;
        v.pitch = p;
        v.roll = orbitCamera.GetScreenRoll();
        v.orthographic = orbitCamera.orthographic;
        v.orthoSize = orbitCamera.GetOrthoSize();
        // With all nine slots taken this returns 0, so the view is added unnumbered and can be
        // recalled only from the list.
        v.slot = LowestFreeSlot();
        if (captureThumbnails) v.thumbnailPngBase64 = GrabThumbnailBase64();

        views.Add(v);
        Changed();
        Report("Saved " + v.DisplayName() + ".");
        return v;
    }

    /// <summary>Save the current view INTO a numbered slot (Ctrl+1..9).
    /// Overwrites whatever the slot held; keeps the old name unless one is given.</summary>
    public SavedCameraView SaveToSlot(int slot, string name)
    {
        // Out-of-range slots are refused before any state is read, so no empty entry is created.
        if (slot < 1 || slot > MaxKeySlots) return null;
        if (orbitCamera == null) return null;
        if (!orbitCamera.GetViewState(out Vector3 o, out float d, out float yw, out float p))
        {
            Report("No model to save a view of.");
            return null;
        }

        // An existing slot is updated in place, so its name and position in the list are kept.
        SavedCameraView v = FindBySlot(slot);
        bool created = v == null;
        if (created)
        {
            v = new SavedCameraView();
            v.slot = slot;
            views.Add(v);
        }

        // A null or empty name leaves the old name, while Rename can clear it.
        if (!string.IsNullOrEmpty(name)) v.name = name;
        v.offset = o;
        v.distance = d;
        v.yaw = yw;
        v.pitch = p;
        v.roll = orbitCamera.GetScreenRoll();
        v.orthographic = orbitCamera.orthographic;
        v.orthoSize = orbitCamera.GetOrthoSize();
        if (captureThumbnails) v.thumbnailPngBase64 = GrabThumbnailBase64();

        Changed();
        Report((created ? "Saved " : "Replaced ") + v.DisplayName() + ".");
        return v;
    }

    public bool Recall(SavedCameraView v)
    {
        if (v == null || orbitCamera == null) return false;

        // Projection switches take effect immediately; the orbit then tweens to the
        // saved pose (recallDuration 0 snaps).
        orbitCamera.SetProjection(v.orthographic);
        if (v.orthographic)
        {
            // Orthographic views snap and then take their saved size.
            orbitCamera.AnimateToView(v.offset, v.distance, v.yaw, v.pitch, v.roll, 0f);
            orbitCamera.SetOrthoSize(v.orthoSize);
        }
        else
        {
            orbitCamera.AnimateToView(v.offset, v.distance, v.yaw, v.pitch, v.roll, recallDuration);
        }
        Report(v.DisplayName());
        return true;
    }

    /// <summary>Recall by slot number (1..9).</summary>
    public bool RecallSlot(int slot)
    {
        SavedCameraView v = FindBySlot(slot);
        if (v == null)
        {
            Report("No view saved in slot " + slot + ".");
            return false;
        }
        return Recall(v);
    }

    public SavedCameraView FindBySlot(int slot)
    {
        // Slot 0 and below never match, so unnumbered views cannot be found by slot.
        if (slot < 1) return null;
        for (int i = 0; i < views.Count; i++)
            if (views[i] != null && views[i].slot == slot) return views[i];
        return null;
    }

    public bool Delete(SavedCameraView v)
    {
        if (v == null) return false;
        if (!views.Remove(v)) return false;
        Changed();
        return true;
    }

    public bool DeleteSlot(int slot)
    {
        // A missing slot passes null, and Delete then returns false without firing OnViewsChanged.
        return Delete(FindBySlot(slot));
    }

    public void Rename(SavedCameraView v, string newName)
    {
        if (v == null) return;
        v.name = newName == null ? "" : newName;
        Changed();
    }

    public void Clear()
    {
        // An empty set returns early, so listeners are not told of a change that did not happen.
        if (views.Count == 0) return;
        views.Clear();
        Changed();
    }

    /// <summary>Replace the whole set with 'loaded' (deep copied, so the live set never aliases the caller's).
    /// A null or empty list clears the set.</summary>
    public void LoadFrom(List<SavedCameraView> loaded)
    {
        views.Clear();
        if (loaded != null)
            for (int i = 0; i < loaded.Count; i++)
                if (loaded[i] != null) views.Add(loaded[i].Clone());
        Changed();
    }

    /// <summary>Deep-copied snapshot of the set for the save path.</summary>
    public List<SavedCameraView> SnapshotForSave()
    {
        List<SavedCameraView> copy = new List<SavedCameraView>(views.Count);
        for (int i = 0; i < views.Count; i++)
            if (views[i] != null) copy.Add(views[i].Clone());
        return copy;
    }

    /// <summary>Lowest unused number 1-9, 0 when all nine are taken.</summary>
    public int LowestFreeSlot()
    {
        for (int n = 1; n <= MaxKeySlots; n++) if (FindBySlot(n) == null) return n;
        return 0;
    }

    /// <summary>Small PNG of the current viewport, rendered synchronously by a throwaway copy of the
    /// view camera into a temporary render texture.</summary>
    public string GrabThumbnailBase64()
    {
        if (viewCamera == null) return "";

        int w = Mathf.Max(16, thumbnailWidth);
        // A zero or near-zero aspect falls back to 16:9. At width 160 that gives a height of 90.
        float aspect = viewCamera.aspect > 0.01f ? viewCamera.aspect : 16f / 9f;
        int h = Mathf.Max(16, Mathf.RoundToInt(w / aspect));

        RenderTexture rt = null;
        GameObject camGo = null;
        Texture2D tex = null;
        RenderTexture prev = RenderTexture.active;
        try
        {
            rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            camGo = new GameObject("SavedViewThumbCam");
            // The temporary camera stays out of the hierarchy and scene saves, and it is destroyed
            // in finally.
            camGo.hideFlags = HideFlags.HideAndDontSave;
            Camera cap = camGo.AddComponent<Camera>();
            cap.CopyFrom(viewCamera);       // identical projection/clear/masks to what the viewport shows
            cap.rect = new Rect(0f, 0f, 1f, 1f);
            cap.targetTexture = rt;
            // Disabled so it renders only through the explicit Render call and never again in the
            // frame loop.
            cap.enabled = false;
            Color bg = cap.backgroundColor;
            bg.a = 1f;
            cap.backgroundColor = bg;       // opaque background
            cap.Render();

            RenderTexture.active = rt;
            tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            tex.Apply(false);
            byte[] png = tex.EncodeToPNG();
            return png == null ? "" : Convert.ToBase64String(png);
        }
        catch (Exception e)
        {
            Debug.LogWarning("SavedViewStore: thumbnail failed - " + e.Message);
            return "";
        }
        finally
        {
            // The previous active render texture is restored even on failure, so other readers are
            // not left pointed at rt.
            RenderTexture.active = prev;
            if (tex != null) Destroy(tex);
            if (camGo != null) Destroy(camGo);
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>Decode a slot's stored thumbnail (null when it has none). Caller owns the texture.</summary>
    public Texture2D DecodeThumbnail(SavedCameraView v)
    {
        if (v == null || string.IsNullOrEmpty(v.thumbnailPngBase64)) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(v.thumbnailPngBase64);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            // LoadImage resizes the 2x2 placeholder to the PNG's size. On failure the texture is
            // destroyed so it does not leak.
            if (tex.LoadImage(bytes)) return tex;
            Destroy(tex);
            return null;
        }
        catch (Exception) { return null; }
    }

    private void Changed()
    {
        if (OnViewsChanged != null) OnViewsChanged();
    }

    private void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
