using System;
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a group of Unity materials.</summary>
    public class MaterialGroup : ObjectBase
    {
        private readonly Material[] _materials;

        /// <summary>
        /// A null name keeps the group out of the context's name registry.
        /// </summary>
        public MaterialGroup(AssetWriterContext assetWriterContext, UnityEngine.Material[] materials) : base(assetWriterContext, null)
        {
            // With no materials, _materials stays null, Count is 0 and LoadMaterial always throws.
            if (materials == null || materials.Length == 0)
            {
                return;
            }
            foreach (var material in materials)
            {
                if (material == null)
                {
                    Debug.LogWarning($"Found null material");
                }
            }

            // Slots start null and are filled one by one through LoadMaterial.
            _materials = new Material[materials.Length];
        }

        // Gets this group material count.
        public int Count => _materials?.Length ?? 0;
        
        /// <summary>Gets a specific index material from the group.</summary>
        public Material this[int index] => _materials[index];

        /// <summary>Loads a material from the original Unity material.</summary>
        /// <param name="assetWriterContext">The loading asset context.</param>
        /// <param name="index">The Unity material index in the model material array.</param>
        /// <param name="materialMapping">Instantiated material dictionary to be reused by other models.</param>
        /// <param name="unityMaterial">The Unity material to load.</param>
        public Material LoadMaterial(AssetWriterContext assetWriterContext, int index, Dictionary<UnityEngine.Material, Material> materialMapping, UnityEngine.Material unityMaterial)
        {
            if (_materials == null || index < 0 || index >= _materials.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            Material material;
            // Reusing the mapping lets models that share a Unity material share one exported
            // Material and one registered name.
            if (materialMapping.TryGetValue(unityMaterial, out var value))
            {
                material = value;
            }
            else
            {
                material = new Material(assetWriterContext, unityMaterial);
                materialMapping.Add(unityMaterial, material);
            }
            _materials[index] = material;
            return material;
        }
    }
}
