using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// The keys of one camera channel, kept in time order. Smooth keys are joined by cubic
    /// Hermite segments, Linear by straight lines, Constant holds the value until the next key.
    /// </summary>
    [Serializable]
    public class CameraCurve
    {
        /// <summary>Keys closer than this in time are the same key.</summary>
        public const float TimeEpsilon = 0.0001f;

        public CameraProperty property;
        public bool enabled = true;
        public List<CameraKeyframe> keys = new List<CameraKeyframe>();

        public CameraCurve(CameraProperty property)
        {
            this.property = property;
        }

        public bool HasKeys { get { return keys != null && keys.Count > 0; } }

        public int Count { get { return keys != null ? keys.Count : 0; } }

        /// <summary>Adds a key, or overwrites the value of a key already at that time; returns its index.</summary>
        public int AddKey(float time, float value, KeyInterpolation interpolation)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                if (Mathf.Abs(keys[i].time - time) < TimeEpsilon)
                {
                    keys[i].value = value;
                    keys[i].interpolation = interpolation;
                    RecalculateAutoTangents();
                    return i;
                }
            }
            CameraKeyframe key = new CameraKeyframe { time = time, value = value, interpolation = interpolation };
            int at = 0;
            while (at < keys.Count && keys[at].time < time) at++;
            keys.Insert(at, key);
            RecalculateAutoTangents();
            return at;
        }

        public void RemoveKey(int index)
        {
            if (index < 0 || index >= keys.Count) return;
            keys.RemoveAt(index);
            RecalculateAutoTangents();
        }

        public void Clear()
        {
            keys.Clear();
        }

        public float Evaluate(float time)
        {
            if (!HasKeys) return CameraAnimationClip.Fallback(property);
            if (time <= keys[0].time) return keys[0].value;
            CameraKeyframe last = keys[keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (i < keys.Count - 2 && keys[i + 1].time <= time) i++;
            CameraKeyframe a = keys[i];
            CameraKeyframe b = keys[i + 1];
            float span = b.time - a.time;
            if (span <= TimeEpsilon) return b.value;
            float t = (time - a.time) / span;
            switch (a.interpolation)
            {
                case KeyInterpolation.Constant:
                    return a.value;
                case KeyInterpolation.Linear:
                    return Mathf.Lerp(a.value, b.value, t);
                default:
                    float t2 = t * t;
                    float t3 = t2 * t;
                    return (2f * t3 - 3f * t2 + 1f) * a.value
                         + (t3 - 2f * t2 + t) * span * a.outTangent
                         + (-2f * t3 + 3f * t2) * b.value
                         + (t3 - t2) * span * b.inTangent;
            }
        }

        /// <summary>Smallest and largest key value (0..1 without keys; widened by 1 when flat).</summary>
        public void GetValueRange(out float min, out float max)
        {
            if (!HasKeys)
            {
                min = 0f;
                max = 1f;
                return;
            }
            min = float.MaxValue;
            max = float.MinValue;
            foreach (CameraKeyframe k in keys)
            {
                min = Mathf.Min(min, k.value);
                max = Mathf.Max(max, k.value);
            }
            if (max - min < 1e-4f)
            {
                min -= 0.5f;
                max += 0.5f;
            }
        }

        /// <summary>
        /// Re-sorts the keys and gives every unbroken key Catmull-Rom slopes (flat at both ends),
        /// so Smooth segments pass through their keys without kinks.
        /// </summary>
        public void RecalculateAutoTangents()
        {
            if (keys == null) return;
            keys.Sort((x, y) => x.time.CompareTo(y.time));
            int n = keys.Count;
            for (int i = 0; i < n; i++)
            {
                CameraKeyframe k = keys[i];
                if (k.brokenTangents) continue;
                float slope = 0f;
                if (i > 0 && i < n - 1)
                {
                    float dt = keys[i + 1].time - keys[i - 1].time;
                    if (dt > TimeEpsilon) slope = (keys[i + 1].value - keys[i - 1].value) / dt;
                }
                k.inTangent = slope;
                k.outTangent = slope;
            }
        }
    }
}
