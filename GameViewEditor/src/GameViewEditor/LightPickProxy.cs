/*
 * Lets a Light with no visible mesh be selected, either by a ray–sphere test or by a
 * screen-distance test around its projected position, both sized by pickRadius. ExecuteAlways
 * makes OnEnable, OnValidate and LateUpdate run in edit mode too: they copy the optional cookie
 * onto the Light and keep an optional trigger SphereCollider created, sized and enabled. The
 * collider reference is only set by EnsureCollider, so LateUpdate resizes it only after that has
 * run.
 */
using UnityEngine;

namespace GameViewEditor
{
    /// <summary>
    /// Picking helper for any Light component: optionally keeps a small trigger collider
    /// and offers world-ray and screen-pixel tests so lights without a renderable mesh
    /// can be selected. Also applies an optional cookie texture to the light.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Light))]
    public class LightPickProxy : MonoBehaviour
    {
        [Tooltip("World-space radius used for screen/world picking when the light has no mesh.")]
        public float pickRadius = 0.25f;

        [Tooltip("If set, a SphereCollider trigger is kept in sync so physics raycasts can also hit the light.")]
        public bool addTriggerCollider;

        [Tooltip("Optional cookie assigned to Light.cookie. Works in Built-in; URP uses Light.cookie as well when supported.")]
        public Texture cookie;

        private Light _light;
        private SphereCollider _col;

        /// <summary>
        /// Refetched whenever the cached reference is null, so the picking methods work even before
        /// OnEnable.
        /// </summary>
        public Light Light
        {
            get
            {
                if (_light == null) _light = GetComponent<Light>();
                return _light;
            }
        }

        private void OnEnable()
        {
            _light = GetComponent<Light>();
            ApplyCookie();
            if (addTriggerCollider) EnsureCollider();
        }

        /// <summary>
        /// Runs on inspector edits; turning addTriggerCollider off only disables an existing
        /// collider and never removes it.
        /// </summary>
        private void OnValidate()
        {
            ApplyCookie();
            if (addTriggerCollider) EnsureCollider();
            else if (_col != null) _col.enabled = false;
        }

        /// <summary>
        /// A null cookie never clears the Light's current cookie; only a differing non-null asset
        /// is copied over.
        /// </summary>
        private void LateUpdate()
        {
            // Keep cookie in sync if the user swaps assets in-editor.
            if (cookie != Light.cookie && cookie != null) Light.cookie = cookie;
            if (_col != null && addTriggerCollider)
            {
                _col.radius = pickRadius;
                _col.isTrigger = true;
            }
        }

        public void ApplyCookie()
        {
            if (Light == null) return;
            if (cookie != null) Light.cookie = cookie;
        }

        /// <summary>
        /// Reuses a SphereCollider already on the object before adding one, and unhides it with
        /// HideFlags.None.
        /// </summary>
        public void EnsureCollider()
        {
            _col = GetComponent<SphereCollider>();
            if (_col == null) _col = gameObject.AddComponent<SphereCollider>();
            _col.isTrigger = true;
            _col.radius = pickRadius;
            _col.enabled = true;
            _col.hideFlags = HideFlags.None;
        }

        /// <summary>Ray–sphere test against world position (no renderer needed).</summary>
        public bool IntersectWorldSphere(Ray ray, out float distance)
        {
            // Ray–sphere test assuming a unit ray direction: b is the projection of the origin
            // offset, c its squared distance minus radius squared, and h the discriminant,
            // negative when the ray misses.
            distance = 0f;
            var oc = ray.origin - transform.position;
            float b = Vector3.Dot(oc, ray.direction);
            float c = Vector3.Dot(oc, oc) - pickRadius * pickRadius;
            float h = b * b - c;
            if (h < 0f) return false;
            float s = -b - Mathf.Sqrt(h);
            // A negative near root means the origin is inside the sphere, so the far root is used;
            // for origin (0,0,-5), direction +Z and radius 0.25, h = 0.0625 and s = 5 - 0.25 =
            // 4.75.
            if (s < 0f) s = -b + Mathf.Sqrt(h);
            if (s < 0f) return false;
            distance = s;
            return true;
        }

        /// <summary>Screen-pixel test against the light's projected position.</summary>
        public bool PickScreen(Camera cam, Vector2 mousePx, float pixelRadius, out float screenDist)
        {
            // mousePx must share WorldToScreenPoint's pixel space with the origin at the bottom
            // left; sp.z <= 0 means the light is at or behind the camera plane and is rejected.
            screenDist = float.MaxValue;
            if (cam == null || Light == null) return false;
            Vector3 sp = cam.WorldToScreenPoint(transform.position);
            if (sp.z <= 0f) return false;
            screenDist = Vector2.Distance(new Vector2(sp.x, sp.y), mousePx);
            return screenDist <= pixelRadius;
        }
    }
}
