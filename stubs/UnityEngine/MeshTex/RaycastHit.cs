// Stand-in for UnityEngine.RaycastHit (Unity engine, not available here).
namespace UnityEngine
{
    /// <summary>
    /// Here transform always comes from the collider; Unity returns the attached Rigidbody's
    /// transform when there is one.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex { get; internal set; }
        public Vector2 textureCoord { get; internal set; }
        public Vector2 textureCoord2 { get; internal set; }
        public Vector2 lightmapCoord { get; internal set; }
        public Collider collider { get; internal set; }

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }

        public EntityId colliderEntityId
        {
            get { return collider != null ? collider.GetEntityId() : EntityId.None; }
        }

        public int colliderInstanceID
        {
            get { return collider != null ? collider.GetInstanceID() : 0; }
        }
    }
}
