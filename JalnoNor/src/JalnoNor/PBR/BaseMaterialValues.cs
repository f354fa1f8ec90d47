using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// One submesh's base material: the scalars multiplied into its paintable maps and the
    /// albedo tint. A fresh set holds the neutral values (metal 0, rough and height mid-grey,
    /// AO 1, white tint), which leave the paint unchanged.
    /// </summary>
    public class BaseMaterialValues
    {
        public float metallic = 0f;
        public float rough = 0.5f;
        public float ao = 1f;
        public float height = 0.5f;
        public Color albedo = Color.white;

        public void Clamp()
        {
            metallic = Mathf.Clamp01(metallic);
            rough = Mathf.Clamp01(rough);
            ao = Mathf.Clamp01(ao);
            height = Mathf.Clamp01(height);
            albedo = new Color(Mathf.Clamp01(albedo.r), Mathf.Clamp01(albedo.g), Mathf.Clamp01(albedo.b), 1f);
        }

        public void CopyFrom(BaseMaterialValues other)
        {
            if (other == null) return;
            metallic = other.metallic;
            rough = other.rough;
            ao = other.ao;
            height = other.height;
            albedo = other.albedo;
        }

        public bool IsDefault()
        {
            BaseMaterialValues n = new BaseMaterialValues();
            return Mathf.Approximately(metallic, n.metallic) && Mathf.Approximately(rough, n.rough)
                && Mathf.Approximately(ao, n.ao) && Mathf.Approximately(height, n.height)
                && Mathf.Approximately(albedo.r, 1f) && Mathf.Approximately(albedo.g, 1f) && Mathf.Approximately(albedo.b, 1f);
        }

        public override string ToString()
        {
            return "metal " + metallic.ToString("0.00") + ", rough " + rough.ToString("0.00")
                + ", AO " + ao.ToString("0.00") + ", height " + height.ToString("0.00")
                + ", tint " + albedo.r.ToString("0.00") + "/" + albedo.g.ToString("0.00") + "/" + albedo.b.ToString("0.00");
        }
    }
}
