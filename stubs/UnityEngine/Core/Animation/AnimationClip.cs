// Stand-in for UnityEngine.AnimationClip and WrapMode (Unity engine, not available here): keeps its curves and samples them onto a hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        internal sealed class Binding
        {
            public string path;
            public Type type;
            public string property;
            public AnimationCurve curve;
        }

        internal readonly List<Binding> bindings = new List<Binding>();

        public bool legacy { get; set; }

        public WrapMode wrapMode { get; set; }

        public float frameRate { get; set; } = 60f;

        public bool empty
        {
            get { return bindings.Count == 0; }
        }

        public float length
        {
            get
            {
                float end = 0f;
                foreach (Binding b in bindings)
                {
                    Keyframe[] keys = b.curve.keys;
                    if (keys.Length > 0)
                    {
                        end = Mathf.Max(end, keys[keys.Length - 1].time);
                    }
                }
                return end;
            }
        }

        /// <summary>
        /// The legacy flag is never checked here, unlike Unity, where SetCurve at runtime works
        /// only on legacy clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string path = relativePath ?? "";
            bindings.RemoveAll(b => b.path == path && b.type == type && b.property == propertyName);
            if (curve != null)
            {
                bindings.Add(new Binding { path = path, type = type, property = propertyName, curve = curve });
            }
        }

        // Flips the sign of rotation keys where needed so each key is the shortest way from the one before.
        public void EnsureQuaternionContinuity()
        {
            Dictionary<string, AnimationCurve[]> rotations = new Dictionary<string, AnimationCurve[]>();
            foreach (Binding b in bindings)
            {
                string prop = TransformProperty(b.property);
                if (b.type != typeof(Transform) || !prop.StartsWith("localRotation.", StringComparison.Ordinal))
                {
                    continue;
                }
                int axis = "xyzw".IndexOf(prop[prop.Length - 1]);
                AnimationCurve[] set;
                if (!rotations.TryGetValue(b.path, out set))
                {
                    set = new AnimationCurve[4];
                    rotations[b.path] = set;
                }
                if (axis >= 0)
                {
                    set[axis] = b.curve;
                }
            }
            foreach (AnimationCurve[] set in rotations.Values)
            {
                if (set[0] == null || set[1] == null || set[2] == null || set[3] == null)
                {
                    continue;
                }
                Keyframe[][] keys = { set[0].keys, set[1].keys, set[2].keys, set[3].keys };
                int n = keys[0].Length;
                if (keys[1].Length != n || keys[2].Length != n || keys[3].Length != n)
                {
                    continue;
                }
                for (int i = 1; i < n; i++)
                {
                    float dot = 0f;
                    for (int a = 0; a < 4; a++)
                    {
                        dot += keys[a][i].value * keys[a][i - 1].value;
                    }
                    if (dot < 0f)
                    {
                        for (int a = 0; a < 4; a++)
                        {
                            keys[a][i].value = -keys[a][i].value;
                            keys[a][i].inTangent = -keys[a][i].inTangent;
                            keys[a][i].outTangent = -keys[a][i].outTangent;
                        }
                    }
                }
                for (int a = 0; a < 4; a++)
                {
                    set[a].keys = keys[a];
                }
            }
        }

        static string TransformProperty(string property)
        {
            if (property.StartsWith("m_LocalPosition", StringComparison.Ordinal))
            {
                return "localPosition" + property.Substring(15);
            }
            if (property.StartsWith("m_LocalRotation", StringComparison.Ordinal))
            {
                return "localRotation" + property.Substring(15);
            }
            if (property.StartsWith("m_LocalScale", StringComparison.Ordinal))
            {
                return "localScale" + property.Substring(12);
            }
            if (property.StartsWith("localEulerAnglesRaw", StringComparison.Ordinal))
            {
                return "localEulerAngles" + property.Substring(19);
            }
            return property;
        }

        // Writes every curve's value at the given time onto the objects under root (paths are relative to root).
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null)
            {
                return;
            }
            Dictionary<Transform, float?[]> poses = new Dictionary<Transform, float?[]>();
            foreach (Binding b in bindings)
            {
                Transform target = b.path.Length == 0 ? go.transform : go.transform.Find(b.path);
                if (target == null)
                {
                    continue;
                }
                float value = b.curve.Evaluate(time);
                if (b.type == typeof(Transform))
                {
                    string prop = TransformProperty(b.property);
                    int dot = prop.LastIndexOf('.');
                    if (dot < 0)
                    {
                        continue;
                    }
                    int group = Array.IndexOf(new[] { "localPosition", "localRotation", "localScale", "localEulerAngles" }, prop.Substring(0, dot));
                    int axis = "xyzw".IndexOf(prop[prop.Length - 1]);
                    if (group < 0 || axis < 0)
                    {
                        continue;
                    }
                    float?[] pose;
                    if (!poses.TryGetValue(target, out pose))
                    {
                        pose = new float?[16];
                        poses[target] = pose;
                    }
                    pose[group * 4 + axis] = value;
                }
                else
                {
                    Component c = target.GetComponent(b.type);
                    if (c != null)
                    {
                        SetMember(c, b.property, value);
                    }
                }
            }
            foreach (KeyValuePair<Transform, float?[]> kv in poses)
            {
                Apply(kv.Key, kv.Value);
            }
        }

        static void Apply(Transform t, float?[] p)
        {
            if (p[0].HasValue || p[1].HasValue || p[2].HasValue)
            {
                Vector3 v = t.localPosition;
                t.localPosition = new Vector3(p[0] ?? v.x, p[1] ?? v.y, p[2] ?? v.z);
            }
            if (p[4].HasValue || p[5].HasValue || p[6].HasValue || p[7].HasValue)
            {
                Quaternion q = t.localRotation;
                Vector4 r = new Vector4(p[4] ?? q.x, p[5] ?? q.y, p[6] ?? q.z, p[7] ?? q.w);
                float m = r.magnitude;
                if (m > 0f)
                {
                    t.localRotation = new Quaternion(r.x / m, r.y / m, r.z / m, r.w / m);
                }
            }
            if (p[8].HasValue || p[9].HasValue || p[10].HasValue)
            {
                Vector3 s = t.localScale;
                t.localScale = new Vector3(p[8] ?? s.x, p[9] ?? s.y, p[10] ?? s.z);
            }
            if (p[12].HasValue || p[13].HasValue || p[14].HasValue)
            {
                Vector3 e = t.localEulerAngles;
                t.localEulerAngles = new Vector3(p[12] ?? e.x, p[13] ?? e.y, p[14] ?? e.z);
            }
        }

        static void SetMember(Component c, string property, float value)
        {
            if (property == "m_Enabled" && c is Behaviour behaviour)
            {
                behaviour.enabled = value > 0.5f;
                return;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            string[] parts = property.Split('.');
            Type t = c.GetType();
            FieldInfo f = t.GetField(parts[0], flags);
            PropertyInfo p = f == null ? t.GetProperty(parts[0], flags) : null;
            Type memberType = f != null ? f.FieldType : p != null && p.CanWrite ? p.PropertyType : null;
            if (memberType == null)
            {
                return;
            }
            object current = f != null ? f.GetValue(c) : p.GetValue(c, null);
            object next;
            if (parts.Length == 1)
            {
                next = memberType == typeof(bool) ? (object)(value > 0.5f) : memberType == typeof(int) ? (object)(int)value : memberType == typeof(float) ? (object)value : null;
            }
            else
            {
                FieldInfo sub = memberType.GetField(parts[1], flags);
                if (sub == null || sub.FieldType != typeof(float) || current == null)
                {
                    return;
                }
                sub.SetValue(current, value);
                next = current;
            }
            if (next == null)
            {
                return;
            }
            if (f != null)
            {
                f.SetValue(c, next);
            }
            else
            {
                p.SetValue(c, next, null);
            }
        }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }
}
