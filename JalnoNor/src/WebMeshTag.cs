using UnityEngine;

/// <summary>Tag on a web's mesh child, pointing at the web's data, so model measures and painting skip it.</summary>
public class WebMeshTag : MonoBehaviour
{
    public SpiderWebData data;
}
