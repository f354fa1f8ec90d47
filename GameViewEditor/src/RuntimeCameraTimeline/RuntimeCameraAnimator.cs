using System;
using UnityEngine;

namespace RuntimeCameraTimeline
{
    /// <summary>
    /// The runtime animation engine. Owns the playhead, evaluates the active clip, drives the
    /// camera transform, and records new keyframes from the camera's live pose.
    /// </summary>
    [DisallowMultipleComponent]
    public class RuntimeCameraAnimator : MonoBehaviour
    {
        public Camera targetCamera;

        public CameraAnimationClip clip;
        public bool useLocalSpace = true;

        public bool applyPosition = true;
        public bool applyRotation = true;
        public bool applyFov = true;

        [Tooltip("Timeline frame rate. Used for stepping and the FPS field.")]
        public float frameRate = 30f;

        [Tooltip("When recording, new keys overwrite keys that sit this close in time.")]
        public float recordMergeWindow = 0.03f;

        public bool playOnStart;

        [Header("Handheld noise")]
        public CameraHandheldNoise handheld = new CameraHandheldNoise();

        /// <summary>True while automatic playback is advancing the playhead.</summary>
        public bool IsPlaying { get; private set; }

        /// <summary>True while keyframes are being recorded from manually controlled pose changes.</summary>
        public bool IsRecording { get; private set; }

        /// <summary>Current playhead position in seconds.</summary>
        public float Time { get; private set; }

        /// <summary>Continuously accumulated euler values. Unity eulerAngles wraps to [0,360),
        /// which would otherwise create huge key-to-key jumps near zero.</summary>
        Vector3 _continuousEuler;
        bool _eulerSeeded;

        /// <summary>
        /// When set, SetTime moves the playhead without applying the clip pose to the camera.
        /// </summary>
        bool _suppressApply;

        // The handheld noise offset added to the camera by the most recent ApplyPoseAt. It is
        // subtracted again before sampling, so shake is never recorded as manual camera motion.
        Vector3 _appliedNoisePos;
        Vector3 _appliedNoiseEuler;

        /// <summary>Fired whenever the playhead moves, with the new time.</summary>
        public event Action<float> TimeChanged;

        public event Action PlaybackStarted;
        public event Action PlaybackPaused;
        public event Action PlaybackStopped;

        /// <summary>Convenience duration of the active clip in seconds.</summary>
        public float Duration
        {
            get
            {
                // The 0.1 s floor avoids zero-length clips in clamping and wrapping. With no clip
                // assigned, the reported duration is 5 s, matching the default empty clip.
                return clip != null ? Mathf.Max(0.1f, clip.duration) : 5f;
            }
        }

        /// <summary>Duration of one timeline frame in seconds, at the configured frame rate.</summary>
        public float FrameDuration
        {
            get
            {
                // The frame rate is floored at 1 fps, so a zero or negative rate gives one-second
                // frames instead of dividing by zero.
                return 1f / Mathf.Max(1f, frameRate);
            }
        }

        /// <summary>The camera that animation drives. Falls back to the main camera when unset.</summary>
        public Camera ResolvedCamera
        {
            get
            {
                if (targetCamera == null)
                {
                    // The camera is resolved lazily and cached in the field. A camera on this
                    // object is preferred over the main camera.
                    targetCamera = GetComponent<Camera>();
                    if (targetCamera == null)
                    {
                        targetCamera = Camera.main;
                    }
                }
                return targetCamera;
            }
        }

        /// <summary>The active clip, creating an empty default when none is assigned.</summary>
        public CameraAnimationClip ActiveClip
        {
            get
            {
                if (clip == null)
                {
                    clip = CameraAnimationClip.CreateEmpty(duration: 5f);
                }
                // EnsureCurves runs on every access, so callers can rely on the curves existing
                // even for clips deserialized without them.
                clip.EnsureCurves();
                return clip;
            }
        }

        void Reset()
        {
            targetCamera = GetComponent<Camera>();
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }
        }

        void Awake()
        {
            if (targetCamera == null)
            {
                targetCamera = GetComponent<Camera>();
                if (targetCamera == null)
                {
                    targetCamera = Camera.main;
                }
            }

            if (clip == null)
            {
                clip = CameraAnimationClip.CreateEmpty(duration: 5f);
            }
            else
            {
                clip.EnsureCurves();
            }

            SeedEuler();
        }

        void Start()
        {
            if (playOnStart)
            {
                Play();
            }
        }

        void LateUpdate()
        {
            if (IsPlaying)
            {
                // LateUpdate so camera rig Update() dampers (Cinemachine, smoothers) cannot
                // overwrite the keyframed pose after we apply it.
                SetTime(Time + UnityEngine.Time.deltaTime);
                return;
            }

            // Editing at a resting playhead, only noise can be animating the camera.
            if (handheld != null && handheld.AnyEnabled && !IsRecording)
            {
                // Re-evaluating every frame while paused keeps the shake animating at a fixed
                // playhead.
                ApplyPoseAt(Time);
            }
        }

        /// <summary>Start playback. Rewinds to zero when an authored clip previously ended.</summary>
        public void Play()
        {
            IsPlaying = true;
            // Rewinding only when a Once clip has finished lets Play restart from the beginning.
            // Looping clips resume from wherever they stopped.
            if (Time >= Duration && ActiveClip.wrapMode == ClipWrapMode.Once)
            {
                Time = 0f;
            }
            PlaybackStarted?.Invoke();
        }

        public void Pause()
        {
            IsPlaying = false;
            PlaybackPaused?.Invoke();
        }

        public void Stop()
        {
            IsPlaying = false;
            // applyWrap is false so the rewind to zero goes through clamping instead of wrap
            // logic.
            SetTime(0f, applyWrap: false);
            PlaybackStopped?.Invoke();
        }

        public void TogglePlay()
        {
            if (IsPlaying)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        /// <summary>
        /// Toggle recording. Starting a recording pauses playback so playhead motion cannot be
        /// mistaken for manual camera control.
        /// </summary>
        public void SetRecording(bool recording)
        {
            if (recording)
            {
                IsPlaying = false;
                // Noise must be removed before reseeding, or SeedEuler would take the shaken
                // rotation as the recording baseline.
                StripAppliedNoise();
                // Reseeding follows any external rotation made while not recording, so the first
                // recorded rotation keys continue from the live pose.
                SeedEuler();
            }
            IsRecording = recording;
        }

        /// <summary>
        /// Remove the last applied noise offset from the camera transform without evaluating the
        /// clip. Used when recording starts at a resting playhead, so the noise baked into
        /// whatever ApplyPoseAt last wrote is not recorded as manual camera motion.
        /// </summary>
        void StripAppliedNoise()
        {
            Camera cam = ResolvedCamera;
            if (cam == null)
            {
                return;
            }
            Transform t = cam.transform;
            if (useLocalSpace)
            {
                t.localPosition -= _appliedNoisePos;
                t.localEulerAngles -= _appliedNoiseEuler;
            }
            else
            {
                t.position -= _appliedNoisePos;
                t.eulerAngles -= _appliedNoiseEuler;
            }
            _appliedNoisePos = Vector3.zero;
            _appliedNoiseEuler = Vector3.zero;
        }

        /// <summary>
        /// Move the playhead and apply the pose at that time.
        /// </summary>
        public void SetTime(float time, bool applyWrap = true)
        {
            if (clip == null)
            {
                // With no clip, the playhead only moves and is clamped at zero. No pose is applied
                // and no TimeChanged event fires.
                Time = Mathf.Max(0f, time);
                return;
            }

            if (applyWrap && IsPlaying)
            {
                // A Once clip stops at its end and clamps the playhead to the raw duration. The
                // other wrap modes are left to WrapTime.
                if (clip.wrapMode == ClipWrapMode.Once && time >= clip.duration)
                {
                    Time = clip.duration;
                    IsPlaying = false;
                }
                else
                {
                    Time = clip.WrapTime(time);
                }
            }
            else
            {
                // Scrubbing, stepping and stopping clamp to Duration, which is at least 0.1 s even
                // if the clip stores less.
                Time = Mathf.Clamp(time, 0f, Duration);
            }

            if (!_suppressApply)
            {
                ApplyPoseAt(Time);
            }
            TimeChanged?.Invoke(Time);
        }

        /// <summary>Change the clip duration without moving existing keys.</summary>
        public void SetDuration(float duration)
        {
            // Uses the same 0.1 s floor as Duration. Keys past the new end are kept, and only the
            // playhead is pulled back.
            ActiveClip.duration = Mathf.Max(0.1f, duration);
            if (Time > ActiveClip.duration)
            {
                SetTime(ActiveClip.duration, applyWrap: false);
            }
        }

        /// <summary>
        /// Evaluate the clip at a time and write enabled channels to the camera, adding handheld
        /// noise on top when it is enabled and not recording.
        /// </summary>
        public void ApplyPoseAt(float time)
        {
            Camera cam = ResolvedCamera;
            if (cam == null)
            {
                return;
            }

            CameraAnimationClip c = ActiveClip;
            bool hasKeys = c.HasAnyKeys();
            // Evaluate the clip locally, then add the playhead-only handheld offset on top rather
            // than keyframing it. When there are no keys there is no base pose, so the effective
            // pose is the current one and only the shake drives the camera.
            Vector3 evalPos = Vector3.zero, evalEuler = Vector3.zero;
            float evalFov = cam.fieldOfView;
            bool wantNoise = !IsRecording && handheld != null && handheld.AnyEnabled;
            if (hasKeys)
            {
                c.Evaluate(time, out evalPos, out evalEuler, out evalFov);
            }
            else if (!wantNoise)
            {
                return;
            }

            Transform t = cam.transform;
            Vector3 before = useLocalSpace ? t.localPosition : t.position;
            Vector3 beforeEuler = useLocalSpace ? t.localEulerAngles : t.eulerAngles;

            // Subtract the previous noise first so a channel without keys keeps its current,
            // un-shaken transform value instead of defaulting to zero.
            Vector3 baseline = before - _appliedNoisePos;
            Vector3 baselineEuler = beforeEuler - _appliedNoiseEuler;

            if (wantNoise)
            {
                // Passing null when the clip has no keys tells the noise to drive the camera on
                // its own, with zero evaluated values as the base.
                handheld.EvaluateDeltas(hasKeys ? c : null, time, evalPos, evalEuler, out _appliedNoisePos, out _appliedNoiseEuler);
            }
            else
            {
                _appliedNoisePos = Vector3.zero;
                _appliedNoiseEuler = Vector3.zero;
            }

            if (applyPosition)
            {
                Vector3 pos = ComposePartial(baseline, evalPos) + _appliedNoisePos;
                if (useLocalSpace)
                {
                    t.localPosition = pos;
                }
                else
                {
                    t.position = pos;
                }
            }

            if (applyRotation)
            {
                Vector3 rotationBaseline = ComposePartialEuler(baselineEuler, evalEuler);
                Vector3 euler = rotationBaseline + _appliedNoiseEuler;
                if (useLocalSpace)
                {
                    t.localEulerAngles = euler;
                }
                else
                {
                    t.eulerAngles = euler;
                }
                // Store the applied euler without the noise, so the continuous seed follows the clip.
                _continuousEuler = euler - _appliedNoiseEuler;
                _eulerSeeded = true;
            }

            ApplyFovToCamera(evalFov);
        }

        /// <summary>Write the FOV to the camera when the FOV channel has keys.</summary>
        public void ApplyFovToCamera(float fov)
        {
            if (!applyFov)
            {
                return;
            }
            Camera cam = ResolvedCamera;
            // FOV is written only when its curve has keys, so an unkeyed FOV is never overwritten
            // with the evaluated fallback.
            CameraCurve fovCurve = ActiveClip.GetCurve(CameraProperty.FOV);
            if (cam == null || fovCurve == null || !fovCurve.HasKeys)
            {
                return;
            }
            // Clamped to 1..179 degrees, inside the range a perspective camera accepts. SetFovKey
            // stores keys with the same clamp.
            cam.fieldOfView = Mathf.Clamp(fov, 1f, 179f);
        }

        /// <summary>Current camera field of view.</summary>
        public float GetCameraFov()
        {
            Camera cam = ResolvedCamera;
            // Returns 60 when no camera is resolved, so FOV sampling still yields a usable value.
            return cam != null ? cam.fieldOfView : 60f;
        }

        /// <summary>Set only the FOV key at a time.</summary>
        public void SetFovKey(float time, float fov)
        {
            SetKey(CameraProperty.FOV, time, Mathf.Clamp(fov, 1f, 179f));
        }

        /// <summary>Insert an FOV key from the camera's current field of view.</summary>
        public void InsertFovKeyFromCamera()
        {
            SetFovKey(Time, GetCameraFov());
        }

        /// <summary>Sample the camera's current pose, without applied noise, into the timeline's value space.</summary>
        public void SampleCurrent(out Vector3 position, out Vector3 euler, out float fov)
        {
            Camera cam = ResolvedCamera;
            // Falls back to this object's transform when no camera is resolved, so sampling never
            // dereferences null.
            Transform t = cam != null ? cam.transform : transform;
            position = (useLocalSpace ? t.localPosition : t.position) - _appliedNoisePos;
            // Advances the continuous euler from the live rotation so that sampled rotation keys
            // stay unwrapped, for example 362 rather than 2.
            SeedEuler();
            _continuousEuler -= _appliedNoiseEuler;
            euler = _continuousEuler;
            fov = GetCameraFov();
        }

        /// <summary>Sample one channel of the current camera pose.</summary>
        public float SampleProperty(CameraProperty property)
        {
            SampleCurrent(out Vector3 position, out Vector3 euler, out float fov);
            switch (property)
            {
                case CameraProperty.PosX:
                    return position.x;
                case CameraProperty.PosY:
                    return position.y;
                case CameraProperty.PosZ:
                    return position.z;
                case CameraProperty.RotX:
                    return euler.x;
                case CameraProperty.RotY:
                    return euler.y;
                case CameraProperty.RotZ:
                    return euler.z;
                case CameraProperty.FOV:
                    return fov;
                default:
                    return 0f;
            }
        }

        /// <summary>Insert a key for every channel at the playhead from the camera's current pose.</summary>
        public void InsertKeyAtPlayhead()
        {
            SampleCurrent(out Vector3 position, out Vector3 euler, out float fov);
            float t = Time;
            SetKey(CameraProperty.PosX, t, position.x);
            SetKey(CameraProperty.PosY, t, position.y);
            SetKey(CameraProperty.PosZ, t, position.z);
            SetKey(CameraProperty.RotX, t, euler.x);
            SetKey(CameraProperty.RotY, t, euler.y);
            SetKey(CameraProperty.RotZ, t, euler.z);
            SetKey(CameraProperty.FOV, t, fov);
        }

        /// <summary>Insert a single-channel key at the playhead from the camera's current pose.</summary>
        public void InsertKeyAtPlayhead(CameraProperty property)
        {
            // FOV goes through SetFovKey so its value gets the 1..179 clamp.
            if (property == CameraProperty.FOV)
            {
                InsertFovKeyFromCamera();
                return;
            }

            SetKey(property, Time, SampleProperty(property));
        }

        /// <summary>Set a single channel key at the given time/value.</summary>
        public void SetKey(CameraProperty property, float time, float value)
        {
            CameraCurve curve = ActiveClip.GetCurve(property);
            if (curve == null)
            {
                return;
            }
            curve.AddKey(time, value, KeyInterpolation.Smooth);
        }

        /// <summary>
        /// Record changed channels: while recording, any channel whose live camera value differs
        /// from the value the clip already predicts gets a new key at the current playhead time.
        /// </summary>
        public void RecordChangedChannels()
        {
            // Checks the field rather than ResolvedCamera, so no camera lookup happens here.
            if (!IsRecording || targetCamera == null)
            {
                return;
            }

            SampleCurrent(out Vector3 position, out Vector3 euler, out float fov);
            MaybeRecord(CameraProperty.PosX, position.x);
            MaybeRecord(CameraProperty.PosY, position.y);
            MaybeRecord(CameraProperty.PosZ, position.z);
            MaybeRecord(CameraProperty.RotX, euler.x);
            MaybeRecord(CameraProperty.RotY, euler.y);
            MaybeRecord(CameraProperty.RotZ, euler.z);
            MaybeRecord(CameraProperty.FOV, fov);
        }

        void MaybeRecord(CameraProperty property, float liveValue)
        {
            CameraCurve curve = ActiveClip.GetCurve(property);
            if (curve == null)
            {
                return;
            }

            // An empty curve has no feedback to prevent, so its very first key always records.
            // For channels that already have keys, compare against the clip's computed value at
            // this playhead time.
            float predicted = curve.HasKeys ? curve.Evaluate(Time) : float.NaN;
            // The 0.0005 tolerance keeps float round-trip error between evaluation and the
            // transform from adding a key on every call. A NaN prediction always records, because
            // a NaN comparison would never exceed the tolerance.
            if (!curve.HasKeys || float.IsNaN(predicted) || Mathf.Abs(predicted - liveValue) > 0.0005f)
            {
                curve.AddKey(Time, liveValue, KeyInterpolation.Smooth);
            }
        }

        /// <summary>Jump to the earliest key time strictly after the playhead. Pauses playback.</summary>
        public bool JumpToNextKeyframe()
        {
            if (!TryFindNeighborKey(Time, forward: true, out float keyTime))
            {
                return false;
            }
            Pause();
            SetTime(keyTime, applyWrap: false);
            return true;
        }

        /// <summary>Jump to the latest key time strictly before the playhead. Pauses playback.</summary>
        public bool JumpToPreviousKeyframe()
        {
            if (!TryFindNeighborKey(Time, forward: false, out float keyTime))
            {
                return false;
            }
            Pause();
            SetTime(keyTime, applyWrap: false);
            return true;
        }

        /// <summary>Find the nearest key time strictly after or before the given time across all channels.</summary>
        public bool TryFindNeighborKey(float fromTime, bool forward, out float keyTime)
        {
            keyTime = fromTime;
            CameraAnimationClip c = ActiveClip;
            float best = forward ? float.PositiveInfinity : float.NegativeInfinity;
            bool found = false;
            foreach (CameraProperty p in CameraPropertyUtil.All)
            {
                CameraCurve curve = c.GetCurve(p);
                if (curve == null || !curve.HasKeys)
                {
                    continue;
                }
                for (int i = 0; i < curve.keys.Count; i++)
                {
                    float t = curve.keys[i].time;
                    if (forward)
                    {
                        // The 0.0005 margin skips a key sitting at the playhead, so repeated
                        // stepping always moves off the current key.
                        if (t > fromTime + 0.0005f && t < best)
                        {
                            best = t;
                            found = true;
                        }
                    }
                    else if (t < fromTime - 0.0005f && t > best)
                    {
                        best = t;
                        found = true;
                    }
                }
            }
            if (!found)
            {
                return false;
            }
            keyTime = best;
            return true;
        }

        /// <summary>Reseed the continuous euler from the transform when the camera moved externally.</summary>
        public void SeedEuler()
        {
            Camera cam = ResolvedCamera;
            if (cam == null)
            {
                _continuousEuler = Vector3.zero;
                _eulerSeeded = true;
                return;
            }
            Transform t = cam.transform;
            Vector3 active = useLocalSpace ? t.localEulerAngles : t.eulerAngles;
            if (!_eulerSeeded)
            {
                _continuousEuler = active;
                _eulerSeeded = true;
            }
            else
            {
                _continuousEuler = new Vector3(
                    ContinueAxis(_continuousEuler.x, active.x),
                    ContinueAxis(_continuousEuler.y, active.y),
                    ContinueAxis(_continuousEuler.z, active.z));
            }
        }

        static float ContinueAxis(float previous, float wrapped)
        {
            // Normalizes both angles into [0,360) so the difference is taken between like values.
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and needs the +360 to
            // become 330.
            wrapped %= 360f;
            if (wrapped < 0f)
            {
                wrapped += 360f;
            }
            float prevWrapped = previous % 360f;
            if (prevWrapped < 0f)
            {
                prevWrapped += 360f;
            }
            // Takes the shortest signed step between the wrapped angles and adds it to the
            // unwrapped history. Example: previous 359, wrapped 2 gives delta -357, corrected to
            // +3, so the result is 362 instead of a jump back to 2.
            float delta = wrapped - prevWrapped;
            if (delta > 180f)
            {
                delta -= 360f;
            }
            if (delta < -180f)
            {
                delta += 360f;
            }
            return previous + delta;
        }

        bool HasKeys(params CameraProperty[] props)
        {
            for (int i = 0; i < props.Length; i++)
            {
                CameraCurve curve = ActiveClip.GetCurve(props[i]);
                if (curve != null && curve.HasKeys)
                {
                    return true;
                }
            }
            return false;
        }

        Vector3 ComposePartial(Vector3 current, Vector3 evaluated)
        {
            CameraAnimationClip c = ActiveClip;
            // Each channel with no keys keeps its current value, letting partially keyed clips
            // animate only some axes.
            return new Vector3(
                c.GetCurve(CameraProperty.PosX).HasKeys ? evaluated.x : current.x,
                c.GetCurve(CameraProperty.PosY).HasKeys ? evaluated.y : current.y,
                c.GetCurve(CameraProperty.PosZ).HasKeys ? evaluated.z : current.z);
        }

        Vector3 ComposePartialEuler(Vector3 current, Vector3 evaluated)
        {
            CameraAnimationClip c = ActiveClip;
            return new Vector3(
                c.GetCurve(CameraProperty.RotX).HasKeys ? evaluated.x : current.x,
                c.GetCurve(CameraProperty.RotY).HasKeys ? evaluated.y : current.y,
                c.GetCurve(CameraProperty.RotZ).HasKeys ? evaluated.z : current.z);
        }
    }
}
