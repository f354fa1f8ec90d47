/*
 * Holds a material's shader name and its properties keyed by generic property. Each kind of
 * property lives in a dictionary that is created only on the first set of that kind. Getters
 * return zero-valued defaults when the dictionary or key is missing, so readers need no null
 * checks. Setters overwrite existing entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity material.</summary>
    public class Material : ObjectBase
    {
        /// <summary>
        /// Read once from the Unity material's shader in the constructor.
        /// </summary>
        public string ShaderName { get; private set; }

        /// <summary>
        /// Null until the first SetColor or SetFloat of that kind; reading through GetColor or
        /// GetFloat avoids handling the null.
        /// </summary>
        public Dictionary<GenericMaterialProperty, Color> Colors { get; private set; }
        public Dictionary<GenericMaterialProperty, float> Floats { get; private set; }

        public Dictionary<GenericMaterialProperty, Texture> Textures { get; private set; }

        public Dictionary<GenericMaterialProperty, Vector4> Vectors { get; private set; }

        public Material(AssetWriterContext assetWriterContext, UnityEngine.Material material) : base(assetWriterContext, material.name)
        {
            ShaderName = material.shader.name;
        }

        /// <summary>Returns a Color property from the material.</summary>
        public Color GetColor(GenericMaterialProperty genericMaterialProperty)
        {
            if (Colors == null)
            {
                // A default Color is (0,0,0,0), transparent black, which is the same result as a
                // missing key.
                return new Color();
            }

            return Colors.TryGetValue(genericMaterialProperty, out var value) ? value : new Color();
        }

        /// <summary>Returns a Float property from the material.</summary>
        public float GetFloat(GenericMaterialProperty genericMaterialProperty)
        {
            if (Floats == null)
            {
                return 0;
            }

            return Floats.TryGetValue(genericMaterialProperty, out var value) ? value : 0.0f;
        }

        /// <summary>Sets a new Color property to the material.</summary>
        public void SetColor(GenericMaterialProperty genericMaterialProperty, Color color)
        {
            if (Colors == null)
            {
                Colors = new Dictionary<GenericMaterialProperty, Color>();
            }
            // Indexer assignment replaces an earlier value for the same property, where Add would
            // throw.
            Colors[genericMaterialProperty] = color;
        }

        /// <summary>Sets a new float property to the material.</summary>
        public void SetFloat(GenericMaterialProperty genericMaterialProperty, float value)
        {
            if (Floats == null)
            {
                Floats = new Dictionary<GenericMaterialProperty, float>();
            }
            Floats[genericMaterialProperty] = value;
        }

        /// <summary>Sets a new texture property to the material.</summary>
        public void SetTexture(GenericMaterialProperty genericMaterialProperty, Texture texture)
        {
            // GetTextureData returns null when textures are not exported or cannot be converted;
            // ignoring null here means such a result never clears an earlier texture and never
            // creates the dictionary.
            if (texture == null)
            {
                return;
            }
            if (Textures == null)
            {
                Textures = new Dictionary<GenericMaterialProperty, Texture>();
            }
            Textures[genericMaterialProperty] = texture;
        }
    }
}
