/*
 * Inspector-exposed startup settings for the partial TestSceneSetup component, covering default
 * model loading, light creation, the OBJ and LWO startup tests, the decal subsystem and ambient
 * strength.
 */
using UnityEngine;

public partial class TestSceneSetup : MonoBehaviour
{
    public bool loadDefaultModel = true;
    /// <summary>
    /// A relative path, unlike the absolute paths the two startup-test fields below expect.
    /// </summary>
    public string defaultModelPath = "_Models/PaintBox.obj";
    public bool createLight = true;

    [Header("Fast OBJ Startup Test")]
    [Tooltip("Absolute OBJ path to load at runtime. If set, this skips the default model and loads after the delay below. Only runs when autoLoadModelOnPlay is true.")]
    public string fastObjPath = "";
    /// <summary>
    /// Shared timing: the LWO test's tooltip points at this same delay, so changing it retimes both
    /// tests.
    /// </summary>
    public float fastObjLoadDelaySeconds = 3f;
    public FastObjImporter.AxisConversion fastObjAxisConversion = FastObjImporter.AxisConversion.FlipX;
    public bool importFastObjTextures = true;

    [Header("LWO Startup Test")]
    [Tooltip("Absolute .lwo path to load at runtime (native LWO importer, LWO2 or LWO3). If set, this skips the default model and loads after fastObjLoadDelaySeconds. Only runs when autoLoadModelOnPlay is true; fastObjPath wins if both are set.")]
    public string lwoTestPath = "";
    public bool importLwoTextures = true;
    public bool enableDecalSubsystem = true;
    public float defaultAmbientStrength = 1.0f;
}
