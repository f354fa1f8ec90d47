// The project's four-channel float image for the photo-to-PBR pipeline (row 0 at the top).
namespace JalnoNor.PBR.Photo
{
    /// <summary>w x h pixels of r, g, b, a floats (0..1), row-major, row 0 at the top.</summary>
    public class PhotoImageRGBA
    {
        public int w;
        public int h;
        public float[] data;

        public PhotoImageRGBA(int w, int h)
        {
            this.w = w;
            this.h = h;
            data = new float[w * h * 4];
        }

        public static PhotoImageRGBA Make(int w, int h)
        {
            return new PhotoImageRGBA(w, h);
        }
    }
}
