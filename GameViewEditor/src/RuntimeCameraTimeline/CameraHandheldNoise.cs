using System;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// Handheld shake added on top of the evaluated clip at the playhead (never keyed). Smooth
    /// Perlin noise per axis; optionally calmed near keys so keyed poses are hit, and an overshoot
    /// that carries the camera's recent motion on a little past where it stopped.
    /// </summary>
    [Serializable]
    public class CameraHandheldNoise
    {
        public bool positionEnabled;
        public float positionAmplitude = 0.01f;
        public float positionSpeed = 1f;
        public bool rotationEnabled;
        public float rotationAmplitude = 0.4f;
        public float rotationSpeed = 1f;
        public int seed = 1;

        public bool respectKeys;
        /// <summary>0..1: how far the shake is removed right on a key.</summary>
        public float respectKey = 1f;
        /// <summary>Reach of the calm zone: seconds, or a fraction of the gap to the neighbour key when keyDistanceBased.</summary>
        public float respectWeight = 0.25f;
        public float respectExp = 2f;
        public bool keyDistanceBased;

        public bool overshootEnabled;
        /// <summary>Seconds of past motion measured for the overshoot.</summary>
        public float overshoot = 0.1f;
        public float overshootWeight = 0.5f;

        public bool AnyEnabled { get { return positionEnabled || rotationEnabled || overshootEnabled; } }

        /// <summary>
        /// Offsets to add to the evaluated pose at time. clip is null when it has no keys: the
        /// shake then runs alone, with no key calming and no overshoot.
        /// </summary>
        public void EvaluateDeltas(CameraAnimationClip clip, float time, Vector3 evalPos, Vector3 evalEuler,
            out Vector3 posDelta, out Vector3 eulerDelta)
        {
            posDelta = Vector3.zero;
            eulerDelta = Vector3.zero;
            float calm = clip != null && respectKeys ? KeyCalm(clip, time) : 1f;
            if (positionEnabled)
                posDelta = Noise3(time * positionSpeed, 0f) * positionAmplitude * calm;
            if (rotationEnabled)
                eulerDelta = Noise3(time * rotationSpeed, 100f) * rotationAmplitude * calm;
            if (overshootEnabled && clip != null && overshoot > 0f && time > 0f)
            {
                float back = Mathf.Max(0f, time - overshoot);
                Vector3 pastPos, pastEuler;
                float fov;
                clip.Evaluate(back, out pastPos, out pastEuler, out fov);
                posDelta += (evalPos - pastPos) * overshootWeight;
                eulerDelta += new Vector3(Mathf.DeltaAngle(pastEuler.x, evalEuler.x),
                    Mathf.DeltaAngle(pastEuler.y, evalEuler.y),
                    Mathf.DeltaAngle(pastEuler.z, evalEuler.z)) * overshootWeight;
            }
        }

        Vector3 Noise3(float t, float lane)
        {
            float s = (seed % 9973) * 0.731f + lane;
            return new Vector3(
                Mathf.PerlinNoise(t, s) * 2f - 1f,
                Mathf.PerlinNoise(t, s + 31.7f) * 2f - 1f,
                Mathf.PerlinNoise(t, s + 63.1f) * 2f - 1f);
        }

        /// <summary>1 far from keys, falling to 1 - respectKey on a key.</summary>
        float KeyCalm(CameraAnimationClip clip, float time)
        {
            float nearest = float.MaxValue;
            float gap = float.MaxValue;
            foreach (CameraCurve curve in clip.curves)
            {
                if (curve == null || !curve.HasKeys) continue;
                for (int i = 0; i < curve.keys.Count; i++)
                {
                    float d = Mathf.Abs(curve.keys[i].time - time);
                    if (d >= nearest) continue;
                    nearest = d;
                    float prev = i > 0 ? curve.keys[i].time - curve.keys[i - 1].time : float.MaxValue;
                    float next = i < curve.keys.Count - 1 ? curve.keys[i + 1].time - curve.keys[i].time : float.MaxValue;
                    gap = Mathf.Min(prev, next);
                }
            }
            if (nearest == float.MaxValue) return 1f;
            float reach = keyDistanceBased ? (gap == float.MaxValue ? 0f : gap * respectWeight) : respectWeight;
            if (reach <= 0f) return 1f;
            float x = Mathf.Clamp01(nearest / reach);
            float near = Mathf.Pow(1f - x, Mathf.Max(0.01f, respectExp));
            return 1f - Mathf.Clamp01(respectKey) * near;
        }
    }
}
