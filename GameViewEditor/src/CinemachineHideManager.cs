/*
 * Shows or hides every object carrying a CinemachineHide in the active scene, according to which
 * Cinemachine camera the brain has live. RefreshHiders snapshots the hider objects and their
 * camera arrays into two index-aligned arrays. UpdateVisibility deactivates each hider whose list
 * contains the live camera and activates the rest. Changes arrive through the camera-activated
 * event in play mode and through polling the brain in Update in edit mode.
 */
using UnityEngine;
using UnityEngine.SceneManagement;  
using Unity.Cinemachine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class CinemachineHideManager : MonoBehaviour
{
    /// <summary>
    /// Inspector toggle that acts as a button: ticking it rescans the hiders and clears itself.
    /// </summary>
    public bool updateHiders = false;  
    private CinemachineBrain brain;
    /// <summary>
    /// Last camera applied by the edit-mode poll, so visibility is reapplied only when it changes.
    /// </summary>
    private ICinemachineCamera lastActive;  

    public GameObject[] hiders = new GameObject[0];
    public CinemachineCamera[][] cameras = new CinemachineCamera[0][];

    void OnValidate()
    {
        if (updateHiders)
        {
            updateHiders = false;
            RefreshHiders();
        }
    }

    void Start()
    {
        FindBrain();
    }

    /// <summary>
    /// Looks for the brain; once found, rebuilds the hider lists, listens for camera changes and
    /// applies the active camera.
    /// </summary>
    void FindBrain()
    {
        brain = Object.FindFirstObjectByType<CinemachineBrain>();
        if (brain != null)
        {
            RefreshHiders();

            // The event is used only in play mode. In edit mode, Update polls the brain instead.
            // Removing first keeps a brain found again from adding the listener twice.
            if (Application.isPlaying)
            {
                CinemachineCore.CameraActivatedEvent.RemoveListener(OnCameraActivated);
                CinemachineCore.CameraActivatedEvent.AddListener(OnCameraActivated);
            }

            UpdateVisibility(brain.ActiveVirtualCamera);
            lastActive = brain.ActiveVirtualCamera;
        }
    }

    void OnDestroy()
    {
        if (Application.isPlaying)
        {
            CinemachineCore.CameraActivatedEvent.RemoveListener(OnCameraActivated);
        }
    }

    /// <summary>
    /// Retries the search every frame until a brain exists.
    /// </summary>
    void Update()
    {
        if (brain == null)
        {
            FindBrain();
        }

        if (!Application.isPlaying && brain != null)
        {
            ICinemachineCamera activeICam = brain.ActiveVirtualCamera;
            if (activeICam != lastActive)
            {
                UpdateVisibility(activeICam);
                lastActive = activeICam;
            }
        }
    }

    private void OnCameraActivated(ICinemachineCamera.ActivationEventParams evt)
    {
        UpdateVisibility(evt.IncomingCamera);
    }

    public void RefreshHiders()
    {
        CinemachineHide[] found = FindAllCinemachineHide().ToArray();
        hiders = new GameObject[found.Length];
        cameras = new CinemachineCamera[found.Length][];

        for (int i = 0; i < found.Length; i++)
        {
            hiders[i] = found[i].gameObject;
            // Stores a reference to the hider's own array, so a hider that later assigns a new
            // array is not seen until the next refresh.
            cameras[i] = found[i].cameras;
        }
    }

    private List<CinemachineHide> FindAllCinemachineHide()
    {
        List<CinemachineHide> found = new List<CinemachineHide>();
        Scene activeScene = SceneManager.GetActiveScene();
        GameObject[] rootObjects = activeScene.GetRootGameObjects();

        foreach (GameObject root in rootObjects)
        {
            // Passing true includes inactive objects, which matters because hidden hiders are
            // inactive and would otherwise drop out on the next rescan.
            CinemachineHide[] objects = root.GetComponentsInChildren<CinemachineHide>(true);
            found.AddRange(objects);
        }

        return found;
    }

    public void UpdateVisibility(ICinemachineCamera activeICam)
    {
        if (hiders.Length == 0)
        {
            return;
        }

        var activeCam = activeICam as CinemachineCamera;

        bool hasActiveCam = activeCam != null;

        for (int i = 0; i < hiders.Length; i++)
        {
            if (hiders[i] == null) continue;

            // With no live CinemachineCamera, every hider is shown.
            if (!hasActiveCam)
            {
                hiders[i].SetActive(true);
                continue;
            }

            bool matches = false;
            for (int j = 0; j < cameras[i].Length; j++)
            {
                if (cameras[i][j] == activeCam)
                {
                    matches = true;
                    break;
                }
            }
            // A hider listing cameras A and B is hidden while B is live and shown again when C
            // goes live.
            hiders[i].SetActive(!matches);
        }
    }
}
