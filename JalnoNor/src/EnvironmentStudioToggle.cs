using UnityEngine;
using UnityEngine.UIElements;

// The "Lighting Room:" button swaps the environment loader between the
// PBR.ONE studio (shown in cyan) and the default garden, and applies the exact
// three.js PMREM reflections while the studio is on.
public class EnvironmentStudioToggle : MonoBehaviour
{
    public static readonly Color OnColor = new Color(0f, 1f, 1f, 1f); // cyan #00FFFF
    public DefaultEnvironmentLoader environmentLoader;
    public StatusBarController statusBar;
    public Button button;

    // Exact-reflection helper; added on first use.
    public PbrChannelTestThreeEnv threeEnv;

    [Header("Exact PBR.ONE Reflection (three.js PMREM)")]
    public bool useExactPmrem = true;                       // apply the exact PMREM slices
    public string streamingFolder = "PbrOneStudioPmrem";         // slices live here in a build
    public string devFolder = "PbrChannelTest/Inputs/pmrem_studio_three"; // slices live here under Unity
    public string lastPmremNote = "";

    // Bind the existing Lighting Room control (UI Builder name).
    public void Bind(VisualElement root)
    {
        if (root == null) return;
        // Unhooking first keeps a repeated Bind from stacking handlers on the old button.
        if (button != null) button.clicked -= Toggle;
        button = root.Q<Button>("basemat-studio-btn");
        if (button != null) button.clicked += Toggle;
        Refresh();
    }

    public void Toggle()
    {
        if (environmentLoader == null) return;
        // The loader flag is read after the switch, so the reflections, status text and button all
        // follow the state the loader reports, not the intended one.
        if (environmentLoader.pbrOneStudioActive) environmentLoader.LoadDefault();
        else environmentLoader.LoadPbrOneStudio();
        ApplyPmrem(environmentLoader.pbrOneStudioActive);
        if (statusBar != null) statusBar.SetStatus("Lighting room: " + (environmentLoader.pbrOneStudioActive ? "PBR.ONE Studio" : "Garden") + " - " + environmentLoader.lastResult + (lastPmremNote.Length > 0 ? " | " + lastPmremNote : ""));
        Refresh();
    }

    // Installs the three.js PMREM reflections while the studio is on and
    // removes them otherwise.
    public void ApplyPmrem(bool studioOn)
    {
        lastPmremNote = "";
        // The PMREM override is installed only when the studio is on and exact reflections are
        // enabled; in any other case an installed one is removed.
        if (!studioOn || !useExactPmrem)
        {
            // OFF: drop our PMREM override so Unity stock IBL takes over.
            if (threeEnv != null && threeEnv.installed) threeEnv.Uninstall();
            return;
        }
        // Created once and reused on later toggles.
        if (threeEnv == null) threeEnv = gameObject.AddComponent<PbrChannelTestThreeEnv>();
        // Resolve where the slices live: StreamingAssets first, else the dev
        // folder under the project root.
        string root = Application.streamingAssetsPath;
        string folder = streamingFolder;
        // slice00.f16 stands in for the whole slice set: if it is missing under StreamingAssets,
        // the dev folder under the project root is tried.
        if (!System.IO.File.Exists(System.IO.Path.Combine(root, folder, "slice00.f16")))
        {
            root = System.IO.Directory.GetParent(Application.dataPath).FullName;   // project root
            folder = devFolder;
        }
        threeEnv.folder = folder;
        // The file check is repeated because the fallback folder may lack the slices too; Install
        // then runs only if they exist.
        bool ok = System.IO.File.Exists(System.IO.Path.Combine(root, folder, "slice00.f16")) && threeEnv.Install(root);
        lastPmremNote = ok ? "exact PBR.ONE reflections (three PMREM)" : "Unity probe reflections (PMREM slices not found)";
        Debug.Log("[EnvironmentStudioToggle] " + lastPmremNote + " - " + threeEnv.lastNote);
    }

    public void Refresh()
    {
        if (button == null) return;
        bool active = environmentLoader != null && environmentLoader.pbrOneStudioActive;
        button.text = "Lighting Room: " + (active ? "PBR.ONE Studio" : "Garden");
        // StyleKeyword.Null drops the inline colour so the stylesheet colour shows again when the
        // studio is off.
        var c = active ? new StyleColor(OnColor) : new StyleColor(StyleKeyword.Null);
        button.style.color = c; button.style.borderTopColor = c; button.style.borderBottomColor = c; button.style.borderLeftColor = c; button.style.borderRightColor = c;
    }
}
