using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// Builds the spherical panorama surface.
    /// 
    /// The surface is an ordinary MeshFilter + MeshRenderer + MeshCollider on a GameObject. The mesh faces
    /// the camera sitting at its centre: normals, winding and UVs point inward, so the panorama is seen and
    /// painted from the inside.
    ///
    /// Two shapes are offered: a closed inward UV sphere, and an open 360-degree wall (a loop) for wide
    /// panoramas that do not cover the poles.
    /// </summary>
    public class SphereCanvasBuilder : MonoBehaviour
    {
        public float radius = 5f;                 // metres in world space
        public int stacks = 96;                   // vertical bands
        public int slices = 192;                  // around the seam
        public string canvasName = "Panorama";    // name of the sphere mesh and material
        public bool useUnlitMaterial = true;      // unlit needs no lights at all
        public int loopSlices = 192;              // segments around a 360 wall loop

        // Validate() restores these afterwards, so a check never replaces what the last build produced.
        public bool runValidateOnStart;
        /// <summary>
        /// Every Build overwrites these five fields; Validate saves them before its temporary
        /// BuildSphere and writes them back afterwards.
        /// </summary>
        public Mesh lastMesh;
        public GameObject lastRoot;
        public Vector2Int lastSourceSize;
        public bool lastWasLoop;
        public float lastLoopHeight;

        private void Start()
        {
            if (runValidateOnStart) Validate();
        }

        /// <summary>
        /// Build the complete closed sphere.
        /// </summary>
        public GameObject BuildSphere(Texture2D panorama)
        {
            // Reset the loop state so a sphere built after a loop is not reported as a loop with a
            // stale height.
            lastWasLoop = false;
            lastLoopHeight = 0f;

            // Clamp to the ranges the mesh builder is asked for; the same clamps in Validate keep
            // the check at the size a real build would use.
            int st = Mathf.Clamp(stacks, 8, 512);
            int sl = Mathf.Clamp(slices, 16, 1024);

            lastMesh = MeshBuild.MakeInwardUvSphere(radius, st, sl);
            lastMesh.name = canvasName;

            // A null panorama records a zero source size; Validate relies on BuildSphere(null)
            // being allowed.
            lastSourceSize = panorama != null ? new Vector2Int(panorama.width, panorama.height) : Vector2Int.zero;
            return AssembleRoot(canvasName, panorama);
        }

        /// <summary>
        /// Build the open 360-degree horizontal wall for ordinary wide panoramas.
        /// It avoids the north/south poles while keeping the same paint-target contract:
        /// normals, triangle winding, UVs, and MeshFilter/MeshCollider mesh are shared and inward-facing.
        /// </summary>
        public GameObject BuildLoop(Texture2D panorama)
        {
            // Unlike BuildSphere, the loop needs the image's width and height to pick its height,
            // so without a panorama nothing is built.
            if (panorama == null) return null;

            int sl = Mathf.Clamp(loopSlices, 16, 1024);
            // The wall height comes from the image's aspect, so a wider panorama gives a lower
            // wall at the same radius.
            float h = InwardLoopMesh.HeightFor(radius, panorama.width, panorama.height);

            // Size the bands to the panorama - see InwardLoopMesh.StacksFor.
            int st = InwardLoopMesh.StacksFor(sl, radius, h);
            lastMesh = InwardLoopMesh.Make(radius, h, sl, st);
            lastMesh.name = "Panorama Loop";

            lastSourceSize = new Vector2Int(panorama.width, panorama.height);

            // Set only after the mesh exists, so the loop fields describe a mesh that was actually
            // made.
            lastWasLoop = true;
            lastLoopHeight = h;
            return AssembleRoot("Panorama Loop", panorama);
        }

        private GameObject AssembleRoot(string rootName, Texture2D panorama)
        {
            GameObject root = new GameObject(rootName);

            MeshFilter filter = root.AddComponent<MeshFilter>();
            // sharedMesh, not mesh, so the filter uses lastMesh itself instead of a per-object
            // copy.
            filter.sharedMesh = lastMesh;

            MeshRenderer rend = root.AddComponent<MeshRenderer>();
            Material mat = BuildCanvasMaterial(panorama);
            mat.name = rootName;
            rend.sharedMaterial = mat;

            // The collider shares the SAME mesh instance as the renderer.
            MeshCollider col = root.AddComponent<MeshCollider>();
            col.sharedMesh = lastMesh;

            lastRoot = root;
            return root;
        }

        /// <summary>
        /// An unlit material is the right choice here: a panorama's lighting is already baked into every
        /// pixel, and lighting a sphere would re-light those pixels every frame.
        /// 
        /// Resolution order: URP/Unlit when it is enabled and present, else the lit canvas material.
        /// Without a panorama a generated base texture stands in.
        /// </summary>
        public Material BuildCanvasMaterial(Texture2D panorama)
        {
            if (useUnlitMaterial)
            {
                Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
                if (unlit != null)
                {
                    Material mat = new Material(unlit);
                    mat.name = canvasName;

                    // Without a panorama the generated base texture is used; the caller then owns
                    // that texture and Validate destroys it with the material.
                    Texture img = panorama != null ? (Texture)panorama : QuadMeshFactory.BuildBaseTexture(1024);
                    // Both the URP and the legacy texture and colour names are set when present,
                    // so the material shows the image whichever names the shader exposes.
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", img);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", img);
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

                    if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);          // opaque
                    // A _Cull value of 2 is back-face culling; the inward winding is what keeps
                    // the inside faces visible.
                    if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 2f);
                    mat.SetShaderPassEnabled("ShadowCaster", false);                        // unlit, no shadows

                    return mat;
                }
            }

            // Reached when unlit is switched off or the URP Unlit shader cannot be found.
            return BuildLitCanvasMaterial(panorama);
        }

        /// <summary>
        /// The lit canvas material - the fallback when unlit is off or URP Unlit is not present.
        /// </summary>
        public Material BuildLitCanvasMaterial(Texture2D panorama)
        {
            Material mat = QuadMeshFactory.BuildMaterial();
            mat.name = canvasName;

            // With no panorama the material keeps its own placeholder texture.
            if (panorama == null) return mat;

            // BuildMaterial made its own placeholder texture; replace it with the panorama and free it.
            string progKey = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
            Texture placeholderProg = mat.GetTexture(progKey);
            mat.SetTexture(progKey, panorama);
            // Destroy the replaced placeholder, and never the panorama itself, which the
            // controller still owns.
            if (placeholderProg != null && placeholderProg != panorama) Object.Destroy(placeholderProg);

            return mat;
        }

        /// <summary>
        /// The acceptance check: the inward sphere must pass its mesh validation, a built surface's renderer
        /// and collider must share one mesh, and the loop mesh must pass its own validation.
        /// 
        /// Validate is safe to call more than once: it restores the last build's mesh, root and sizes after
        /// its own temporary build.
        /// </summary>
        public bool Validate()
        {
            // Same clamps as BuildSphere, so the check covers the mesh a real build would make.
            int st = Mathf.Clamp(stacks, 8, 512);
            int sl = Mathf.Clamp(slices, 16, 1024);

            string why;
            Mesh mesh = MeshBuild.MakeInwardUvSphere(radius, st, sl);
            bool ok = MeshBuild.ValidateInwardUvSphere(mesh, radius, st, sl, out why);
            // Destroy the test mesh whatever the result; it was only needed for the check.
            Object.Destroy(mesh);

            if (ok)
            {
                // Save the last build's state, because BuildSphere below overwrites every one of
                // these fields.
                Mesh expectedMesh = lastMesh;
                GameObject expectedRoot = lastRoot;
                Vector2Int expectedSize = lastSourceSize;
                bool wasLoop = lastWasLoop;
                float loopHeight = lastLoopHeight;

                // A null panorama keeps this test build away from the real image and gives it a
                // generated texture that can be freed below.
                GameObject rebuilt = BuildSphere(null);

                MeshFilter rf = rebuilt.GetComponent<MeshFilter>();
                MeshCollider rc = rebuilt.GetComponent<MeshCollider>();
                if (rf == null || rc == null)
                    why = "the built surface is missing a MeshFilter or MeshCollider";
                else if (rf.sharedMesh != rc.sharedMesh)
                    why = "the MeshFilter mesh and the MeshCollider mesh are not the same mesh";

                // destroy the temporary material and its texture, the temporary mesh and the object
                MeshRenderer rr = rebuilt.GetComponent<MeshRenderer>();
                // The texture under this key is the generated one from BuildCanvasMaterial, made
                // only for this test, so it is destroyed with the material.
                if (rr != null && rr.sharedMaterial != null)
                {
                    string progKey = rr.sharedMaterial.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    Texture progTex = rr.sharedMaterial.GetTexture(progKey);
                    if (progTex != null) Object.Destroy(progTex);
                    Object.Destroy(rr.sharedMaterial);
                }
                if (rf != null && rf.sharedMesh != null) Object.Destroy(rf.sharedMesh);
                Object.Destroy(rebuilt);

                // Restore in every case, pass or fail, so a check never replaces what the last
                // build produced.
                lastMesh = expectedMesh;
                lastRoot = expectedRoot;
                lastSourceSize = expectedSize;
                lastWasLoop = wasLoop;
                lastLoopHeight = loopHeight;

                // Any message set above turns the result into a failure.
                ok = string.IsNullOrEmpty(why);
            }

            if (ok)
            {
                int loopSl = Mathf.Clamp(loopSlices, 16, 1024);
                // A 4096 x 1024 (4:1) image stands in for a wide loop panorama, so the loop is
                // checked at a typical height.
                float h = InwardLoopMesh.HeightFor(radius, 4096, 1024);
                int loopSt = InwardLoopMesh.StacksFor(loopSl, radius, h);
                Mesh loop = InwardLoopMesh.Make(radius, h, loopSl, loopSt);
                string loopWhy;
                if (!InwardLoopMesh.Validate(loop, radius, h, loopSl, loopSt, out loopWhy))
                {
                    ok = false;
                    why = "loop: " + loopWhy;
                }
                Object.Destroy(loop);
            }

            if (ok)
            {
                // The message names the clamped stack and slice counts that were checked, not the
                // raw inspector values.
                Debug.Log("[SphereCanvasBuilder] Validate PASS (sphere + loop) (normals inward, winding inward, UVs 0..1, seam duplicated, collider mesh shared) at "
                          + st + " stacks x " + sl + " slices");
                return true;
            }

            Debug.LogWarning("[SphereCanvasBuilder] Validate FAIL: " + why);
            return false;
        }
    }
}
