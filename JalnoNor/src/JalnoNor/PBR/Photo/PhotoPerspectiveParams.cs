// Corners of the photo's surface, for straightening a photo taken at an angle.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Four corners as {x, y} fractions of the image (0..1, y down), in the order top-left,
    /// top-right, bottom-right, bottom-left. The image corners themselves mean no straightening.
    /// </summary>
    [System.Serializable]
    public class PhotoPerspectiveParams
    {
        public float[][] corners = PhotoPerspective.IdentityCorners();
    }
}
