// Stand-in for UnityEngine.Sprite (Unity engine, not available here).
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(rect.width, rect.height) / pixelsPerUnit;
                Vector2 center = (new Vector2(rect.width, rect.height) * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        /// <summary>
        /// The extrude and meshType arguments are ignored here, since this stub builds no sprite
        /// mesh, unlike Unity, which uses them to generate the sprite's vertices and triangles.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                textureRect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }
}
