using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// The threaded native progress window of the CWProgressWindow library (Windows). It reads its
/// text and bars from CWProgressModel on its own thread, so it keeps moving while the main thread
/// is busy. Where the library cannot load, IsSupported is false and the in-app window is used.
/// </summary>
public static class CWProgressWindowNative
{
    const string LIB = "CWProgressWindow";

    public static string lastError = "";
    static int supported = -1;

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWProgress_Open();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern void CWProgress_Close();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWProgress_IsOpen();

    [DllImport(LIB, CallingConvention = CallingConvention.Cdecl)]
    static extern int CWProgress_Version();

    /// <summary>True on Windows when the library loads; probed once.</summary>
    public static bool IsSupported()
    {
        if (supported >= 0) return supported == 1;
        supported = 0;
        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
        {
            lastError = "the native progress window exists on Windows only";
            return false;
        }
        try
        {
            supported = CWProgress_Version() > 0 ? 1 : 0;
            if (supported == 0) lastError = "the native progress library reported no version";
        }
        catch (Exception e)
        {
            lastError = e.GetType().Name + ": " + e.Message;
        }
        return supported == 1;
    }

    public static bool Open()
    {
        if (!IsSupported()) return false;
        try
        {
            if (CWProgress_Open() == 1) return true;
            lastError = "the native progress window refused to open";
        }
        catch (Exception e)
        {
            lastError = e.GetType().Name + ": " + e.Message;
            supported = 0;
        }
        return false;
    }

    public static void Close()
    {
        if (supported != 1) return;
        try
        {
            CWProgress_Close();
        }
        catch (Exception e)
        {
            lastError = e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>False once the user closed the window or it failed.</summary>
    public static bool IsOpen()
    {
        if (supported != 1) return false;
        try
        {
            return CWProgress_IsOpen() == 1;
        }
        catch (Exception e)
        {
            lastError = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }
}
