// The project's walk and wave clips for a built Roblox R15 rig.
using UnityEngine;

/// <summary>
/// Adds legacy "Walk" and "Wave" clips to an R15 rig built by <see cref="RobloxR15RigBuilder"/>.
/// A limb's parts (upper, lower, hand or foot) turn together about the shoulder or hip, baked as
/// rotation curves plus the position curves that keep the joint in place (the parts' vertices
/// are in rig space, so a part at rest has no offset).
/// </summary>
public class RobloxR15AnimationBuilder : MonoBehaviour
{
    public float walkCycleSeconds = 1.0f;
    public float walkArmSwingDegrees = 40f;
    public float walkLegSwingDegrees = 35f;
    public float waveSeconds = 2.4f;
    public float waveRaiseDegrees = 160f;
    public float waveWiggleDegrees = 12f;
    public float waveWiggleHz = 3f;
    public int samplesPerSecond = 30;

    /// <summary>
    /// Each limb lists its parts from the joint outward; the first part decides where the joint is.
    /// </summary>
    static readonly RobloxR15Map.Part[] LeftArm = { RobloxR15Map.Part.LeftUpperArm, RobloxR15Map.Part.LeftLowerArm, RobloxR15Map.Part.LeftHand };
    static readonly RobloxR15Map.Part[] RightArm = { RobloxR15Map.Part.RightUpperArm, RobloxR15Map.Part.RightLowerArm, RobloxR15Map.Part.RightHand };
    static readonly RobloxR15Map.Part[] LeftLeg = { RobloxR15Map.Part.LeftUpperLeg, RobloxR15Map.Part.LeftLowerLeg, RobloxR15Map.Part.LeftFoot };
    static readonly RobloxR15Map.Part[] RightLeg = { RobloxR15Map.Part.RightUpperLeg, RobloxR15Map.Part.RightLowerLeg, RobloxR15Map.Part.RightFoot };

    public void AddAnimations(GameObject rigRoot, RobloxR15RigBuilder rig)
    {
        if (rigRoot == null || rig == null) return;
        Animation animation = rigRoot.GetComponent<Animation>();
        // An existing Animation component is reused, so calling this again adds clips to the same
        // component.
        if (animation == null) animation = rigRoot.AddComponent<Animation>();
        // The AnimationRootMotionLockSkip component is added only once.
        if (rigRoot.GetComponent<AnimationRootMotionLockSkip>() == null) rigRoot.AddComponent<AnimationRootMotionLockSkip>();
        animation.playAutomatically = false;

        AnimationClip walk = NewClip("Walk");
        // w is the angular frequency of one walk cycle: a 1 second cycle gives 2π radians per
        // second; the 0.01 floor avoids dividing by zero.
        float w = 2f * Mathf.PI / Mathf.Max(0.01f, walkCycleSeconds);
        // Each arm swings opposite the other and each leg opposite its own side's arm. With the
        // defaults, at a quarter cycle the right arm is at +40°, the left arm at -40°, the right
        // leg at -35° and the left leg at +35°.
        BakeChain(walk, rig, RightArm, Vector3.right, t => walkArmSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds);
        BakeChain(walk, rig, LeftArm, Vector3.right, t => -walkArmSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds);
        BakeChain(walk, rig, RightLeg, Vector3.right, t => -walkLegSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds);
        BakeChain(walk, rig, LeftLeg, Vector3.right, t => walkLegSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds);
        // Keeps each step on the shortest turn between neighbouring rotation keys, matching the
        // sign flips made while baking.
        walk.EnsureQuaternionContinuity();

        AnimationClip wave = NewClip("Wave");
        // The wave turns only the right arm, about the forward axis.
        BakeChain(wave, rig, RightArm, Vector3.forward, WaveAngle, waveSeconds);
        wave.EnsureQuaternionContinuity();

        animation.AddClip(walk, walk.name);
        animation.AddClip(wave, wave.name);
        animation.clip = walk;
        animation.Stop();
        // walk is set as the default clip but left stopped with the component disabled, so nothing
        // plays until something enables it.
        animation.enabled = false;
    }

    /// <summary>Raise over the first fifth, hold while wiggling, lower over the last fifth.</summary>
    public float WaveAngle(float t)
    {
        float d = Mathf.Max(0.01f, waveSeconds);
        // With the default 2.4 s the ramps are 0.48 s long, so at t = 0.24 the envelope is 0.5 and
        // the arm is about halfway up.
        float ramp = d * 0.2f;
        float envelope = t < ramp ? t / ramp : (t > d - ramp ? (d - t) / ramp : 1f);
        envelope = Mathf.Clamp01(envelope);
        // The wiggle rides on top of the raise angle and is scaled by the same envelope, so it
        // fades in and out with the raise.
        return envelope * (waveRaiseDegrees + waveWiggleDegrees * Mathf.Sin(2f * Mathf.PI * waveWiggleHz * t));
    }

    /// <summary>The shoulder or hip: the top of the chain's first part.</summary>
    public Vector3 JointFor(RobloxR15RigBuilder rig, RobloxR15Map.Part upper)
    {
        // Offsets the part's centre upward by half its stud height, converted to rig units by
        // studSize.
        return rig.PartCenter(upper) + new Vector3(0f, RobloxR15Map.PartSizeStuds(upper).y * 0.5f * rig.studSize, 0f);
    }

    void BakeChain(AnimationClip clip, RobloxR15RigBuilder rig, RobloxR15Map.Part[] chain, Vector3 axis,
        System.Func<float, float> angleAt, float duration)
    {
        Vector3 joint = JointFor(rig, chain[0]);
        // The number of samples scales with the duration and rate and is never below 2; for
        // example, 1 s at 30 per second gives 30 steps and 31 keys.
        int steps = Mathf.Max(2, Mathf.CeilToInt(duration * Mathf.Max(1, samplesPerSecond)));
        // Seven curves per chain: three for position and four for the rotation quaternion.
        Keyframe[][] keys = new Keyframe[7][];
        for (int k = 0; k < 7; k++) keys[k] = new Keyframe[steps + 1];
        Quaternion previous = Quaternion.identity;
        for (int i = 0; i <= steps; i++)
        {
            float t = duration * i / steps;
            Quaternion rot = Quaternion.AngleAxis(angleAt(t), axis);
            // q and -q are the same rotation; flipping into the previous key's hemisphere keeps
            // the per-component curves from jumping between keys.
            if (Quaternion.Dot(rot, previous) < 0f) rot = new Quaternion(-rot.x, -rot.y, -rot.z, -rot.w);
            previous = rot;
            // Rotating a rig-space vertex v about the origin and then adding this shift gives
            // rot·(v - joint) + joint, a turn about the joint that leaves the joint in place.
            Vector3 shift = joint - rot * joint;
            keys[0][i] = new Keyframe(t, shift.x);
            keys[1][i] = new Keyframe(t, shift.y);
            keys[2][i] = new Keyframe(t, shift.z);
            keys[3][i] = new Keyframe(t, rot.x);
            keys[4][i] = new Keyframe(t, rot.y);
            keys[5][i] = new Keyframe(t, rot.z);
            keys[6][i] = new Keyframe(t, rot.w);
        }
        string[] props = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" };
        // The same seven curves are written for every part in the chain, so the whole limb turns
        // as one rigid piece.
        foreach (RobloxR15Map.Part part in chain)
        {
            string path = RobloxR15Map.PartName(part);
            for (int k = 0; k < 7; k++)
            {
                AnimationCurve curve = new AnimationCurve(keys[k]);
                // A weight of 0 smooths each key's tangent from its neighbours.
                for (int i = 0; i < keys[k].Length; i++) curve.SmoothTangents(i, 0f);
                clip.SetCurve(path, typeof(Transform), props[k], curve);
            }
        }
    }

    static AnimationClip NewClip(string name)
    {
        AnimationClip clip = new AnimationClip();
        clip.name = name;
        clip.legacy = true;
        // Both clips are legacy and looping, as the legacy Animation component needs.
        clip.wrapMode = WrapMode.Loop;
        return clip;
    }
}
