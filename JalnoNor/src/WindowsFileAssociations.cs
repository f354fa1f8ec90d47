using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Windows "Open with" entries, written under HKCU\Software\Classes - the hive a per-user install may
/// touch without elevation.
///
/// Windows hands an opened file over as its plain path on the command line; these entries are what make
/// Windows offer JalnoNor for the file types it opens.
/// </summary>
public class WindowsFileAssociations : MonoBehaviour
{
    // One ProgID per KIND of file, with every extension of that kind pointing at it.
    public const string ProjectProgId = "JalnoNor.Project";
    public const string ModelProgId   = "JalnoNor.Model";
    public const string ImageProgId   = "JalnoNor.Image";
    public const string BrushProgId   = "JalnoNor.Brush";
    
    /// <summary>
    /// The executable the registration points at, for the diagnostics panel.
    /// </summary>
    public string registeredExe = "";

    /// <summary>
    /// PlayerPrefs signature of what is registered, so an ordinary launch writes nothing.
    /// </summary>
    public const string PrefKey = "smp.osOpen.winAssocSignature";
    /// <summary>
    /// Diagnostic fields, reset or set by each register or unregister run.
    /// </summary>
    public bool   lastRunWrote;
    public string lastReason = "";
    public string lastError = "";
    public int    valuesWritten;
    public int    failures;
    public bool registerOnStartup = true;
    public string launcherAppFolder = "JalnoNor Data";
   
    // -- advapi32 / shell32 -------------------------------------------------------------------

    static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));

    const int KEY_ALL_ACCESS = 0xF003F;     // 983103
    const int KEY_SET_VALUE  = 0x0002;
    const int REG_SZ         = 1;
    const int RRF_RT_REG_SZ  = 0x00000002;
    const int SHCNE_ASSOCCHANGED = 0x08000000;
    const uint SHCNF_IDLIST      = 0;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegCreateKeyExW(IntPtr hKey, string subKey, int reserved, string cls,
        int options, int samDesired, IntPtr securityAttributes, out IntPtr result, out int disposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegSetValueExW(IntPtr hKey, string valueName, int reserved,
        int type, byte[] data, int dataSize);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegGetValueW(IntPtr hKey, string subKey, string valueName, int flags,
        IntPtr type, byte[] data, ref int dataSize);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyExW(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegDeleteValueW(IntPtr hKey, string valueName);

    // Recursive delete is used only for keys this app wrote by name: the ProgIds, the project
    // extensions' keys and the Applications entry. Extensions shared with other software only lose
    // their OpenWithProgids value.
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegDeleteTreeW(IntPtr hKey, string subKey);

    [DllImport("advapi32.dll")]
    static extern int RegCloseKey(IntPtr hKey);

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
   
    // -------------------------------------------------------------------------------------------

    public void Start()
    {
        if (OSOpenBootstrap.handedOff) return;      // this copy is closing
        if (Application.platform != RuntimePlatform.WindowsPlayer) return;   // the registry is Windows' alone
        if (registerOnStartup) { RegisterIfNeeded(); }
    }

    /// <summary>
    /// Registers JalnoNor as the Windows handler for everything it opens, when not already done.
    ///
    /// The check is the PlayerPrefs signature AND the registered command, so a moved install still
    /// re-registers rather than every right-click pointing at the old location.
    /// </summary>
    public void RegisterIfNeeded()
    {
        string exe       = TargetExe();
        // The signature covers the exe path and the extension lists with their version tag.
        // Changing any of them forces a rewrite.
        string signature = exe + "|" + OSDocumentTypes.Signature();

        string registered = PlayerPrefs.GetString(PrefKey, "");
        // The stored command is read back as well, so a registry change made outside the app also
        // leads to a rewrite.
        string current    = ReadDefault("Software\\Classes\\" + ProjectProgId + "\\shell\\open\\command");

        if (registered == signature && current == OpenCommand(exe))
        {
            registeredExe = exe;
            lastRunWrote  = false;
            lastReason    = "already registered";
            return;
        }

        RegisterNow();
    }

    /// <summary>
    /// Writes the registration unconditionally.
    /// </summary>
    public void RegisterNow()
    {
        // Counters are reset for each run, so lastReason reports this run only.
        valuesWritten = 0;
        failures      = 0;
        lastError     = "";

        string exe  = TargetExe();
        // Icon index 0 of the exe itself. The path is quoted so spaces in it survive.
        string icon = "\"" + exe + "\",0";
        string cmd  = OpenCommand(exe);
        string fileName = Path.GetFileName(exe);

        // The handler for each KIND of file.
        WriteProgId(ProjectProgId, OSDocumentTypes.ProjectTypeName, icon, cmd);
        WriteProgId(ModelProgId,   OSDocumentTypes.ModelTypeName,   icon, cmd);
        WriteProgId(ImageProgId,   OSDocumentTypes.ImageTypeName,   icon, cmd);
        WriteProgId(BrushProgId,   OSDocumentTypes.BrushTypeName,   icon, cmd);

        // Project extensions are owned outright; the others only gain an "Open with" entry.
        foreach (string ext in OSDocumentTypes.ProjectExtensions)
        {
            // Only project extensions get their default value set; that makes JalnoNor their
            // default handler.
            SetString("Software\\Classes\\." + ext, null, ProjectProgId);
            SetString("Software\\Classes\\." + ext + "\\OpenWithProgids", ProjectProgId, "");
        }

        AddOpenWith(OSDocumentTypes.ModelExtensions, ModelProgId);
        AddOpenWith(OSDocumentTypes.ImageExtensions, ImageProgId);
        AddOpenWith(OSDocumentTypes.BrushExtensions, BrushProgId);

        // The Applications entry, with SupportedTypes listing every extension, is what lets Windows
        // offer JalnoNor in its "Open with" list.
        string applicationKey = "Software\\Classes\\Applications\\" + fileName;
        SetString(applicationKey, "FriendlyAppName", "JalnoNor");
        SetString(applicationKey + "\\DefaultIcon", null, icon);
        SetString(applicationKey + "\\shell\\open\\command", null, cmd);
        // AllExtensions is deduplicated, so each SupportedTypes value is written once.
        foreach (string ext in OSDocumentTypes.AllExtensions())
        {
            SetString(applicationKey + "\\SupportedTypes", "." + ext, "");
        }

        // The shell is told associations changed, so Explorer picks up the new entries without a
        // restart.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

        registeredExe = exe;
        lastRunWrote  = true;

        // The signature is saved only when every write succeeded, so a partial run is retried on
        // the next launch.
        if (failures == 0)
        {
            PlayerPrefs.SetString(PrefKey, exe + "|" + OSDocumentTypes.Signature());
            PlayerPrefs.Save();
            lastReason = "registered " + valuesWritten + " values";
        }
        else
        {
            lastReason = "registered with " + failures + " failure(s): " + lastError;
            Debug.LogWarning("[WindowsFileAssociations] " + lastReason);
        }
    }

    /// <summary>
    /// Removes everything RegisterNow wrote.
    /// </summary>
    public void Unregister()
    {
        // The app's own keys go whole; shared extensions only lose their OpenWithProgids value.
        DeleteTree("Software\\Classes\\" + ProjectProgId);
        DeleteTree("Software\\Classes\\" + ModelProgId);
        DeleteTree("Software\\Classes\\" + ImageProgId);
        DeleteTree("Software\\Classes\\" + BrushProgId);
        // Uses the current TargetExe file name. An Applications key written under an older exe
        // name is left behind.
        DeleteTree("Software\\Classes\\Applications\\" + Path.GetFileName(TargetExe()));

        foreach (string ext in OSDocumentTypes.ProjectExtensions)
        {
            // The whole project-extension key is deleted, including any other program's entries
            // under it.
            DeleteTree("Software\\Classes\\." + ext);
        }

        RemoveOpenWith(OSDocumentTypes.ModelExtensions, ModelProgId);
        RemoveOpenWith(OSDocumentTypes.ImageExtensions, ImageProgId);
        RemoveOpenWith(OSDocumentTypes.BrushExtensions, BrushProgId);

        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

        // The pref is cleared so the next RegisterIfNeeded writes everything again.
        PlayerPrefs.DeleteKey(PrefKey);
        PlayerPrefs.Save();
        registeredExe = "";
        lastReason    = "unregistered";
    }

    // -------------------------------------------------------------------------------------------

    /// <summary>
    /// The file Windows must be pointed at.
    ///
    /// Normally the exe beside the _Data folder. When that exe sits in the launcher app folder, an exe
    /// of the same name one level up is preferred, if it exists.
    /// </summary>
    public string TargetExe()
    {
        // The folder name sets the product name, so a renamed exe still resolves as long as its
        // _Data folder matches.
        string dataDir = Application.dataPath;                        // <exe folder>/<Product>_Data
        string folder  = Path.GetDirectoryName(dataDir);
        string dataName = Path.GetFileName(dataDir);
        string product = dataName.EndsWith("_Data")
            ? dataName.Substring(0, dataName.Length - "_Data".Length)
            : Application.productName;

        string selfExe = Path.Combine(folder, product + ".exe");

        if (string.Equals(Path.GetFileName(folder), launcherAppFolder, StringComparison.OrdinalIgnoreCase))
        {
            string parent = Path.GetDirectoryName(folder);
            if (!string.IsNullOrEmpty(parent))
            {
                string beside = Path.Combine(parent, product + ".exe");
                // The exe one level up is used only if it exists; otherwise registration points at
                // this player's own exe.
                if (File.Exists(beside)) return Path.GetFullPath(beside);
            }
        }

        return Path.GetFullPath(selfExe);
    }

    static string OpenCommand(string exe)
    {
        // Both the exe and "%1" are quoted, so paths with spaces reach Filter as one token.
        return "\"" + exe + "\" \"%1\"";
    }

    // -- helpers -----------------------------------------------------------------------------

    // One handler per kind of file - every extension of that kind points at it.

    void WriteProgId(string progId, string name, string icon, string command)
    {
        string root = "Software\\Classes\\" + progId;

        SetString(root, null, name);
        SetString(root, "FriendlyTypeName", name);
        SetString(root + "\\DefaultIcon", null, icon);
        SetString(root + "\\shell\\open\\command", null, command);
    }

    void AddOpenWith(string[] extensions, string progId)
    {
        foreach (string ext in extensions)
        {
            SetString("Software\\Classes\\." + ext + "\\OpenWithProgids", progId, "");
        }
    }

    void RemoveOpenWith(string[] extensions, string progId)
    {
        foreach (string ext in extensions)
        {
            // Only the value is removed, never the key - other software may have put its own entries here.
            var result = RegOpenKeyExW(HKEY_CURRENT_USER,
                "Software\\Classes\\." + ext + "\\OpenWithProgids", 0, KEY_SET_VALUE, out var key);

            // A key that does not exist is skipped without counting as a failure. A failed delete
            // of the value is ignored too.
            if (result == 0) { RegDeleteValueW(key, progId); RegCloseKey(key); }
        }
    }
    
    void SetString(string subKey, string valueName, string value)
    {
        var result = RegCreateKeyExW(HKEY_CURRENT_USER, subKey, 0, null,
            0, KEY_ALL_ACCESS, IntPtr.Zero, out var key, out _);

        if (result != 0) { Fail(subKey, result); return; }

        // REG_SZ needs its terminating null counted in the size. "abc" gives 8 bytes as UTF-16.
        byte[] data = Encoding.Unicode.GetBytes(value + "\0");
        result = RegSetValueExW(key, valueName, 0, REG_SZ, data, data.Length);
        // The key is closed before the result is checked, so no handle leaks on a failed set.
        RegCloseKey(key);

        if (result != 0) { Fail(subKey + " : " + (valueName ?? "(Default)"), result); return; }
        valuesWritten++;
    }

    static string ReadDefault(string subKey)
    {
        // Values longer than 4096 bytes fail the read and come back as null, which forces a
        // rewrite.
        var data = new byte[4096];
        int size = data.Length;

        if (RegGetValueW(HKEY_CURRENT_USER, subKey, null,
            RRF_RT_REG_SZ, IntPtr.Zero, data, ref size) != 0 || size < 2)
        {
            // Fewer than 2 bytes cannot hold even one UTF-16 character, so the value counts as
            // absent.
            return null;
        }

        return Encoding.Unicode.GetString(data, 0, size).TrimEnd('\0');
    }

    static void DeleteTree(string subKey)
    {
        // The result is ignored, so missing keys do not stop an unregister partway.
        RegDeleteTreeW(HKEY_CURRENT_USER, subKey);
    }
    
    void Fail(string what, int err)
    {
        failures++;
        lastError = what + " (error " + err + ")";
    }
}
