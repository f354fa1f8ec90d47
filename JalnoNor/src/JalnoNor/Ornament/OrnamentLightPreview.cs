// Shows a Light Shell as it will look lit from inside: a warm point light at the centre of the shell
// and the scene's ambient light turned down, both put back by Hide.

using UnityEngine;

namespace JalnoNor.Ornament
{
    public class OrnamentLightPreview : MonoBehaviour
    {
        public Color lightColor = new Color(1f, 0.86f, 0.62f, 1f);
        public float intensity = 2.5f;
        public float ambientScale = 0.15f;

        GameObject lamp;
        Color savedAmbient;

        public bool IsShowing()
        {
            return lamp != null;
        }

        /// <summary>Lights the shell from its centre; a second Show moves the lamp to the new shell.</summary>
        public void Show(GameObject shell)
        {
            if (shell == null) return;
            if (lamp == null)
            {
                savedAmbient = RenderSettings.ambientLight;
                RenderSettings.ambientLight = savedAmbient * ambientScale;
                lamp = new GameObject("Ornament Light Preview");
                Light l = lamp.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = lightColor;
                l.intensity = intensity;
            }
            Bounds b = BoundsOf(shell);
            lamp.transform.position = b.center;
            lamp.GetComponent<Light>().range = Mathf.Max(0.01f, b.extents.magnitude * 2f);
        }

        public void Hide()
        {
            if (lamp == null) return;
            Destroy(lamp);
            lamp = null;
            RenderSettings.ambientLight = savedAmbient;
        }

        void OnDestroy()
        {
            Hide();
        }

        static Bounds BoundsOf(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }
    }
}
