// Stand-in for UnityEngine.RectOffset (Unity engine, not available here).
namespace UnityEngine
{
    /// <summary>
    /// Edge insets: Add grows a rect by them and Remove shrinks it. For example, left 2 and right 3
    /// turn x 10, width 20 into x 8, width 25.
    /// </summary>
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public int horizontal
        {
            get { return left + right; }
        }

        public int vertical
        {
            get { return top + bottom; }
        }

        public Rect Add(Rect rect)
        {
            return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        }

        public Rect Remove(Rect rect)
        {
            return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        }

        public override string ToString()
        {
            return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
        }
    }
}
