// Stand-in for XDPaint.PaintManager (XDPaint package, not available here): sets up a painted object's layers, history, brush and tools and shows the layer stack through its material; painting is GPU work and draws nothing; the layers are blended on the CPU.
using System;
using UnityEngine;
using XDPaint.Controllers;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Core.Materials;
using XDPaint.Core.PaintObject;
using XDPaint.States;
using XDPaint.Tools;

namespace XDPaint
{
    public class PaintManager : MonoBehaviour, Core.IDisposable
    {
        private const int DefaultTextureSize = 2048;

        public GameObject ObjectForPainting;
        public int SubMesh;
        public bool CopySourceTextureToLayer = true;
        public bool SkipMeshRaycastData;
        public Paint Material = new Paint();

        private PaintTool tool = PaintTool.Brush;
        private RenderTexture result;
        private Renderer targetRenderer;

        public event Action<PaintManager> OnInitialized;

        public bool Initialized { get; private set; }
        public ILayersController LayersController { get; private set; }
        public IStatesController StatesController { get; private set; }
        public Brush Brush { get; private set; }
        public BasePaintObject PaintObject { get; private set; }
        public ToolsManager ToolsManager { get; private set; }

        public PaintTool Tool
        {
            get { return tool; }
            set
            {
                tool = value;
                ToolsManager?.SetTool(value);
            }
        }

        public void Init()
        {
            if (Initialized)
            {
                DoDispose();
            }
            if (ObjectForPainting == null)
            {
                ObjectForPainting = gameObject;
            }
            targetRenderer = ObjectForPainting.GetComponent<Renderer>();
            if (targetRenderer == null || Material.SourceMaterial == null)
            {
                Debug.LogError("PaintManager: " + ObjectForPainting.name + " has no renderer or source material to paint.");
                return;
            }
            Material.Init();
            Texture source = Material.SourceTexture;
            int width = source != null ? source.width : DefaultTextureSize;
            int height = source != null ? source.height : DefaultTextureSize;

            var states = new StatesController();
            var layers = new LayersController(new LayersMergeController()) { States = states };
            states.OnUndoRedo += () =>
            {
                layers.InvalidatePrefixCache();
                Render();
            };
            layers.Init(width, height);
            states.Disable();
            layers.AddNewLayer("Layer 1");
            if (CopySourceTextureToLayer && source != null)
            {
                layers.SetLayerTexture(0, source);
            }
            states.Enable();
            StatesController = states;
            LayersController = layers;

            result = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            result.name = ObjectForPainting.name + " paint result";
            result.Create();
            Material.SetResultTexture(result);
            if (targetRenderer != null && Material.Material != null)
            {
                UnityEngine.Material[] materials = targetRenderer.sharedMaterials;
                if (SubMesh >= 0 && SubMesh < materials.Length)
                {
                    materials[SubMesh] = Material.Material;
                    targetRenderer.sharedMaterials = materials;
                }
            }

            Brush = new Brush();
            PaintObject = new BasePaintObject(this);
            ToolsManager = new ToolsManager(tool);
            if (!SkipMeshRaycastData)
            {
                RegisterMesh();
            }
            Initialized = true;
            Render();
            OnInitialized?.Invoke(this);
        }

        public void Render()
        {
            if (Initialized && LayersController is LayersController layers)
            {
                layers.Render(result);
            }
        }

        public RenderTexture GetResultRenderTexture()
        {
            return result;
        }

        public Texture2D GetResultTexture(bool hideSelection = false)
        {
            if (result == null)
            {
                return null;
            }
            Render();
            var texture = new Texture2D(result.width, result.height, TextureFormat.ARGB32, false);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = result;
            texture.ReadPixels(new Rect(0, 0, result.width, result.height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            return texture;
        }

        public Ray GetRay(Vector3 screenPosition)
        {
            Camera camera = Camera.main;
            return camera != null ? camera.ScreenPointToRay(screenPosition) : new Ray(screenPosition, Vector3.forward);
        }

        public void DoDispose()
        {
            if (!Initialized)
            {
                return;
            }
            Initialized = false;
            RaycastController.Instance.RemoveMesh(this);
            if (targetRenderer != null && Material.SourceMaterial != null)
            {
                UnityEngine.Material[] materials = targetRenderer.sharedMaterials;
                if (SubMesh >= 0 && SubMesh < materials.Length && materials[SubMesh] == Material.Material)
                {
                    materials[SubMesh] = Material.SourceMaterial;
                    targetRenderer.sharedMaterials = materials;
                }
            }
            (StatesController as Core.IDisposable)?.DoDispose();
            (LayersController as Core.IDisposable)?.DoDispose();
            Brush?.DoDispose();
            Material.DoDispose();
            if (result != null)
            {
                result.Release();
                Destroy(result);
                result = null;
            }
        }

        private void RegisterMesh()
        {
            Mesh mesh = null;
            var skinned = ObjectForPainting.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                var filter = ObjectForPainting.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            RaycastController.Instance.AddMesh(this, ObjectForPainting.transform, mesh);
        }

        private void OnDestroy()
        {
            DoDispose();
        }
    }
}
