/*
 * A plain per-splat record with a position, a nor vector, a dc0 vector, fifteen sh-named vectors
 * (sh1 to shF), an opacity, a per-axis scale and a rotation quaternion.
 */
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public struct InputSplatData
    {
        public Vector3 pos;
        public Vector3 nor;
        public Vector3 dc0;
        public Vector3 sh1;
        public Vector3 sh2;
        public Vector3 sh3;
        public Vector3 sh4;
        public Vector3 sh5;
        public Vector3 sh6;
        public Vector3 sh7;
        public Vector3 sh8;
        public Vector3 sh9;
        public Vector3 shA;
        public Vector3 shB;
        public Vector3 shC;
        public Vector3 shD;
        public Vector3 shE;
        public Vector3 shF;
        public float opacity;
        public Vector3 scale;
        public Quaternion rot;
    }
}
