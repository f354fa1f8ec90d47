// The project's paint guide for the Roblox R15 avatar: the body parts' cross outline and the head's face guide.
using UnityEngine;

/// <summary>
/// The R15 box parts share the R6 parts' 4x3 cross unwrap, so the body guide is the
/// <see cref="templateGuide"/>'s; the head gets its own face guide.
/// </summary>
public class RobloxR15Guide : MonoBehaviour
{
    public RobloxTemplateGuide templateGuide;
    public Color faceLineColor = new Color(1f, 0.85f, 0.3f, 0.85f);

    public bool Validate()
    {
        return templateGuide == null || templateGuide.Validate();
    }

    public Texture2D BuildGuideTexture(int resolution)
    {
        return templateGuide != null ? templateGuide.BuildGuideTexture(resolution) : null;
    }

    public Texture2D BuildFaceGuideTexture(int resolution)
    {
        return RobloxDynamicHeadBuilder.BuildFaceGuideTexture(resolution, faceLineColor);
    }
}
