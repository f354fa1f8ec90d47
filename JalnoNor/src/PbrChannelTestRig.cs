using System.IO;
using UnityEngine;

/// <summary>
/// Owns the test rig: one surface, one studio environment, one camera, one sampler. Changing the tonemap only
/// changes the camera's display settings (the textures and the surface are untouched); changing
/// the environment rotation only edits the sky rotation.
/// </summary>
public class PbrChannelTestRig : MonoBehaviour
{
    public string channel = "roughness";
    /// <summary>Display tonemap mode handed to the test camera.</summary>
    public int tonemapMode;

    /// <summary>Diffuse IBL weight written to the surface material's _DiffuseIBL.</summary>
    public float diffuseIBL = 1f;
    /// <summary>
    /// -1 marks "not yet applied", so the first LateUpdate pushes the value without scheduling a
    /// recapture.
    /// </summary>
    private float builtDiffuse = -1f;

    /// <summary>Variant string, applied to the surface and the camera.</summary>
    public string variant = "";
    /// <summary>
    /// "~" differs from any variant seen at startup only until Awake sets builtVariant.
    /// </summary>
    private string builtVariant = "~";

    /// <summary>The sweep: comma-separated variants. After every capture the rig moves to the
    /// next one until the last is reached.</summary>
    public string variantSweep = "p1,p1-c000000,p1-cffffff-m1-t2-e0.25";

    public string inputFile = "PbrChannelTest/Inputs/ramp8.png";
    public string captureFolder = "PbrChannelTest/Captures";
    public bool autoCaptureEnabled;
    public int autoCaptureFrame = 15;
    public int captureCount;
    public string lastCapturePath = "";
    public string lastReport = "";

    private string builtChannel = "";
    private int builtTonemap = -1;
    private int frames;
    // -9999 = "no rotation has been recorded yet"; 0 is a valid rotation and would mask the first load.
    private float builtRotation = -9999f;
    private int recaptureAtFrame = -1;
    private string openedChannel = "";
    public int sweepIndex;
    public int variantPmrem;
    public int variantTonemap = -1;
    public float variantExposure = 1f;

    public PbrChannelTestSsaoOff ssaoOff;
    public PbrChannelTestEnvironment environment;
    public PbrChannelTestSurface surface;
    public PbrChannelTestCamera testCamera;
    public PbrChannelTestSampler sampler;
    public PbrChannelTestLauncher launcher;

    public string TestId()
    {
        // Dots are replaced so that file names stay free of extra periods; for example "p1-e0.25"
        // becomes "roughness_p1-e0p25".
        return channel + (string.IsNullOrEmpty(variant) ? "" : "_" + variant.Replace('.', 'p'));
    }

    /// <summary>Parse the variant string into the surface + camera settings. Recognised tokens
    /// are `cRRGGBB` (base-colour tint), `mX` (metal base), `tN` (display tonemap),
    /// `bX` (three IBL weight), `pN` (reflection source) and `eX.X` (exposure multiplier).
    ///
    /// Unrecognised or unparsable tokens are ignored.</summary>
    public void ApplyVariant()
    {
        // Every field is reset first, so a variant that omits a token falls back to the default
        // rather than keeping the previous variant's value.
        surface.baseColor = "";
        surface.metalBase = -1f;
        surface.threeIBL = 0f;
        // Variant-local display controls. These are reset before parsing and therefore
        // apply ONLY to a variant that names them.
        variantTonemap = -1;
        variantExposure = 1f;
        variantPmrem = 0;
        // Tokens are split on '-', so a negative number cannot be written inside a token.
        string[] toks = variant.Split('-');
        for (int t = 0; t < toks.Length; t++)
        {
            string k = toks[t].Trim();
            // Single-letter tokens carry no value and are skipped; a later token with the same
            // letter overrides an earlier one.
            if (k.Length < 2) continue;
            if (k[0] == 'c') surface.baseColor = k.Substring(1);
            else if (k[0] == 'm')
            {
                float m;
                if (float.TryParse(k.Substring(1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out m))
                    surface.metalBase = m;
            }
            else if (k[0] == 't')
            {
                float mode;
                if (float.TryParse(k.Substring(1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out mode))
                {
                    // The value is parsed as a float and truncated, so "t2.7" selects mode 2.
                    variantTonemap = (int)mode;
                }
            }
            else if (k[0] == 'b')
            {
                float b;
                if (float.TryParse(k.Substring(1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out b))
                    surface.threeIBL = b;
            }
            else if (k[0] == 'p')
            {
                float p;
                if (float.TryParse(k.Substring(1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out p))
                    variantPmrem = (int)p;
            }
            else if (k[0] == 'e')
            {
                float e;
                if (float.TryParse(k.Substring(1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out e))
                    variantExposure = e;
            }
        }
    }

    public string RepoRoot()
    {
        return Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
    }

    // ------------------------------------------------------------------ lifecycle

    void Awake()
    {
        // Background running keeps LateUpdate and auto-capture going while the browser opened by
        // the launcher has focus.
        Application.runInBackground = true;

        // The test owns the entire pipeline: no Unity light contributes.
        foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            l.enabled = false;
        }

        ssaoOff = gameObject.AddComponent<PbrChannelTestSsaoOff>();
        // SSAO must be disabled before the first render, or the captured ramp would include
        // occlusion that the browser renderer lacks.
        ssaoOff.DisableAll();

        environment = gameObject.AddComponent<PbrChannelTestEnvironment>();
        surface = gameObject.AddComponent<PbrChannelTestSurface>();
        testCamera = gameObject.AddComponent<PbrChannelTestCamera>();
        sampler = gameObject.AddComponent<PbrChannelTestSampler>();
        launcher = gameObject.AddComponent<PbrChannelTestLauncher>();

        // The sweep file: `channel=` lines set the channel, the first other non-empty,
        // non-comment line holds the comma-separated variants.
        string sw = Path.Combine(RepoRoot(), "PbrChannelTest/sweep.txt");
        if (File.Exists(sw))
        {
            string[] lines = File.ReadAllLines(sw);
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                // Only channel lines that come before the first variant line take effect, because
                // the loop stops there.
                if (l.StartsWith("channel=")) channel = l.Substring(8).Trim();
                else
                {
                    variantSweep = l;   // first variant line wins
                    break;
                }
            }
        }
        sweepIndex = 0;
        // Split always returns at least one element, so an empty sweep gives the empty variant.
        variant = variantSweep.Split(',')[0].Trim();

        surface.channel = channel;
        // ApplyVariant has to run before surface.Build so that the surface is built with the
        // variant's colour and metal settings.
        ApplyVariant(); builtVariant = variant;
        surface.inputPath = Path.Combine(RepoRoot(), inputFile);
        surface.Build();
        builtChannel = channel;

        testCamera.tonemapMode = tonemapMode;
        testCamera.Build();
    }

    void Start()
    {
        environment.repoRoot = RepoRoot();
        // The variant's pN token selects the reflection source.
        environment.reflectionSource = variantPmrem;
        // Install happens in Start, after Awake has chosen the variant, so reflectionSource
        // already holds the variant's pN value.
        environment.Install();
    }

    void LateUpdate()
    {
        frames++;

        // Refresh the environment once more after the first few frames.
        if (frames == 3)
        {
            // The refresh on frame 3 recomputes the ambient and the probe once the scene has
            // rendered; auto-capture at frame 15 comes after it.
            environment.Refresh();
        }

        if (channel != builtChannel || variant != builtVariant)
        {
            ApplyVariant(); builtVariant = variant;   // variant drives surface/camera too
            // A variant can change the reflection source; re-bind it.
            if (environment.reflectionSource != variantPmrem)
            {
                environment.reflectionSource = variantPmrem;
                environment.Refresh();
            }
            surface.channel = channel;
            surface.Bind();
            builtChannel = channel;
            // The five-frame delay lets the probe and the rebound material settle before the
            // recapture.
            recaptureAtFrame = frames + 5;
        }
        if (tonemapMode != builtTonemap)
        {
            // Schedule a recapture so the change is captured.
            if (builtTonemap != -1) recaptureAtFrame = frames + 3;
            builtTonemap = tonemapMode;
        }

        // A change of the environment rotation also schedules a recapture.
        if (!Mathf.Approximately(environment.rotationDegrees, builtRotation))
        {
            // The -9000 threshold skips the first recording, which only replaces the -9999
            // sentinel.
            if (builtRotation > -9000f) recaptureAtFrame = frames + 5;
            builtRotation = environment.rotationDegrees;
        }

        // diffuseIBL is a shader property: swap it without a rebuild,
        // and schedule a recapture.
        if (!Mathf.Approximately(diffuseIBL, builtDiffuse))
        {
            if (builtDiffuse >= 0f) recaptureAtFrame = frames + 3;
            builtDiffuse = diffuseIBL;
            surface.diffuseIBL = diffuseIBL;
            if (surface.material != null) surface.material.SetFloat("_DiffuseIBL", diffuseIBL);
        }

        // A tN token in the variant overrides the rig's tonemap for that variant only, and
        // exposure always comes from the variant (default 1).
        testCamera.tonemapMode = variantTonemap >= 0 ? variantTonemap : tonemapMode;
        testCamera.exposure = variantExposure;
        testCamera.RenderNow();

        // Capture once at autoCaptureFrame and again whenever a change scheduled a recapture.
        bool hit = frames == autoCaptureFrame || frames == recaptureAtFrame;
        // The frame guard discards recaptures scheduled before autoCaptureFrame, so the first
        // capture is never earlier than that frame.
        if (autoCaptureEnabled && hit && frames >= autoCaptureFrame)
        {
            Capture();
        }
    }

    /// <summary>Capture the current test state and measure it.</summary>
    public void Capture()
    {
        // The extra render makes the readback reflect the settings applied in this same frame.
        testCamera.RenderNow();
        Texture2D img = testCamera.ReadBack();

        string dir = Path.Combine(RepoRoot(), captureFolder);
        Directory.CreateDirectory(dir);
        string png = Path.Combine(dir, "unity_" + TestId() + ".png");
        File.WriteAllBytes(png, img.EncodeToPNG());
        lastCapturePath = png;

        string stat = sampler.Measure(img, testCamera.cam);
        // The readback texture is created per capture and destroyed once it has been sampled, to
        // avoid leaking a texture each time.
        Destroy(img);

        // Ambient SH, evaluated up and forward.
        Vector3[] dirs = { Vector3.up, Vector3.forward };
        Color[] amb = new Color[2];
        RenderSettings.ambientProbe.Evaluate(dirs, amb);

        var sb = new System.Text.StringBuilder();
        sb.Append("===== PBR CHANNEL TEST (Unity / SMP_PBR) =====\n");
        sb.Append("test      : ").Append(TestId()).Append('\n');
        sb.Append("tonemap   : ").Append(testCamera.ModeName()).Append('\n');
        sb.Append("surface   : ").Append(surface.lastNote).Append('\n');
        sb.Append("camera    : ").Append(testCamera.lastNote).Append('\n');
        sb.Append("env       : ").Append(environment.lastNote).Append('\n');
        sb.Append("ambient SH: up=").Append(amb[0]).Append(" +z=").Append(amb[1]).Append('\n');
        sb.Append("ssao off  : ").Append(ssaoOff.disabledCount).Append(" feature(s)\n");
        sb.Append("capture   : ").Append(lastCapturePath).Append('\n');
        sb.Append(stat);
        sb.Append("==============================================");

        // Open the comparison page once per test case.
        captureCount++;
        // A new tab opens only when the test id changes, so each variant of the sweep gets its own
        // page.
        if (openedChannel != TestId())
        {
            launcher.Reopen(RepoRoot(), channel, variant);
            openedChannel = TestId();
        }
        sb.Append("\npage      : ").Append(launcher.lastNote);

        lastReport = sb.ToString();

        // Persist next to the PNG so a headless run leaves a complete artefact set.
        string txt = Path.Combine(dir, "unity_" + TestId() + ".txt");
        File.WriteAllText(txt, lastReport);

        // Advance to the next variant of the sweep; LateUpdate applies it.
        string[] sv = variantSweep.Split(',');
        // The last variant is never advanced past, so after it the rig just stays on it and no
        // further change triggers a capture.
        if (sweepIndex + 1 < sv.Length)
        {
            sweepIndex++;
            variant = sv[sweepIndex].Trim();
        }

        Debug.Log(lastReport);
    }
}
