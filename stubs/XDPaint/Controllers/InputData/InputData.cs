// Stand-in for XDPaint.Controllers.InputData.InputData (XDPaint package, not available here).
using UnityEngine;

namespace XDPaint.Controllers.InputData
{
    public class InputData
    {
        public Ray Ray;
        public Vector3 Position;
        public float Pressure;
        public InputSource InputSource;
        public int FingerId;

        public InputData(Ray ray, Vector3 position, float pressure, InputSource inputSource, int fingerId)
        {
            Ray = ray;
            Position = position;
            Pressure = pressure;
            InputSource = inputSource;
            FingerId = fingerId;
        }
    }
}
