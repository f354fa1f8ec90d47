// Stand-in part of TriLibCore (TriLib, not available here): turns polygons into a Unity mesh object.
using System.Collections.Generic;
using TriLibCore.Interfaces;
using UnityEngine;
using UnityEngine.Rendering;

namespace TriLibCore
{
    /// <summary>
    /// Collects polygons corner by corner, fan-triangulates them per material slot and makes the
    /// mesh, filter and renderer. Corners with the same position, normal and UVs share one vertex;
    /// a corner given its file point shares only with corners of that same point, so points the
    /// file keeps apart stay apart. Positions and normals arrive already in Unity's left-handed
    /// axes; the winding is reversed to match.
    /// </summary>
    internal class MeshAssembler
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<Vector2> _uvs2 = new List<Vector2>();
        private readonly List<List<int>> _slots = new List<List<int>>();
        private bool _hasNormals;
        private bool _hasUVs;
        private bool _hasUVs2;

        private readonly Dictionary<(int, Vector3, Vector3?, Vector2?, Vector2?), int> _shared = new Dictionary<(int, Vector3, Vector3?, Vector2?, Vector2?), int>();

        public int AddCorner(Vector3 position, Vector3? normal, Vector2? uv, int point = -1, Vector2? uv2 = null)
        {
            var key = (point, position, normal, uv, uv2);
            if (_shared.TryGetValue(key, out var index))
            {
                return index;
            }
            _shared.Add(key, _vertices.Count);
            _vertices.Add(position);
            _normals.Add(normal ?? Vector3.zero);
            _uvs.Add(uv ?? Vector2.zero);
            _uvs2.Add(uv2 ?? Vector2.zero);
            _hasNormals |= normal.HasValue;
            _hasUVs |= uv.HasValue;
            _hasUVs2 |= uv2.HasValue;
            return _vertices.Count - 1;
        }

        public void AddPolygon(IList<int> corners, int slot)
        {
            if (slot < 0)
            {
                slot = 0;
            }
            while (_slots.Count <= slot)
            {
                _slots.Add(new List<int>());
            }
            var triangles = _slots[slot];
            for (var i = 1; i + 1 < corners.Count; i++)
            {
                triangles.Add(corners[0]);
                triangles.Add(corners[i + 1]);
                triangles.Add(corners[i]);
            }
        }

        public bool IsEmpty => _vertices.Count == 0;

        public Mesh Build(string name)
        {
            var mesh = new Mesh();
            mesh.name = name;
            if (_vertices.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.vertices = _vertices.ToArray();
            if (_hasUVs)
            {
                mesh.uv = _uvs.ToArray();
            }
            if (_hasUVs2)
            {
                mesh.uv2 = _uvs2.ToArray();
            }
            mesh.subMeshCount = Mathf.Max(1, _slots.Count);
            for (var i = 0; i < _slots.Count; i++)
            {
                mesh.SetTriangles(_slots[i].ToArray(), i);
            }
            if (_hasNormals)
            {
                mesh.normals = _normals.ToArray();
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Adds filter and renderer; slot i gets materials[i] (the first one when missing).</summary>
        public void Attach(GameObject gameObject, AssetLoaderContext context, string name, IList<IMaterial> materials, Dictionary<IMaterial, Material> unityMaterials)
        {
            var mesh = Build(name);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            var slots = new Material[mesh.subMeshCount];
            for (var i = 0; i < slots.Length; i++)
            {
                var material = materials.Count == 0 ? null : materials[i < materials.Count ? i : 0];
                if (material == null)
                {
                    continue;
                }
                if (!unityMaterials.TryGetValue(material, out var unityMaterial))
                {
                    // Every slot gets a plain Standard-shader material that carries only the
                    // source material's name. This stub ignores any material mappers in the
                    // options and copies no colours or other properties, whereas TriLib builds its
                    // materials through the mappers it is configured with.
                    unityMaterial = new Material(Shader.Find("Standard"));
                    unityMaterial.name = material.Name;
                    unityMaterials.Add(material, unityMaterial);
                }
                slots[i] = unityMaterial;
                if (!context.MaterialRenderers.TryGetValue(material, out var users))
                {
                    users = new List<MaterialRendererContext>();
                    context.MaterialRenderers.Add(material, users);
                }
                users.Add(new MaterialRendererContext { Context = context, Renderer = renderer, GeometryIndex = i, Material = material });
            }
            renderer.sharedMaterials = slots;
            if (context.Options != null && context.Options.GenerateColliders)
            {
                var collider = gameObject.AddComponent<MeshCollider>();
                collider.sharedMesh = mesh;
                collider.convex = context.Options.ConvexColliders;
            }
        }
    }
}
