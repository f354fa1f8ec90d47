using System;
using UnityEngine;

/// <summary>
/// An anonymous id for this installation: a random GUID made on first use and kept in the user
/// preferences. It says nothing about the machine or the user.
/// </summary>
public static class DeviceId
{
    private const string Key = "smp.device.id";

    public static string GetOrCreate()
    {
        string id = PlayerPrefs.GetString(Key, "");
        if (!string.IsNullOrEmpty(id)) return id;
        id = Guid.NewGuid().ToString("N");
        PlayerPrefs.SetString(Key, id);
        PlayerPrefs.Save();
        return id;
    }
}
