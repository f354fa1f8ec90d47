/*
 * Keyframed camera animation stored as one curve per camera property in a serializable list.
 * EnsureCurves fills in missing properties. Evaluate wraps the time by the wrap mode and samples
 * position, Euler rotation and field of view, and properties without keys fall back to defaults.
 * CreateRuntimeCopy and CreateEmpty build new in-memory instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    [CreateAssetMenu(menuName = "Runtime Camera Timeline/Camera Animation Clip", fileName = "CameraClip")]
    public class CameraAnimationClip : ScriptableObject
    {
        /// <summary>
        /// Min only limits Inspector input; ApplyJson in the serializer enforces the same floor.
        /// </summary>
        [Min(0.1f)]
        public float duration = 5f;
        public TimelineWrapMode wrapMode = TimelineWrapMode.Clamp;

        // Flat list instead of Dictionary — serialization-safe and Inspector-visible
        public List<CameraCurve> curves = new List<CameraCurve>();

        // ---- Init / Lookup ----

        // Makes sure every camera property has a curve object available.
        public void EnsureCurves()
        {
            if (curves == null) curves = new List<CameraCurve>();

            foreach (var prop in CameraPropertyUtil.All)
            {
                // Checking first means repeated calls add no second curve for a property.
                if (GetCurve(prop) == null)
                    curves.Add(new CameraCurve(prop));
            }
        }

        /// <summary>
        /// Linear scan that returns the first matching curve and skips null entries; it returns
        /// null when nothing matches.
        /// </summary>
        public CameraCurve GetCurve(CameraProperty property)
        {
            if (curves == null) return null;
            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] != null && curves[i].property == property)
                    return curves[i];
            }
            return null;
        }

        // ---- Playback ----

        public float WrapTime(float time)
        {
            // Durations at or below 0.0001 collapse every time to 0.
            if (duration <= 0.0001f) return 0f;

            // With duration 5 and time 7, Loop gives 2, PingPong gives 3 and Clamp gives 5.
            switch (wrapMode)
            {
                case TimelineWrapMode.Loop:
                    return Mathf.Repeat(time, duration);

                case TimelineWrapMode.PingPong:
                    // Mathf.PingPong wraps back and forth between 0 and duration
                    return Mathf.PingPong(time, duration);

                default: // Clamp and Once
                    return Mathf.Clamp(time, 0f, duration);
            }
        }

        public void Evaluate(float time, out Vector3 position, out Vector3 euler, out float fov)
        {
            // Runs on every call, so a clip missing curves gains them the first time it is
            // sampled.
            EnsureCurves();
            // Eval wraps again, which leaves an already wrapped time unchanged.
            time = WrapTime(time);

            position = new Vector3(
                Eval(CameraProperty.PosX, time),
                Eval(CameraProperty.PosY, time),
                Eval(CameraProperty.PosZ, time)
            );
            euler = new Vector3(
                Eval(CameraProperty.RotX, time),
                Eval(CameraProperty.RotY, time),
                Eval(CameraProperty.RotZ, time)
            );
            fov = Eval(CameraProperty.FOV, time);
        }

        public float Eval(CameraProperty property, float time)
        {
            CameraCurve curve = GetCurve(property);
            // A missing or keyless curve yields 60 for FOV and 0 otherwise, so an empty clip
            // evaluates to zero position, zero rotation and FOV 60.
            if (curve == null || !curve.HasKeys)
                return Fallback(property);

            return curve.Evaluate(WrapTime(time));
        }

        // ---- Helpers ----

        // HasKeys ensures a curve with real data counts, not just a known entry.
        public bool HasAnyKeys()
        {
            if (curves == null) return false;
            for (int i = 0; i < curves.Count; i++)
                if (curves[i] != null && curves[i].HasKeys) return true;
            return false;
        }

        /// <summary>
        /// Takes the last list entry of each keyed curve, so the result is the latest time only
        /// while keys are kept in time order; it is 0 when nothing is keyed.
        /// </summary>
        public float GetLastKeyframeTime()
        {
            float last = 0f;
            if (curves == null) return last;
            for (int i = 0; i < curves.Count; i++)
            {
                CameraCurve curve = curves[i];
                if (curve != null && curve.HasKeys)
                {
                    float t = curve.keys[curve.keys.Count - 1].time;
                    if (t > last) last = t;
                }
            }
            return last;
        }

        public CameraAnimationClip CreateRuntimeCopy()
        {
            CameraAnimationClip copy = CreateInstance<CameraAnimationClip>();
            copy.name = name + " (Runtime)";
            copy.duration = duration;
            copy.wrapMode = wrapMode;
            copy.curves = new List<CameraCurve>();
            // Fills the source first so the copy gets a curve for every property.
            EnsureCurves();

            foreach (var sourceCurve in curves)
            {
                CameraCurve newCurve = new CameraCurve(sourceCurve.property);
                newCurve.enabled = sourceCurve.enabled;
                if (sourceCurve.keys != null)
                {
                    // Keys go through Clone instead of being added to the copy by reference.
                    for (int i = 0; i < sourceCurve.keys.Count; i++)
                        newCurve.keys.Add(sourceCurve.keys[i].Clone());
                }
                copy.curves.Add(newCurve);
            }

            return copy;
        }

        public static CameraAnimationClip CreateEmpty(float duration = 5f)
        {
            CameraAnimationClip clip = CreateInstance<CameraAnimationClip>();
            clip.name = "Camera Clip";
            clip.duration = duration;
            clip.EnsureCurves();
            return clip;
        }

        public static float Fallback(CameraProperty property)
        {
            // Default FOV is 60, every other property defaults to 0
            return property == CameraProperty.FOV ? 60f : 0f;
        }
    }
}
