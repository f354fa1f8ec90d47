/*
 * Lets a user pick a file in a Windows open-file dialog and spawns a GameObject whose
 * GaussianSplatRenderer loads that file at runtime in stochastic mesh mode. Shader, compute and
 * material references come from the inspector fields, then from any GaussianSplatRenderer already
 * in the scene, then by shader name. EnsureDefaultReferences repeats this on Awake, Start and
 * OnEnable, and again before each load. In play mode Start finds or builds a top-right button,
 * adding a Canvas and EventSystem when missing, and wires it to OpenFileSelectionDialog, which
 * hands the chosen path to LoadSplat.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using GaussianSplattingTorsavan.Runtime;

namespace JalsaVo
{
    /// <summary>
    /// ExecuteAlways makes Awake, OnEnable and Start run in edit mode too. Start builds the button
    /// only while playing, but OnEnable wires an already assigned button in both modes.
    /// </summary>
    [ExecuteAlways]
    public class GaussianSplatRuntimeLoader : MonoBehaviour
    {
        /// <summary>
        /// If this is null and createButtonOnStart is set, EnsureButton fills it in play mode. It
        /// uses a canvas child named LoadGaussianSplatButton if one exists, otherwise it builds a
        /// new button.
        /// </summary>
        [Header("UI Reference")]
        [Tooltip("Button in the top right corner. Auto-created if null.")]
        public Button loadButton;
        /// <summary>
        /// If null, EnsureButton tries a Canvas on this object or its ancestors, then the first
        /// Canvas in the scene, and otherwise creates a screen-space overlay canvas.
        /// </summary>
        public Canvas targetCanvas;

        [Header("Runtime Options")]
        public bool createButtonOnStart = true;
        /// <summary>
        /// The button's anchors and pivot are both (1,1), so this is an offset from the top-right
        /// corner. For example, (-16,-16) puts the button's top-right corner 16 units left of and
        /// below the canvas corner.
        /// </summary>
        public Vector2 buttonPosition = new Vector2(-16f, -16f);
        /// <summary>
        /// Becomes sizeDelta. With both anchors at one point, that equals width and height, here
        /// 190 by 34.
        /// </summary>
        public Vector2 buttonSize = new Vector2(190f, 34f);

        [Header("Gaussian Splat Shaders & Compute")]
        public Shader shaderSplats;
        public Shader shaderComposite;
        public Shader shaderDebugPoints;
        public Shader shaderDebugBoxes;
        /// <summary>
        /// This field has no fallback by name. It stays null unless it is assigned or found on an
        /// existing renderer.
        /// </summary>
        public ComputeShader csSplatUtilities;

        /// <summary>
        /// Used only as a template: each LoadSplat builds a new Material from it. If it is null,
        /// LoadSplat falls back to a shader named StochasticAmplifyURP.
        /// </summary>
        [Header("Stochastic Splat Material Template")]
        [Tooltip("Material reference to M_StochasticSplat (or shader with matching parameters)")]
        public Material stochasticSplatMaterial;

        #region Win32 OpenFileDialog P/Invokes
        /// <summary>
        /// Shows the Windows common open-file dialog and blocks until it closes. It returns false
        /// on cancel or error. These imports only resolve on Windows.
        /// </summary>
        [DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

        /// <summary>
        /// Supplies the owner handle so the dialog opens modal to the active window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Declared as a sequential-layout class, so the marshaller passes it by reference as the
        /// OPENFILENAME struct. The field order must match that struct exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class OpenFileName
        {
            /// <summary>
            /// Must hold Marshal.SizeOf of this class before the call; OpenFileSelectionDialog sets
            /// it.
            /// </summary>
            public int structSize = 0;
            public IntPtr dlgOwner = IntPtr.Zero;
            public IntPtr instance = IntPtr.Zero;
            public String filter = null;
            public String customFilter = null;
            public int maxCustFilter = 0;
            public int filterIndex = 0;
            /// <summary>
            /// Buffer that the dialog writes the selected path into. maxFile gives its capacity in
            /// characters.
            /// </summary>
            public String file = null;
            public int maxFile = 0;
            public String fileTitle = null;
            public int maxFileTitle = 0;
            public String initialDir = null;
            public String title = null;
            public int flags = 0;
            public short fileOffset = 0;
            public short fileExtension = 0;
            public String defExt = null;
            public IntPtr custData = IntPtr.Zero;
            public IntPtr hook = IntPtr.Zero;
            public String templateName = null;
            /// <summary>
            /// These trailing fields are part of the size reported in structSize.
            /// </summary>
            public IntPtr reservedPtr = IntPtr.Zero;
            public int reservedInt = 0;
            public int flagsEx = 0;
        }
        #endregion

        private void Awake()
        {
            EnsureDefaultReferences();
        }

        /// <summary>
        /// Runs EnsureDefaultReferences again after Awake, so renderers that appeared in between
        /// can still serve as sources.
        /// </summary>
        private void Start()
        {
            EnsureDefaultReferences();
            if (createButtonOnStart && Application.isPlaying)
            {
                EnsureButton();
            }
        }

        /// <summary>
        /// Listeners do not stack on repeated enables, because WireButton removes before it adds.
        /// </summary>
        private void OnEnable()
        {
            EnsureDefaultReferences();
            WireButton();
        }

        /// <summary>
        /// The scene scan runs only when shaderSplats, csSplatUtilities or the material is missing.
        /// When it runs, it can also fill the other three shaders. Each field keeps the first
        /// non-null value in the unsorted result, so with several renderers that differ, which one
        /// wins is not defined. The name lookups afterwards cover only the four shaders.
        /// Shader.Find returns null when no shader of that name is available, leaving the field
        /// null.
        /// </summary>
        public void EnsureDefaultReferences()
        {
            if (shaderSplats == null || csSplatUtilities == null || stochasticSplatMaterial == null)
            {
                // Inactive objects are included, so disabled renderers still count as sources.
                GaussianSplatRenderer[] existing = FindObjectsByType<GaussianSplatRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var renderer in existing)
                {
                    if (shaderSplats == null && renderer.m_ShaderSplats != null) shaderSplats = renderer.m_ShaderSplats;
                    if (shaderComposite == null && renderer.m_ShaderComposite != null) shaderComposite = renderer.m_ShaderComposite;
                    if (shaderDebugPoints == null && renderer.m_ShaderDebugPoints != null) shaderDebugPoints = renderer.m_ShaderDebugPoints;
                    if (shaderDebugBoxes == null && renderer.m_ShaderDebugBoxes != null) shaderDebugBoxes = renderer.m_ShaderDebugBoxes;
                    if (csSplatUtilities == null && renderer.m_CSSplatUtilities != null) csSplatUtilities = renderer.m_CSSplatUtilities;
                    if (stochasticSplatMaterial == null && renderer.m_MatStochastic != null) stochasticSplatMaterial = renderer.m_MatStochastic;
                }
            }

            // Default shader references by name if still missing
            if (shaderSplats == null) shaderSplats = Shader.Find("Gaussian Splatting/Render Splats");
            if (shaderComposite == null) shaderComposite = Shader.Find("Hidden/Gaussian Splatting/Composite");
            if (shaderDebugPoints == null) shaderDebugPoints = Shader.Find("Gaussian Splatting/Debug/Render Points");
            if (shaderDebugBoxes == null) shaderDebugBoxes = Shader.Find("Gaussian Splatting/Debug/Render Boxes");
        }

        /// <summary>
        /// Removing the listener before adding it keeps exactly one OpenFileSelectionDialog
        /// listener, however often this is called.
        /// </summary>
        public void WireButton()
        {
            if (loadButton != null)
            {
                loadButton.onClick.RemoveListener(OpenFileSelectionDialog);
                loadButton.onClick.AddListener(OpenFileSelectionDialog);
            }
        }

        /// <summary>
        /// Lookup order: the assigned button, then a canvas child with the fixed name, then a new
        /// button. Calling this repeatedly never creates duplicates.
        /// </summary>
        public void EnsureButton()
        {
            if (loadButton != null)
            {
                WireButton();
                return;
            }

            if (targetCanvas == null)
            {
                targetCanvas = GetComponentInParent<Canvas>();
                if (targetCanvas == null)
                {
                    targetCanvas = FindFirstObjectByType<Canvas>();
                }
            }

            if (targetCanvas == null)
            {
                // GraphicRaycaster is what lets the new canvas receive pointer clicks.
                GameObject canvasGo = new GameObject("Gaussian Splat Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                targetCanvas = canvasGo.GetComponent<Canvas>();
                targetCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            }

            // Without an EventSystem, UI buttons get no clicks. One with a StandaloneInputModule
            // is added only if none exists in the scene.
            if (FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.EventSystems.StandaloneInputModule));
            }

            // Transform.Find searches only the canvas's direct children by name. If that child has
            // no Button, loadButton ends up null and WireButton does nothing.
            Transform existing = targetCanvas.transform.Find("LoadGaussianSplatButton");
            if (existing != null)
            {
                loadButton = existing.GetComponent<Button>();
                WireButton();
                return;
            }

            GameObject buttonGo = new GameObject("LoadGaussianSplatButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            // Passing false keeps the local layout values, not the world position.
            buttonGo.transform.SetParent(targetCanvas.transform, false);

            RectTransform rt = buttonGo.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = buttonPosition;
            rt.sizeDelta = buttonSize;

            Image img = buttonGo.GetComponent<Image>();
            // Dark base color of the button background.
            img.color = new Color(0.14f, 0.14f, 0.18f, 0.95f);

            loadButton = buttonGo.GetComponent<Button>();
            loadButton.targetGraphic = img;

            ColorBlock colors = loadButton.colors;
            // The tint multiplies the Image color. White leaves the base at (0.14,0.14,0.18),
            // while the highlighted tint gives about (0.05,0.06,0.09).
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.35f, 0.40f, 0.50f, 1f);
            colors.pressedColor = new Color(0.20f, 0.25f, 0.35f, 1f);
            colors.selectedColor = Color.white;
            // ColorBlock is a struct, so the edited copy must be assigned back.
            loadButton.colors = colors;

            GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            textGo.transform.SetParent(buttonGo.transform, false);

            RectTransform textRt = textGo.GetComponent<RectTransform>();
            // Stretched anchors with a zero sizeDelta make the text fill the whole button.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.sizeDelta = Vector2.zero;

            Text uiText = textGo.GetComponent<Text>();
            uiText.text = "LOAD GAUSSIAN SPLAT";
            // The Arial font is used only if the first lookup returns null.
            uiText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            uiText.fontSize = 11;
            uiText.fontStyle = FontStyle.Bold;
            uiText.alignment = TextAnchor.MiddleCenter;
            uiText.color = new Color(0.9f, 0.92f, 0.98f, 1f);

            WireButton();
        }

        /// <summary>
        /// If the dialog is cancelled, selectedPath stays null and nothing is loaded.
        /// </summary>
        public void OpenFileSelectionDialog()
        {
            string selectedPath = null;

            OpenFileName ofn = new OpenFileName();
            ofn.structSize = Marshal.SizeOf(ofn);
            ofn.dlgOwner = GetActiveWindow();

            // Pairs of display text and pattern are separated by null characters, and the list
            // ends with a double null.
            ofn.filter = "Gaussian Splat Files (*.ply;*.spz;*.szp)\0*.ply;*.spz;*.szp\0All Files (*.*)\0*.*\0\0";
            // 2048 null characters: the dialog sees no initial file name and has room for a path
            // that long.
            ofn.file = new string(new char[2048]);
            ofn.maxFile = ofn.file.Length;
            ofn.fileTitle = new string(new char[64]);
            ofn.maxFileTitle = ofn.fileTitle.Length;
            ofn.initialDir = Application.dataPath;
            ofn.title = "Select Gaussian Splat (PLY/SPZ/SZP)";
            // OFN_EXPLORER(0x80000) | OFN_FILEMUSTEXIST(0x1000) | OFN_PATHMUSTEXIST(0x800) | OFN_NOCHANGEDIR(0x8)
            ofn.flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000008; 

            bool success = GetOpenFileName(ofn);
            if (success)
            {
                // The path comes back in the buffer followed by padding. For example,
                // C:\x\a.ply\0\0… is cut at the first null to give C:\x\a.ply, then converted to
                // C:/x/a.ply.
                selectedPath = ofn.file;
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    int nullIndex = selectedPath.IndexOf('\0');
                    if (nullIndex >= 0)
                    {
                        selectedPath = selectedPath.Substring(0, nullIndex);
                    }
                    selectedPath = selectedPath.Replace('\\', '/');
                }
            }

            if (!string.IsNullOrEmpty(selectedPath))
            {
                LoadSplat(selectedPath);
            }
        }

        /// <summary>
        /// Returns null only when the path is empty or the file does not exist, and nothing is
        /// created then. A failed load still returns the new GameObject.
        /// </summary>
        public GameObject LoadSplat(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Debug.LogError($"[GaussianSplatRuntimeLoader] File not found or empty: {filePath}");
                return null;
            }

            // Ensure shaders and compute shader are loaded
            EnsureDefaultReferences();

            // 1. Create a new GameObject to hold the Gaussian Splat
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // Named after the file without its extension, and created at the scene root.
            GameObject splatGo = new GameObject(fileName);

            // 2. Add GaussianSplatRenderer component
            GaussianSplatRenderer renderer = splatGo.AddComponent<GaussianSplatRenderer>();

            // Copy shader and compute shader references from the helper
            renderer.m_ShaderSplats = shaderSplats;
            // m_MatStochastic is not copied from the field here; it gets a per-file copy further
            // down.
            renderer.m_ShaderComposite = shaderComposite;
            renderer.m_ShaderDebugPoints = shaderDebugPoints;
            renderer.m_ShaderDebugBoxes = shaderDebugBoxes;
            renderer.m_CSSplatUtilities = csSplatUtilities;

            // Set to load the original file path
            renderer.m_LoadingMode = GaussianSplatRenderer.SplatLoadingMode.OriginalSource;
            // OriginalSource makes the renderer load from this external path.
            renderer.m_ExternalFilePath = filePath;

            // Assign stochastic camera to the scene's active camera or JalsaVoRealtime camera
            JalsaVoRealtime torsavan = FindFirstObjectByType<JalsaVoRealtime>(FindObjectsInactive.Include);
            // The lookup above includes inactive objects. targetCamera stays null when no camera
            // is found either way.
            Camera targetCamera = null;

            // The camera on the JalsaVoRealtime object is preferred. Camera.main is used next,
            // and it is null if no camera is tagged MainCamera.
            if (torsavan != null)
            {
                targetCamera = torsavan.GetComponent<Camera>();
            }

            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            // A null camera is passed on unchanged, both here and to ForceStochasticUpdate.
            renderer.m_StochasticCamera = targetCamera;
            renderer.m_RenderMode = GaussianSplatRenderer.RenderMode.StochasticMesh;

            // Instantiate a material copy for this splat renderer to avoid sharing properties between multiple splats
            Material materialInstance = null;
            if (stochasticSplatMaterial != null)
            {
                materialInstance = new Material(stochasticSplatMaterial);
                // For example, template M_StochasticSplat and file scene give
                // M_StochasticSplat_scene.
                materialInstance.name = stochasticSplatMaterial.name + "_" + fileName;
            }
            else
            {
                Shader stochasticShader = Shader.Find("StochasticAmplifyURP");
                if (stochasticShader != null)
                {
                    materialInstance = new Material(stochasticShader);
                    materialInstance.name = "M_StochasticSplat_" + fileName;
                }
            }
            // Null when there is neither a template nor the named shader. The MeshRenderer then
            // keeps its default material.
            renderer.m_MatStochastic = materialInstance;

            // Load PLY/SPZ/SZP data
            bool success = renderer.LoadOrReloadAsset();
            // This result only affects logging. On failure, CreateStochasticResources, the
            // MeshRenderer setup and the forced update below still run.
            if (!success)
            {
                Debug.LogError($"[GaussianSplatRuntimeLoader] Failed to load splat from: {filePath}");
            }

            // Create runtime stochastic resources
            renderer.CreateStochasticResources();

            // Ensure MeshRenderer exists on the GameObject to render the stochastic node
            MeshRenderer meshRenderer = renderer.GetComponent<MeshRenderer>();
            // A MeshRenderer is added only if the object does not already have one.
            if (meshRenderer == null)
            {
                meshRenderer = renderer.gameObject.AddComponent<MeshRenderer>();
            }

            if (materialInstance != null)
            {
                // sharedMaterial assigns this per-splat copy directly instead of having .material
                // create another instance.
                meshRenderer.sharedMaterial = materialInstance;
            }

            // Cast shadows from both sides of the mesh
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;

            // Trigger an initial stochastic render pass so the splat appears immediately
            renderer.ForceStochasticUpdate(targetCamera);

            // Name GameObject after file
            splatGo.name = fileName;

            // Register this new splat with the JalsaVoRealtime component
            if (torsavan != null)
            {
                // The list is rebuilt from every active renderer in the scene, unsorted, rather
                // than appended to. Inactive renderers are left out, unlike in the earlier
                // lookups.
                torsavan.gaussianSplatRenderers = FindObjectsByType<GaussianSplatRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            }

            // Logged even after a failed load, together with whatever splatCount holds.
            Debug.Log(
                $"[GaussianSplatRuntimeLoader] Successfully loaded Gaussian Splat '{fileName}' " +
                $"from {filePath} with {renderer.splatCount} splats.");

            return splatGo;
        }
    }
}
