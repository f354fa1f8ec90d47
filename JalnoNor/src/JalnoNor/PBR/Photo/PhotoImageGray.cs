// The project's single-channel float image for the photo-to-PBR pipeline (row 0 at the top).
namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// w x h floats, row-major, row 0 at the top. <see cref="wrap"/> marks a tiling image, so
    /// filters that read past an edge wrap around instead of clamping.
    /// </summary>
    public class PhotoImageGray
    {
        public int w;
        public int h;
        public float[] data;
        public bool wrap;

        public PhotoImageGray(int w, int h)
        {
            this.w = w;
            this.h = h;
            data = new float[w * h];
        }

        public static PhotoImageGray Make(int w, int h)
        {
            return new PhotoImageGray(w, h);
        }

        public PhotoImageGray Clone()
        {
            PhotoImageGray c = new PhotoImageGray(w, h);
            System.Array.Copy(data, c.data, data.Length);
            c.wrap = wrap;
            return c;
        }
    }
}
