// Stand-in for UnityEngine.UIElements Translate, Rotate, Scale and BackgroundSize (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
            z = 0f;
        }

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Translate None() => new Translate(0f, 0f);
    }

    public struct Rotate
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }

        public Rotate(Angle angle)
        {
            this.angle = angle;
            axis = new Vector3(0f, 0f, 1f);
        }

        public Rotate(Angle angle, Vector3 axis)
        {
            this.angle = angle;
            this.axis = axis;
        }

        public static Rotate None() => new Rotate(Angle.Degrees(0f));
    }

    public struct Scale
    {
        public Vector3 value { get; set; }

        public Scale(Vector2 scale)
        {
            value = new Vector3(scale.x, scale.y, 1f);
        }

        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public static Scale None() => new Scale(Vector3.one);
    }


    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }

        public BackgroundSize(Length sizeX, Length sizeY)
        {
            sizeType = BackgroundSizeType.Length;
            x = sizeX;
            y = sizeY;
        }

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            this.sizeType = sizeType;
            x = Length.Auto();
            y = Length.Auto();
        }
    }
}
