/*
 * Marks an object to be deactivated by CinemachineHideManager while any camera in its list is
 * live.
 */
using UnityEngine;
using Unity.Cinemachine;  

public class CinemachineHide : MonoBehaviour
{
    public CinemachineCamera[] cameras = new CinemachineCamera[0];

    void Reset()
    {
        // When it is first added or reset with an empty list, it seeds the list with the brain's
        // current camera. It then asks the manager to rescan and reapply visibility, so the new
        // hider takes effect at once.
        if (cameras.Length == 0)
        {
            var brain = Object.FindFirstObjectByType<CinemachineBrain>();
            if (brain != null)  
            {
                var currentICam = brain.ActiveVirtualCamera;
                if (currentICam != null)
                {
                    var currentCam = currentICam as CinemachineCamera;
                    if (currentCam != null)
                    {
                        cameras = new CinemachineCamera[] { currentCam};
                    }
                }
                var manager = Object.FindFirstObjectByType<CinemachineHideManager>();
                if (manager != null)
                {
                    manager.RefreshHiders();
                    manager.UpdateVisibility(currentICam);
                }
            }
        }
    }
}
