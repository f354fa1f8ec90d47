/*
 * Builds and owns a separate stage root that copies the cloth's transform every frame. The root
 * holds the trim meshes and one scene prop, and the prop is chosen by the pose context's scene.
 * SetTrim and BuildProps both create the root on demand, destroy their own earlier objects and
 * parent the new ones under it. BuildProps ends by posing the trim, so calling SetTrim first lets
 * the new pieces be posed. Every material made here is recorded, so ClearAll can destroy it along
 * with the objects, the root and the follow target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// The stage around the cloth: the trim pieces (header, grommets, fringe) as their own meshes,
    /// and the scene's props (a flagpole, a curtain rod, or floorboards). Everything hangs under one
    /// root that follows the cloth's transform.
    /// </summary>
    public class FabricStageProps : MonoBehaviour
    {
        /// <summary>
        /// The transform that the root copies in LateUpdate; while it is null, the root stays where
        /// it is.
        /// </summary>
        public Transform follow;
        public List<FabricPosable> trim = new List<FabricPosable>();

        /// <summary>
        /// Created without a parent, so it takes the cloth's pose only by copying it each frame,
        /// not through the hierarchy.
        /// </summary>
        private GameObject root;
        private readonly List<GameObject> trimObjects = new List<GameObject>();
        private readonly List<GameObject> props = new List<GameObject>();
        private readonly List<Material> materials = new List<Material>();

        public void EnsureRoot()
        {
            if (root != null) return;
            root = new GameObject("Fabric Stage");
        }

        /// <summary>
        /// Runs after Update, so this frame's movement of the followed transform is already
        /// applied; lossyScale is copied because the unparented root has nothing to inherit scale
        /// from.
        /// </summary>
        private void LateUpdate()
        {
            if (root == null || follow == null) return;
            root.transform.SetPositionAndRotation(follow.position, follow.rotation);
            root.transform.localScale = follow.lossyScale;
        }

        public void SetTrim(List<FabricPosable> pieces)
        {
            EnsureRoot();
            DestroyAll(trimObjects);
            // A null list becomes an empty one. Null pieces and pieces without a mesh are skipped,
            // so trimObjects can hold fewer entries than trim.
            trim = pieces ?? new List<FabricPosable>();
            for (int i = 0; i < trim.Count; i++)
            {
                FabricPosable p = trim[i];
                if (p == null || p.mesh == null) continue;
                GameObject go = new GameObject(p.name);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = Keep(FabricMaterials.CreateSolid(p.name, p.color, p.smoothness, p.metallic));
                trimObjects.Add(go);
            }
        }

        public void PoseTrim(FabricPoseContext ctx)
        {
            for (int i = 0; i < trim.Count; i++)
                if (trim[i] != null) trim[i].Pose(ctx);
        }

        /// <summary>Rebuilds the scene's props for the settings and poses the trim to match.</summary>
        public void BuildProps(FabricSettings s, FabricPoseContext ctx)
        {
            EnsureRoot();
            DestroyAll(props);
            float W = ctx.W, H = ctx.H;
            switch (ctx.scene)
            {
                case FabricScene.Flying:
                {
                    float r = 0.02f;
                    // The pole stands left of the cloth, beyond its half width, the header width,
                    // the pole radius and a small gap.
                    float x = -W * 0.5f - s.HeaderWidth() - r - 0.01f;
                    float top = H * 0.5f + 0.1f, bottom = -H * 0.5f - Mathf.Max(0.5f, H);
                    // Unity's cylinder primitive is two units tall and one unit wide, so the y
                    // scale is half the span and the x and z scales are the diameter. For H=1: top
                    // is 0.6, bottom is -1.5, the centre is -0.45 and the y scale is 1.05.
                    Prop(PrimitiveType.Cylinder, "Flagpole", new Vector3(x, (top + bottom) * 0.5f, 0f),
                        Quaternion.identity, new Vector3(r * 2f, (top - bottom) * 0.5f, r * 2f), new Color(0.75f, 0.75f, 0.72f), 0.6f, 1f);
                    break;
                }
                case FabricScene.Window:
                {
                    float r = 0.012f;
                    float length = W * 1.15f + 0.1f;
                    // Rotating 90° about z lays the cylinder along x, just above the cloth's top
                    // edge. For W=2: length is 2.4 and the y scale is 1.2.
                    Prop(PrimitiveType.Cylinder, "Curtain rod", new Vector3(0f, H * 0.5f + r + 0.01f, 0f),
                        Quaternion.Euler(0f, 0f, 90f), new Vector3(r * 2f, length * 0.5f, r * 2f), new Color(0.25f, 0.2f, 0.16f), 0.4f, 0f);
                    break;
                }
                default:
                {
                    float size = Mathf.Max(W, H) * 1.6f;
                    // The unit cube is 0.02 thick and centred at -0.011, so its top sits at
                    // -0.001, just below the origin. For W=1, H=2: size is 3.2.
                    Prop(PrimitiveType.Cube, "Floorboards", new Vector3(0f, -0.011f, 0f),
                        Quaternion.identity, new Vector3(size, 0.02f, size), new Color(0.45f, 0.32f, 0.22f), 0.3f, 0f);
                    break;
                }
            }
            PoseTrim(ctx);
        }

        public void ClearAll()
        {
            DestroyAll(trimObjects);
            DestroyAll(props);
            trim = new List<FabricPosable>();
            // Destroys every material recorded by Keep, from both trim and props.
            for (int i = 0; i < materials.Count; i++) if (materials[i] != null) Destroy(materials[i]);
            materials.Clear();
            if (root != null) Destroy(root);
            root = null;
            // With root and follow both null, LateUpdate does nothing until EnsureRoot runs and a
            // new follow is set.
            follow = null;
        }

        private void Prop(PrimitiveType type, string name, Vector3 pos, Quaternion rot, Vector3 scale, Color color, float smoothness, float metallic)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            // The primitive's default collider is removed, so props are only drawn.
            if (col != null) Destroy(col);
            // Requires root; both callers create it through EnsureRoot before any prop is made.
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = Keep(FabricMaterials.CreateSolid(name, color, smoothness, metallic));
            props.Add(go);
        }

        /// <summary>
        /// Records each created material so that ClearAll can destroy it later.
        /// </summary>
        private Material Keep(Material m)
        {
            materials.Add(m);
            return m;
        }

        private static void DestroyAll(List<GameObject> list)
        {
            // Null entries are skipped, and the list is always emptied afterwards.
            for (int i = 0; i < list.Count; i++) if (list[i] != null) Destroy(list[i]);
            list.Clear();
        }
    }
}
