// Stand-in for UnityEngine.MaterialPropertyBlock (Unity engine, not available here): keeps the values it is given.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();

        internal T Get<T>(int nameID, T fallback)
        {
            object v;
            return values.TryGetValue(nameID, out v) && v is T ? (T)v : fallback;
        }

        internal bool Has<T>(int nameID)
        {
            object v;
            return values.TryGetValue(nameID, out v) && v is T;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (KeyValuePair<int, object> kv in other.values)
            {
                values[kv.Key] = kv.Value is System.Array a ? a.Clone() : kv.Value;
            }
        }

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int nameID, int value) => values[nameID] = (float)value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = (Vector4)value;
        public void SetColor(int nameID, Color value) => values[nameID] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = new TextureRef(value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = new TextureRef(value);
        /// <summary>
        /// SetBuffer is internal in this stub, while Unity's MaterialPropertyBlock has a public
        /// SetBuffer.
        /// </summary>
        internal void SetBuffer(string name, ComputeBuffer value) => values[Shader.PropertyToID(name)] = value;
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(string name, List<Vector4> values) => this.values[Shader.PropertyToID(name)] = values.ToArray();
        public void SetVectorArray(int nameID, List<Vector4> values) => this.values[nameID] = values.ToArray();

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public Color GetColor(string name) => GetVector(name);
        public Color GetColor(int nameID) => GetVector(nameID);
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int nameID) => Get(nameID, Vector4.zero);
        public Matrix4x4 GetMatrix(string name) => Get(Shader.PropertyToID(name), Matrix4x4.identity);
        public Matrix4x4 GetMatrix(int nameID) => Get(nameID, Matrix4x4.identity);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<TextureRef>(nameID, null)?.texture;
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasTexture(int nameID) => Has<TextureRef>(nameID);

        // A texture slot, which may hold null and still count as set.
        internal sealed class TextureRef
        {
            public readonly Texture texture;

            public TextureRef(Texture texture)
            {
                this.texture = texture;
            }
        }
    }
}
