/*
 * Converts a camera clip to and from JSON through plain data classes that JsonUtility can
 * serialize, storing enums as their integer values. ToJson snapshots every curve and key.
 * ApplyJson resets the clip's curves and rebuilds them from the parsed data. File helpers wrap
 * both around a path, with a default under the persistent data folder.
 */
using System;
using System.IO;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    public static class CameraClipSerializer
    {
        [Serializable]
        private class KeyDto
        {
            public float time;
            public float value;
            public float inTangent;
            public float outTangent;
            /// <summary>
            /// Stored as the enum's number, so reordering KeyInterpolation, CameraProperty or
            /// TimelineWrapMode members changes what existing files mean.
            /// </summary>
            public int interpolation;
            public bool brokenTangents;
        }

        [Serializable]
        private class CurveDto
        {
            public int property;
            public bool enabled;
            public KeyDto[] keys;
        }

        [Serializable]
        private class ClipDto
        {
            public float duration;
            public int wrapMode;
            public CurveDto[] curves;
        }

        public static string ToJson(CameraAnimationClip clip, bool pretty = true)
        {
            // A null clip gives an empty JSON object instead of failing.
            if (clip == null) return "{}";
            // Filled first so the output carries an entry for every property, keyed or not.
            clip.EnsureCurves();

            ClipDto dto = new ClipDto
            {
                duration = clip.duration,
                wrapMode = (int)clip.wrapMode,
                curves = new CurveDto[clip.curves.Count]
            };

            for (int i = 0; i < clip.curves.Count; i++)
            {
                CameraCurve curve = clip.curves[i];
                CurveDto cd = new CurveDto
                {
                    property = (int)curve.property,
                    enabled = curve.enabled,
                    keys = new KeyDto[curve.keys.Count]
                };

                for (int k = 0; k < curve.keys.Count; k++)
                {
                    CameraKeyframe key = curve.keys[k];
                    cd.keys[k] = new KeyDto
                    {
                        time = key.time,
                        value = key.value,
                        inTangent = key.inTangent,
                        outTangent = key.outTangent,
                        interpolation = (int)key.interpolation,
                        brokenTangents = key.brokenTangents
                    };
                }
                dto.curves[i] = cd;
            }

            return JsonUtility.ToJson(dto, pretty);
        }

        public static void ApplyJson(CameraAnimationClip clip, string json)
        {
            if (clip == null || string.IsNullOrEmpty(json)) return;
            ClipDto dto = JsonUtility.FromJson<ClipDto>(json);
            if (dto == null) return;

            // Durations below 0.1 in the file are raised to 0.1, matching the Min attribute on the
            // field.
            clip.duration = Mathf.Max(0.1f, dto.duration);
            clip.wrapMode = (TimelineWrapMode)dto.wrapMode;
            // Clearing and then refilling means properties absent from the JSON keep none of their
            // old keys.
            clip.curves.Clear();
            clip.EnsureCurves();

            if (dto.curves == null) return;

            foreach (CurveDto cd in dto.curves)
            {
                CameraCurve curve = clip.GetCurve((CameraProperty)cd.property);
                // A property number outside the known set gets its own appended curve; a property
                // listed twice ends up with the keys of its last entry.
                if (curve == null)
                {
                    curve = new CameraCurve((CameraProperty)cd.property);
                    clip.curves.Add(curve);
                }

                curve.enabled = cd.enabled;
                curve.keys.Clear();

                if (cd.keys != null)
                {
                    foreach (KeyDto kd in cd.keys)
                    {
                        curve.keys.Add(new CameraKeyframe
                        {
                            time = kd.time,
                            value = kd.value,
                            inTangent = kd.inTangent,
                            outTangent = kd.outTangent,
                            interpolation = (KeyInterpolation)kd.interpolation,
                            brokenTangents = kd.brokenTangents
                        });
                    }
                    // Runs once per curve, after all of its keys are in place.
                    curve.RecalculateAutoTangents();
                }
            }
        }

        public static void SaveToFile(CameraAnimationClip clip, string path)
        {
            // Overwrites any existing file at the path.
            File.WriteAllText(path, ToJson(clip, true));
        }

        public static void LoadFromFile(CameraAnimationClip clip, string path)
        {
            // A missing file leaves the clip untouched.
            if (!File.Exists(path)) return;
            ApplyJson(clip, File.ReadAllText(path));
        }

        public static string DefaultPath(string clipName = "camera_clip")
        {
            // With the default name, this is camera_clip.json in Application.persistentDataPath.
            return Path.Combine(Application.persistentDataPath, clipName + ".json");
        }
    }
}
