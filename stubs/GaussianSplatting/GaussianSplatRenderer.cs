// Stand-in for GaussianSplattingTorsavan.Runtime.GaussianSplatRenderer (Gaussian-splat package, not available here): holds its asset and settings, loads splat files through GaussianDataConverter, draws nothing.
using GaussianSplattingTorsavan.Runtime.Utils;
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime
{
    public class GaussianSplatRenderer : MonoBehaviour
    {
        public enum SplatLoadingMode
        {
            Asset,
            OriginalSource
        }

        public enum RenderMode
        {
            Splats,
            StochasticMesh
        }

        public GaussianSplatAsset m_Asset;
        public SplatLoadingMode m_LoadingMode;
        public string m_ExternalFilePath;
        public RenderMode m_RenderMode;
        public Camera m_StochasticCamera;
        public Material m_MatStochastic;
        public Shader m_ShaderSplats;
        public Shader m_ShaderComposite;
        public Shader m_ShaderDebugPoints;
        public Shader m_ShaderDebugBoxes;
        public ComputeShader m_CSSplatUtilities;

        GaussianSplatAsset loadedAsset;

        public GaussianSplatAsset asset
        {
            get { return m_Asset; }
        }

        /// <summary>The splats of the asset in use; 0 without a valid asset.</summary>
        public int splatCount
        {
            get { return m_Asset != null && m_Asset.hasValidData ? m_Asset.splatCount : 0; }
        }

        /// <summary>
        /// In OriginalSource mode reads m_ExternalFilePath again into a new asset (replacing one this
        /// renderer made before); otherwise keeps m_Asset. True when the asset in use has splats.
        /// </summary>
        public bool LoadOrReloadAsset()
        {
            if (m_LoadingMode == SplatLoadingMode.OriginalSource)
            {
                GaussianSplatAsset read = string.IsNullOrEmpty(m_ExternalFilePath) ? null : GaussianDataConverter.ConvertFileToAsset(
                    m_ExternalFilePath, GaussianSplatAsset.VectorFormat.Norm11, GaussianSplatAsset.VectorFormat.Norm11,
                    GaussianSplatAsset.ColorFormat.Norm8x4, GaussianSplatAsset.SHFormat.Norm6);
                if (loadedAsset != null && loadedAsset != read)
                {
                    DestroyImmediate(loadedAsset);
                }
                loadedAsset = read;
                m_Asset = read;
            }
            return splatCount > 0;
        }

        // The stochastic mesh and sorting are GPU work, which this stand-in does not do.
        public void CreateStochasticResources()
        {
        }

        public void UpdateStochasticMesh(Camera camera, bool force)
        {
        }

        public void ForceStochasticUpdate(Camera camera)
        {
            UpdateStochasticMesh(camera, true);
        }

        void OnDestroy()
        {
            if (loadedAsset != null)
            {
                DestroyImmediate(loadedAsset);
                loadedAsset = null;
            }
        }
    }
}
