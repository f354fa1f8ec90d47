// Stand-in for UnityEngine.AnimationCurve (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
        }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                }
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Count;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time)
                {
                    return -1;
                }
                if (m_Keys[i].time > key.time)
                {
                    m_Keys.Insert(i, key);
                    return i;
                }
            }
            m_Keys.Add(key);
            return m_Keys.Count - 1;
        }

        public void RemoveKey(int index) => m_Keys.RemoveAt(index);

        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count)
            {
                return;
            }
            Keyframe k = m_Keys[index];
            float inSlope = 0f;
            float outSlope = 0f;
            bool hasPrev = index > 0;
            bool hasNext = index < m_Keys.Count - 1;
            if (hasPrev)
            {
                Keyframe p = m_Keys[index - 1];
                inSlope = (k.value - p.value) / Math.Max(k.time - p.time, 1e-6f);
            }
            if (hasNext)
            {
                Keyframe n = m_Keys[index + 1];
                outSlope = (n.value - k.value) / Math.Max(n.time - k.time, 1e-6f);
            }
            if (!hasPrev)
            {
                inSlope = outSlope;
            }
            if (!hasNext)
            {
                outSlope = inSlope;
            }
            float w = Mathf.Clamp(weight, -1f, 1f);
            float tangent = (1f + w) * 0.5f * inSlope + (1f - w) * 0.5f * outSlope;
            k.inTangent = tangent;
            k.outTangent = tangent;
            m_Keys[index] = k;
        }

        /// <summary>
        /// This stub has no preWrapMode or postWrapMode, so outside the key range it always returns
        /// the first or last key's value. Between keys it always uses cubic Hermite interpolation
        /// from the tangents. Unity also honours wrap modes and weighted keys.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            if (time >= m_Keys[n - 1].time)
            {
                return m_Keys[n - 1].value;
            }
            int i = 1;
            while (m_Keys[i].time < time)
            {
                i++;
            }
            Keyframe a = m_Keys[i - 1];
            Keyframe b = m_Keys[i];
            float dt = b.time - a.time;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
