using UnityEngine;

namespace GameViewEditor
{
    /// <summary>
    /// Picking helper for a Camera, the counterpart of LightPickProxy: a camera has no mesh to
    /// click, so it offers a world-ray sphere test around its position and can keep a small
    /// trigger collider so physics raycasts hit it too.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public class CameraPickProxy : MonoBehaviour
    {
        [Tooltip("World-space radius used for picking the camera.")]
        public float pickRadius = 0.3f;

        [Tooltip("If set, a SphereCollider trigger is kept so physics raycasts can also hit the camera.")]
        public bool addTriggerCollider;

        private SphereCollider _col;

        private void OnEnable()
        {
            if (addTriggerCollider) EnsureCollider();
        }

        private void LateUpdate()
        {
            if (_col != null && addTriggerCollider)
            {
                _col.radius = pickRadius;
                _col.isTrigger = true;
            }
        }

        public void EnsureCollider()
        {
            _col = GetComponent<SphereCollider>();
            if (_col == null) _col = gameObject.AddComponent<SphereCollider>();
            _col.isTrigger = true;
            _col.radius = pickRadius;
        }

        /// <summary>Ray-sphere test against the camera's position; distance along the ray on a hit.</summary>
        public bool IntersectWorldSphere(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 oc = ray.origin - transform.position;
            float b = Vector3.Dot(oc, ray.direction);
            float c = Vector3.Dot(oc, oc) - pickRadius * pickRadius;
            float h = b * b - c;
            if (h < 0f) return false;
            float s = -b - Mathf.Sqrt(h);
            if (s < 0f) s = -b + Mathf.Sqrt(h);
            if (s < 0f) return false;
            distance = s;
            return true;
        }
    }
}
