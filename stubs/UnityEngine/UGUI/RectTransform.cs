// Stand-in for UnityEngine.RectTransform (Unity engine, not available here): keeps its anchors, pivot and size and works out its rect from its parent's.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Here anchoredPosition is stored apart from the Transform's localPosition, so changing it
        /// does not move the object, whereas in Unity the two are linked.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Mul(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Mul(change, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Mul(anchorMax - anchorMin, ParentSize());
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parent = ParentSize();
            Vector2 d = sizeDelta;
            int i = (int)axis;
            float span = i == 0 ? (anchorMax.x - anchorMin.x) * parent.x : (anchorMax.y - anchorMin.y) * parent.y;
            if (i == 0)
            {
                d.x = size - span;
            }
            else
            {
                d.y = size - span;
            }
            sizeDelta = d;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            // Unity logs this message as an error and returns, but this stub throws instead.
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                throw new ArgumentException("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        static Vector2 Mul(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        Vector2 ParentSize()
        {
            RectTransform p = parent as RectTransform;
            return p == null ? Vector2.zero : p.rect.size;
        }
    }
}
