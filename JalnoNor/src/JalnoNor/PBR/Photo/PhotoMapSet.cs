// The maps one photo-to-PBR run makes: albedo and normal colour images, and the grey scalar maps.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// One result of the photo pipeline. subjectMatte is the subject's coverage (1 inside, 0 outside);
    /// it is null when the whole photo is the material.
    /// </summary>
    public class PhotoMapSet
    {
        public PhotoImageRGBA albedo;
        public PhotoImageRGBA normal;
        public PhotoImageGray height;
        public PhotoImageGray roughness;
        public PhotoImageGray metallic;
        public PhotoImageGray ao;
        public PhotoImageGray subjectMatte;
    }
}
