/*
 * Holds one named set of eight double settings under a string id. The constructor copies each
 * argument into the matching public field in order, without checking any range, and callers may
 * change any field directly afterwards.
 */
using JalnoNor.Gltf;
using UnityEngine;

namespace JalnoNor.FurFactory
{
    public class FurCoat
    {
        public string id;
        public double cover;
        public double lenMul;
        public double jitter;
        public double lockAngle;
        public double gap;
        public double band;
        public double tip;
        public double root;

        public FurCoat(string id, double cover, double lenMul, double jitter, double lockAngle, double gap,
                       double band, double tip, double root)
        {
            this.id = id;
            this.cover = cover;
            this.lenMul = lenMul;
            this.jitter = jitter;
            this.lockAngle = lockAngle;
            this.gap = gap;
            this.band = band;
            this.tip = tip;
            this.root = root;
        }
    }
}
