// Every setting of one photo-to-PBR run, grouped in sections.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// The sections the schema and preset files name (global, output, matte, depth, perspective,
    /// height, normal, ao, roughness). depthMap is not a setting: it carries the depth model's map
    /// for one run and is never saved.
    /// </summary>
    [System.Serializable]
    public class PhotoParams
    {
        public PhotoGlobalParams global = new PhotoGlobalParams();
        public PhotoOutputParams output = new PhotoOutputParams();
        public PhotoMatteParams matte = new PhotoMatteParams();
        public PhotoDepthParams depth = new PhotoDepthParams();
        public PhotoPerspectiveParams perspective = new PhotoPerspectiveParams();
        public PhotoHeightParams height = new PhotoHeightParams();
        public PhotoNormalParams normal = new PhotoNormalParams();
        public PhotoAOParams ao = new PhotoAOParams();
        public PhotoRoughnessParams roughness = new PhotoRoughnessParams();

        [System.NonSerialized]
        public PhotoImageGray depthMap;

        /// <summary>Settings for a flat surface photo (a wall, ground, fabric): the whole frame is material.</summary>
        public static PhotoParams AppDefault()
        {
            return new PhotoParams();
        }

        /// <summary>Settings for a photo of one object: cut from its background, shape from the depth model.</summary>
        public static PhotoParams ObjectPhoto()
        {
            PhotoParams p = new PhotoParams();
            p.global.flatten = false;
            p.output.mode = "source";
            p.matte.mode = "auto";
            p.depth.mode = "model";
            p.height.detailMode = "brightness";
            p.height.macroAmount = 0.8f;
            p.height.detilt = "off";
            p.height.edgeFade = 0;
            return p;
        }

        /// <summary>A deep copy; the depth map is shared, as it is read only.</summary>
        public PhotoParams Clone()
        {
            PhotoParams c = (PhotoParams)MemberwiseClone();
            c.global = (PhotoGlobalParams)Copy(global);
            c.output = (PhotoOutputParams)Copy(output);
            c.matte = (PhotoMatteParams)Copy(matte);
            c.depth = (PhotoDepthParams)Copy(depth);
            c.height = (PhotoHeightParams)Copy(height);
            c.normal = (PhotoNormalParams)Copy(normal);
            c.ao = (PhotoAOParams)Copy(ao);
            c.roughness = (PhotoRoughnessParams)Copy(roughness);
            if (perspective != null)
            {
                c.perspective = new PhotoPerspectiveParams();
                c.perspective.corners = PhotoPerspective.CopyCorners(perspective.corners);
            }
            return c;
        }

        private static object Copy(object section)
        {
            if (section == null) return null;
            System.Type t = section.GetType();
            object c = System.Activator.CreateInstance(t);
            foreach (System.Reflection.FieldInfo f in t.GetFields())
            {
                f.SetValue(c, f.GetValue(section));
            }
            return c;
        }
    }
}
