/*
 * Runs a live camera through the states Idle, Starting, Live and Failed. It copies each new frame
 * into a render texture preview and cuts a cropped snapshot from it on request. StartCamera stops
 * any previous camera, picks a device and starts a coroutine. The coroutine asks for permission,
 * plays a WebCamTexture and waits up to eight seconds for real frame dimensions before allocating
 * the preview and going Live. Update then blits new frames and reallocates the preview when the
 * size changes. Crop values are edge fractions kept apart by minCropSpan; CropPixels turns them
 * into a pixel box that CaptureCropped reads back, and OnStateChanged fires on each state or size
 * change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A live camera feed drawn into a preview texture, with a crop box and a
/// capture of the cropped frame as a new texture.
/// </summary>
public class WebcamFeed : MonoBehaviour
{
    public enum State
    {
        Idle,
        Starting,
        Live,
        Failed
    }

    public State state;
    /// <summary>
    /// Holds the message of the last failure. It is cleared on entering Starting or Live.
    /// </summary>
    public string problem = "";
    public string deviceName = "";

    public bool mirror;

    // Crop, as fractions of the frame taken off each edge.
    public float cropLeft;
    public float cropRight;
    public float cropTop;
    public float cropBottom;
    /// <summary>
    /// The smallest share of width or height a crop may leave, 5% by default.
    /// </summary>
    public float minCropSpan = 0.05f;

    /// <summary>
    /// Requests only. The size actually used is read from the texture once frames arrive.
    /// </summary>
    public int requestedWidth = 1280;
    public int requestedHeight = 720;
    public int requestedFps = 30;

    public WebCamTexture cameraTexture;
    public RenderTexture preview;
    /// <summary>
    /// The size in use, set to zero whenever the camera is stopped.
    /// </summary>
    public int frameWidth;
    public int frameHeight;
    public int captureCount;

    /// <summary>
    /// Held so StopCamera can halt a start that is still waiting.
    /// </summary>
    Coroutine startRoutine;

    public event Action OnStateChanged;

    public List<string> DeviceNames()
    {
        List<string> names = new List<string>();
        WebCamDevice[] devices = WebCamTexture.devices;
        for (int i = 0; i < devices.Length; i++)
            names.Add(devices[i].name);
        return names;
    }

    public void StartCamera(string name)
    {
        // Stopping first ensures only one camera texture and one preview exist at a time.
        StopCamera();

        List<string> names = DeviceNames();
        if (names.Count == 0)
        {
            deviceName = "";
            SetFailed("JalnoNor could not find a camera. Plug one in, or check that no other program has it open, then pick it from the list.");
            return;
        }
        // An empty or unknown name falls back to the first device listed.
        if (string.IsNullOrEmpty(name) || names.IndexOf(name) < 0)
            name = names[0];

        deviceName = name;
        state = State.Starting;
        problem = "";
        RaiseStateChanged();
        startRoutine = StartCoroutine(StartRoutine(name));
    }

    public void StopCamera()
    {
        if (startRoutine != null)
        {
            StopCoroutine(startRoutine);
            startRoutine = null;
        }
        if (cameraTexture != null)
        {
            if (cameraTexture.isPlaying)
                cameraTexture.Stop();
            Destroy(cameraTexture);
            cameraTexture = null;
        }
        if (preview != null)
        {
            preview.Release();
            Destroy(preview);
            preview = null;
        }
        frameWidth = 0;
        frameHeight = 0;
        if (state != State.Idle)
        {
            state = State.Idle;
            RaiseStateChanged();
        }
    }

    IEnumerator StartRoutine(string name)
    {
        yield return Application.RequestUserAuthorization(UserAuthorization.WebCam);
        if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
        {
            SetFailed("JalnoNor was not allowed to use the camera. Allow camera access for JalnoNor in your system's privacy settings, then open this window again.");
            startRoutine = null;
            yield break;
        }

        cameraTexture = new WebCamTexture(name, requestedWidth, requestedHeight, requestedFps);
        cameraTexture.Play();

        // The real frame size is only known once the first frames arrive.
        float deadline = Time.unscaledTime + 8f;
        // A side of 16 pixels or less counts as not started. The loop also ends if StopCamera
        // cleared the texture meanwhile.
        while (cameraTexture != null && (cameraTexture.width <= 16 || cameraTexture.height <= 16))
        {
            if (Time.unscaledTime > deadline)
            {
                string failedName = name;
                // StopCamera sets Idle and raises the event before SetFailed sets Failed, so
                // listeners see both changes.
                StopCamera();
                SetFailed("The camera \"" + failedName + "\" did not start. Another program may be using it, or it may need to be plugged in again.");
                startRoutine = null;
                yield break;
            }
            yield return null;
        }

        // The camera was stopped during the wait. StopCamera already set Idle, so the routine just
        // ends.
        if (cameraTexture == null)
        {
            startRoutine = null;
            yield break;
        }

        frameWidth = cameraTexture.width;
        frameHeight = cameraTexture.height;
        AllocatePreview();
        state = State.Live;
        problem = "";
        startRoutine = null;
        RaiseStateChanged();
    }

    void AllocatePreview()
    {
        if (preview != null)
        {
            preview.Release();
            Destroy(preview);
        }
        // No depth buffer, and the preview is recreated at each new frame size.
        preview = new RenderTexture(frameWidth, frameHeight, 0, RenderTextureFormat.ARGB32);
        preview.name = "WebcamPreview";
        preview.filterMode = FilterMode.Bilinear;
        preview.wrapMode = TextureWrapMode.Clamp;
        preview.Create();
    }

    void SetFailed(string why)
    {
        state = State.Failed;
        problem = why;
        RaiseStateChanged();
    }

    void RaiseStateChanged()
    {
        if (OnStateChanged != null)
            OnStateChanged();
    }

    void Update()
    {
        if (state != State.Live || cameraTexture == null || preview == null)
            return;
        // Frames that did not change are not blitted again.
        if (!cameraTexture.didUpdateThisFrame)
            return;

        if (cameraTexture.width != frameWidth || cameraTexture.height != frameHeight)
        {
            frameWidth = cameraTexture.width;
            frameHeight = cameraTexture.height;
            AllocatePreview();
            RaiseStateChanged();
        }
        BlitToPreview();
    }

    public void BlitToPreview()
    {
        if (cameraTexture == null || preview == null)
            return;
        // A scale of -1 with offset 1 maps u to 1-u. Example: u 0.25 samples 0.75, which flips the
        // image horizontally; the vertical pair undoes a vertically mirrored feed.
        Vector2 scale = new Vector2(mirror ? -1f : 1f, cameraTexture.videoVerticallyMirrored ? -1f : 1f);
        Vector2 offset = new Vector2(mirror ? 1f : 0f, cameraTexture.videoVerticallyMirrored ? 1f : 0f);
        Graphics.Blit(cameraTexture, preview, scale, offset);
    }

    public void SetCropLeft(float v)
    {
        // Example: with cropRight 0.3 and the default span, cropLeft is capped at 0.65, leaving at
        // least 5% of the width.
        cropLeft = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropRight);
    }

    public void SetCropRight(float v)
    {
        cropRight = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropLeft);
    }

    public void SetCropTop(float v)
    {
        cropTop = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropBottom);
    }

    public void SetCropBottom(float v)
    {
        cropBottom = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropTop);
    }

    public void ResetCrop()
    {
        cropLeft = 0f;
        cropRight = 0f;
        cropTop = 0f;
        cropBottom = 0f;
    }

    public bool HasCrop()
    {
        // Values this small count as no crop.
        return cropLeft > 0.0005f || cropRight > 0.0005f || cropTop > 0.0005f || cropBottom > 0.0005f;
    }

    /// <summary>The crop box in pixels, measured from the frame's top left.</summary>
    public RectInt CropPixels()
    {
        int width = Mathf.Max(1, frameWidth);
        int height = Mathf.Max(1, frameHeight);
        // Example: a 1280-wide frame with cropLeft 0.1 and cropRight 0.2 gives left 128 and right
        // 1024, a box 896 wide. The clamps keep every box at least one pixel wide and high.
        int left = Mathf.Clamp(Mathf.RoundToInt(cropLeft * width), 0, width - 1);
        int right = Mathf.Clamp(Mathf.RoundToInt((1f - cropRight) * width), left + 1, width);
        int top = Mathf.Clamp(Mathf.RoundToInt(cropTop * height), 0, height - 1);
        int bottom = Mathf.Clamp(Mathf.RoundToInt((1f - cropBottom) * height), top + 1, height);
        return new RectInt(left, top, right - left, bottom - top);
    }

    public Texture2D CaptureCropped()
    {
        if (state != State.Live || preview == null)
            return null;

        // A fresh blit ensures the capture reflects the current mirror setting.
        BlitToPreview();
        RectInt crop = CropPixels();
        // ReadPixels counts rows from the bottom.
        int readY = preview.height - (crop.y + crop.height);

        // The active render texture is saved and restored, so other rendering is unaffected.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = preview;
        // RGB24 drops alpha from the capture.
        Texture2D capture = new Texture2D(crop.width, crop.height, TextureFormat.RGB24, false);
        capture.ReadPixels(new Rect(crop.x, readY, crop.width, crop.height), 0, 0, false);
        capture.Apply(false);
        RenderTexture.active = previousActive;

        // The counter only names captures. It is never reset by stopping the camera.
        captureCount++;
        capture.name = "Webcam " + captureCount;
        capture.wrapMode = TextureWrapMode.Clamp;
        capture.filterMode = FilterMode.Bilinear;
        return capture;
    }

    void OnDisable()
    {
        // Disabling or destroying the component releases the camera and the preview.
        StopCamera();
    }

    void OnDestroy()
    {
        StopCamera();
    }
}
