// Stand-in for UnityEngine.Animation, the legacy animation component (Unity engine, not available here): keeps its clips as states and,
// while enabled and playing, advances and samples the playing clip once a frame (called by PlayerLoopHost).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animation : Behaviour, IEnumerable
    {
        static readonly List<Animation> live = new List<Animation>();
        readonly List<AnimationState> states = new List<AnimationState>();
        AnimationState playing;

        public AnimationClip clip { get; set; }

        public bool playAutomatically { get; set; } = true;

        public WrapMode wrapMode { get; set; }

        public bool isPlaying
        {
            get { return playing != null && playing.enabled; }
        }

        public AnimationState this[string name]
        {
            get { return states.Find(s => s.name == name); }
        }

        public IEnumerator GetEnumerator()
        {
            return new List<AnimationState>(states).GetEnumerator();
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null)
            {
                return;
            }
            RemoveState(newName);
            states.Add(new AnimationState(clip, newName));
        }

        void RemoveState(string name)
        {
            AnimationState old = this[name];
            if (old != null)
            {
                states.Remove(old);
                if (playing == old)
                {
                    playing = null;
                }
            }
        }

        public bool Play()
        {
            if (clip == null)
            {
                return false;
            }
            AnimationState s = states.Find(x => x.clip == clip);
            if (s == null)
            {
                AddClip(clip, clip.name);
                s = this[clip.name];
            }
            return Play(s.name);
        }

        public bool Play(string animation)
        {
            AnimationState s = this[animation];
            if (s == null || !isActiveAndEnabled)
            {
                return false;
            }
            Stop();
            s.enabled = true;
            s.time = 0f;
            playing = s;
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState s in states)
            {
                s.enabled = false;
                s.time = 0f;
            }
            playing = null;
        }

        public void Stop(string name)
        {
            AnimationState s = this[name];
            if (s != null)
            {
                s.enabled = false;
                s.time = 0f;
                if (playing == s)
                {
                    playing = null;
                }
            }
        }

        /// <summary>
        /// Only the single playing state is sampled, unlike Unity, which blends every enabled state
        /// by its weight.
        /// </summary>
        public void Sample()
        {
            if (playing != null)
            {
                playing.clip.SampleAnimation(gameObject, playing.time);
            }
        }

        internal override void Attached()
        {
            live.Add(this);
            if (isActiveAndEnabled && playAutomatically)
            {
                Play();
            }
        }

        internal override void Detach()
        {
            live.Remove(this);
        }

        internal override void ActivationChanged(bool active)
        {
            EnabledChanged(active);
        }

        internal override void EnabledChanged(bool value)
        {
            if (value && playAutomatically && playing == null)
            {
                Play();
            }
        }

        internal static void UpdateAll(float deltaTime)
        {
            foreach (Animation a in live.ToArray())
            {
                a.Advance(deltaTime);
            }
        }

        void Advance(float deltaTime)
        {
            if (!isActiveAndEnabled || playing == null || !playing.enabled)
            {
                return;
            }
            AnimationState s = playing;
            s.time += deltaTime * s.speed;
            float len = s.length;
            WrapMode mode = s.wrapMode != WrapMode.Default ? s.wrapMode : wrapMode;
            if (len > 0f && s.time > len)
            {
                if (mode == WrapMode.Loop)
                {
                    // The stored time is wrapped back into the clip length, whereas in Unity a
                    // looping state's time keeps growing.
                    s.time %= len;
                }
                else if (mode == WrapMode.PingPong)
                {
                    s.time = Mathf.PingPong(s.time, len);
                }
                else if (mode != WrapMode.ClampForever)
                {
                    s.clip.SampleAnimation(gameObject, len);
                    Stop(s.name);
                    return;
                }
            }
            s.clip.SampleAnimation(gameObject, s.time);
        }
    }
}
