// Stand-in for UnityEngine.Material (Unity engine, not available here): keeps its shader, properties, keywords and tags; draws nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        readonly List<string> keywords = new List<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> disabledPasses = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        internal override Object InstantiateCopy() => new Material(this);

        public int renderQueue
        {
            get { return queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; }
            set { queue = value; }
        }

        public int passCount => shader != null ? shader.passCount : 0;
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        string MainColorName => DeclaredBy("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTextureName => DeclaredBy("_BaseMap") ? "_BaseMap" : "_MainTex";

        bool DeclaredBy(string prop) => shader != null && shader.IndexOf(Shader.PropertyToID(prop)) >= 0;

        public Color color
        {
            get { return GetColor(MainColorName); }
            set { SetColor(MainColorName, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTextureName); }
            set { SetTexture(MainTextureName, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTextureName); }
            set { SetTextureScale(MainTextureName, value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTextureName); }
            set { SetTextureOffset(MainTextureName, value); }
        }

        public string[] shaderKeywords
        {
            get { return keywords.ToArray(); }
            set
            {
                keywords.Clear();
                foreach (string k in value)
                {
                    EnableKeyword(k);
                }
            }
        }

        float Default(int nameID)
        {
            float v;
            return shader != null && shader.DefaultOf(nameID, out v) ? v : 0f;
        }

        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetInt(name, value);
        public void SetInt(int nameID, int value) => props.SetInt(nameID, value);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(name, value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(name, value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public void SetVectorArray(string name, Vector4[] values) => props.SetVectorArray(name, values);
        public void SetVectorArray(int nameID, Vector4[] values) => props.SetVectorArray(nameID, values);
        public void SetVectorArray(string name, List<Vector4> values) => props.SetVectorArray(name, values);
        public void SetVectorArray(int nameID, List<Vector4> values) => props.SetVectorArray(nameID, values);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.HasProperty(nameID) ? props.GetFloat(nameID) : Default(nameID);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (props.Has<Vector4>(nameID) || shader == null || shader.IndexOf(nameID) < 0)
            {
                return props.GetColor(nameID);
            }
            float v = Default(nameID);
            return new Color(v, v, v, 1f);
        }
        public Vector4 GetVector(string name) => GetColor(name);
        public Vector4 GetVector(int nameID) => GetColor(nameID);
        public Matrix4x4 GetMatrix(string name) => props.GetMatrix(name);
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public Texture GetTexture(string name) => props.GetTexture(name);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.HasProperty(nameID) || (shader != null && shader.IndexOf(nameID) >= 0);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => props.HasTexture(nameID) || (shader != null && shader.TextureNames().Contains(Shader.NameOf(nameID)));

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            props.SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = GetST(name);
            props.SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = GetST(name);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = GetST(name);
            return new Vector2(st.z, st.w);
        }

        Vector4 GetST(string name)
        {
            int id = Shader.PropertyToID(name + "_ST");
            return props.HasProperty(id) ? props.GetVector(id) : new Vector4(1f, 1f, 0f, 0f);
        }

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (shader != null)
            {
                names.AddRange(shader.TextureNames());
            }
            foreach (KeyValuePair<int, object> kv in props.values)
            {
                string n = Shader.NameOf(kv.Key);
                if (kv.Value is MaterialPropertyBlock.TextureRef && !names.Contains(n))
                {
                    names.Add(n);
                }
            }
            return names.ToArray();
        }

        public int[] GetTexturePropertyNameIDs() => GetTexturePropertyNames().Select(Shader.PropertyToID).ToArray();

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                tags.Remove(tag);
            }
            else
            {
                tags[tag] = val;
            }
        }

        /// <summary>
        /// Only tags set through SetOverrideTag are found, and searchFallbacks is ignored; Unity
        /// also returns the shader's own tags, so a tag the shader declares but nothing overrides
        /// gives defaultValue here.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "")
        {
            string v;
            return tags.TryGetValue(tag, out v) ? v : defaultValue;
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
            {
                disabledPasses.Remove(passName);
            }
            else
            {
                disabledPasses.Add(passName);
            }
        }

        // Binds the material for immediate drawing; there is no GPU, so nothing is bound.
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            props.CopyFrom(mat.props);
            keywords.Clear();
            keywords.AddRange(mat.keywords);
            tags.Clear();
            foreach (KeyValuePair<string, string> kv in mat.tags)
            {
                tags[kv.Key] = kv.Value;
            }
            disabledPasses.Clear();
            disabledPasses.UnionWith(mat.disabledPasses);
            queue = mat.queue;
            globalIlluminationFlags = mat.globalIlluminationFlags;
            doubleSidedGI = mat.doubleSidedGI;
        }
    }
}
