/*
 * Shows the leaf photo as a semi-transparent flat quad just behind the leaf's back face and keeps
 * it aligned with the leaf's transform. Build creates the objects once and rebuilds the mesh and
 * material from the controller's photo and frame; SetShown toggles visibility, while LateUpdate
 * and Follow copy the leaf's pose each frame while shown. WorldBounds reports the quad's world
 * extent, and OnDestroy releases what this component created.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace JalnoNor.Leaf
{
    public class LeafBackdrop : MonoBehaviour
    {
        public LeafController controller;
        public float opacity = 0.6f;
        public float behindMm = 0.3f;

        public GameObject root;
        public MeshRenderer quad;
        public Mesh mesh;
        public Material material;
        public bool shown;

        public void Build()
        {
            // Nothing is built until the controller has a photo and a frame; calling again
            // refreshes the mesh and material.
            if (controller == null || controller.photo == null || controller.frame == null) return;
            LeafFrame frame = controller.frame;

            if (root == null)
            {
                root = new GameObject("Leaf Photo Backdrop");
                var kid = new GameObject("Photo");
                kid.transform.SetParent(root.transform, false);
                kid.AddComponent<MeshFilter>();
                quad = kid.AddComponent<MeshRenderer>();
                quad.shadowCastingMode = ShadowCastingMode.Off;
                quad.receiveShadows = false;
            }
            if (mesh == null) { mesh = new Mesh(); mesh.name = "Leaf Photo Backdrop"; }

            // The negative depth puts the quad behind the back face by half the face gap plus
            // behindMm.
            float plane = -(controller.settings.FaceGapMm() * 0.5f + behindMm);
            // The corners span the whole photo, x 0..aspect and y 0..1 in frame units, with UVs
            // 0..1.
            Vector3 v0 = frame.ToLocal(new Vector2(0, 0), plane);
            Vector3 v1 = frame.ToLocal(new Vector2(frame.aspect, 0), plane);
            Vector3 v2 = frame.ToLocal(new Vector2(0, 1), plane);
            Vector3 v3 = frame.ToLocal(new Vector2(frame.aspect, 1), plane);

            mesh.Clear();
            mesh.vertices = new[] { v0, v1, v2, v3 };
            mesh.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1)
            };
            // Which index order is used depends on whether the corners, after frame.ToLocal, give
            // a normal along or against local +Z.
            bool v0v2flip = Vector3.Dot(Vector3.Cross(v1 - v0, v3 - v0), Vector3.forward) < 0f;
            if (v0v2flip)
                mesh.triangles = new[] { 0, 3, 1, 0, 2, 3 };
            else
                mesh.triangles = new[] { 0, 1, 3, 0, 3, 2 };
            mesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            mesh.RecalculateBounds();
            quad.GetComponent<MeshFilter>().sharedMesh = mesh;

            // The old material is destroyed before its replacement is assigned, so repeated builds
            // do not pile up materials.
            if (material != null) Destroy(material);
            material = SkyboxReferenceCube.BuildGhostMaterial(controller.photo);
            material.name = "Leaf Photo Backdrop";
            var tint = new Color(1f, 1f, 1f, opacity);
            // The opacity goes into whichever of the two colour properties the shader has.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            quad.sharedMaterial = material;

            Follow();
            root.SetActive(shown);
        }

        public void SetShown(bool on)
        {
            if (on == shown) return;
            shown = on;
            if (root != null) root.SetActive(on);
            if (on) Follow();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the quad picks up the leaf's final pose for this
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            if (shown) Follow();
        }

        void Follow()
        {
            if (root == null || controller == null) return;
            Transform leaf = controller.LeafTransform();
            if (leaf == null) return;
            root.transform.SetPositionAndRotation(leaf.position, leaf.rotation);
            // When Build created root it has no parent, so its local scale is its world scale and
            // copying lossyScale matches the leaf's size.
            root.transform.localScale = leaf.lossyScale;
        }

        public bool HasBounds() => root != null && quad != null && mesh != null;

        /// <summary>
        /// Callers should check HasBounds first. All eight corners of the mesh's local box are
        /// transformed and enclosed, giving an axis-aligned world box around the posed quad.
        /// </summary>
        public Bounds WorldBounds()
        {
            Follow();
            Transform t = quad.transform;
            Bounds local = mesh.bounds;
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }

        void OnDestroy()
        {
            if (root != null) Destroy(root);
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
