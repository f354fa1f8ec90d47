// Stand-in for UnityEngine.Rendering.SphericalHarmonicsL2 (Unity engine, not available here): nine real spherical-harmonic coefficients per colour channel.
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// Unity's struct holds its 27 coefficients by value. Here, once this array exists, a copy
        /// of the struct shares it, so writing a coefficient through one copy also changes the
        /// other.
        /// </summary>
        float[] c;

        float[] Coefficients => c ?? (c = new float[27]);

        public float this[int rgb, int coefficient]
        {
            get { return Coefficients[rgb * 9 + coefficient]; }
            set { Coefficients[rgb * 9 + coefficient] = value; }
        }

        public void Clear() => c = null;

        // A constant light of the given colour from every direction.
        public void AddAmbientLight(Color color)
        {
            const float y0 = 0.282095f;
            this[0, 0] += color.r / y0;
            this[1, 0] += color.g / y0;
            this[2, 0] += color.b / y0;
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length; i++)
            {
                Vector3 d = directions[i].normalized;
                float[] y =
                {
                    0.282095f,
                    0.488603f * d.y, 0.488603f * d.z, 0.488603f * d.x,
                    1.092548f * d.x * d.y, 1.092548f * d.y * d.z, 0.315392f * (3f * d.z * d.z - 1f),
                    1.092548f * d.x * d.z, 0.546274f * (d.x * d.x - d.y * d.y)
                };
                float r = 0f, g = 0f, b = 0f;
                for (int k = 0; k < 9; k++)
                {
                    r += this[0, k] * y[k];
                    g += this[1, k] * y[k];
                    b += this[2, k] * y[k];
                }
                results[i] = new Color(r, g, b, 1f);
            }
        }
    }
}
