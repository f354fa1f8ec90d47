// Stand-in for UnityEngine.Rendering.Volume, VolumeProfile, VolumeComponent and volume parameters (Unity render pipelines, not available here): settings are kept; no post-processing runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        VolumeProfile instance;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        // Reading profile gives the volume its own copy of the shared profile, as Unity does.
        public VolumeProfile profile
        {
            get
            {
                if (instance == null)
                {
                    instance = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        // Unity instantiates a copy of each component at this point. This stub
                        // adds the same component objects, so editing a parameter through profile
                        // also changes the components of the original shared profile.
                        instance.components.AddRange(sharedProfile.components);
                    }
                    sharedProfile = instance;
                }
                return instance;
            }
            set { instance = sharedProfile = value; }
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>())
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            T c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields())
            {
                if (f.GetValue(this) is VolumeParameter p)
                {
                    p.overrideState = state;
                }
            }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get { return base.value; }
            set { base.value = Mathf.Max(value, min); }
        }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get { return base.value; }
            set { base.value = Mathf.Clamp(value, min, max); }
        }
    }
}
