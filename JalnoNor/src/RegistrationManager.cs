// The project's licence state. This build has no licence service: it always runs as the trial, and every registration attempt is refused.
using System;
using UnityEngine;

/// <summary>
/// Keeps the app in trial. No key is made or accepted here; <see cref="TryRegister"/> always
/// refuses, and no setting, file or date can turn registration on. The device id is a random
/// identifier kept on this machine so services can tell sessions apart; it is not a key.
/// </summary>
public class RegistrationManager : MonoBehaviour
{
    private const string DeviceIdKey = "smp.device.id";

    /// <summary>This build is not a store purchase, so licence and update sections are shown.</summary>
    public static bool IsStorePurchase { get { return false; } }

    /// <summary>The registration code; always empty, since none can be accepted.</summary>
    public string code = "";
    public string deviceId = "";
    public string lastMessage = "Trial version.";

    private void Awake()
    {
        deviceId = PlayerPrefs.GetString(DeviceIdKey, "");
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(DeviceIdKey, deviceId);
            PlayerPrefs.Save();
        }
    }

    public bool IsRegistered()
    {
        return false;
    }

    /// <summary>Always refuses: there is no licence server to confirm a code.</summary>
    public bool TryRegister(string enteredCode, out string message)
    {
        code = "";
        message = "Registration is not available in this build; JalnoNor keeps running as the trial.";
        lastMessage = message;
        return false;
    }
}
