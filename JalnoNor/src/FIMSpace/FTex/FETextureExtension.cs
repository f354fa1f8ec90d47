/*
 * Lists texture file types; UNSUPPORTED is zero, so it is the default.
 */
namespace FIMSpace.FTex {
    public enum FETextureExtension {
        UNSUPPORTED,
        JPG, PNG, TGA, TIFF, EXR
    }
}
