// Stand-in for UnityEngine.Renderer (Unity engine, not available here): keeps materials, property blocks and settings; world bounds are computed; draws nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        HashSet<Material> instances = new HashSet<Material>();
        MaterialPropertyBlock block;
        Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? customBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Always false in this stub, since nothing here batches meshes; Unity reports true for a
        /// renderer that static batching has combined.
        /// </summary>
        public bool isPartOfStaticBatch => false;

        // Unity reports whether any camera saw the renderer in its last frame; no camera renders here.
        public bool isVisible => false;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0)
                {
                    mats = new Material[1];
                }
                mats[0] = value;
            }
        }

        // Reading material(s) gives this renderer its own copies of the shared materials, as Unity does.
        public Material material
        {
            get { return mats.Length > 0 ? Own(0) : null; }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    Own(i);
                }
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }

        // A copy shares the materials but owns none of them, and keeps its own property blocks.
        internal override void ResetForClone()
        {
            base.ResetForClone();
            instances = new HashSet<Material>();
            blocks = new Dictionary<int, MaterialPropertyBlock>(blocks);
        }

        Material Own(int index)
        {
            Material m = mats[index];
            if (m != null && !instances.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                instances.Add(m);
                mats[index] = m;
            }
            return m;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(mats);
        }

        public bool HasPropertyBlock() => block != null || blocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = Copy(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                blocks.Remove(materialIndex);
            }
            else
            {
                blocks[materialIndex] = Copy(properties);
            }
        }

        static MaterialPropertyBlock Copy(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                return null;
            }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            return copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block == null)
            {
                dest.Clear();
            }
            else
            {
                dest.CopyFrom(block);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            MaterialPropertyBlock b;
            if (blocks.TryGetValue(materialIndex, out b))
            {
                dest.CopyFrom(b);
            }
            else
            {
                dest.Clear();
            }
        }

        /// <summary>
        /// The base stub knows no mesh, so localBounds, and bounds unless a value is assigned, give
        /// an empty box. Unity reports the box of the mesh being drawn.
        /// </summary>
        internal virtual Bounds LocalMeshBounds => new Bounds();

        public Bounds localBounds
        {
            get { return LocalMeshBounds; }
        }

        internal virtual Bounds WorldBounds => TransformBounds(LocalMeshBounds, transform.localToWorldMatrix);

        // The axis-aligned box in world space around the local bounds as the transform places them.
        public Bounds bounds
        {
            get { return customBounds ?? WorldBounds; }
            set { customBounds = value; }
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 center = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 size = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                size[i] = 2f * (Mathf.Abs(m[i, 0]) * e.x + Mathf.Abs(m[i, 1]) * e.y + Mathf.Abs(m[i, 2]) * e.z);
            }
            return new Bounds(center, size);
        }
    }
}
