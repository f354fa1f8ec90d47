using UnityEngine;

/// <summary>
/// Adds two legacy <see cref="Animation"/> clips to a built Roblox rig. "Walk"
/// swings both arms and both legs in opposite phase. "Wave" raises the right
/// arm to one side and wiggles it.
///
/// Each limb turns about a joint point above its part centre. The turn is
/// baked as rotation curves plus the matching position curves, so the joint
/// itself stays in place.
/// </summary>
public class RobloxAnimationBuilder : MonoBehaviour
{
    [Header("Walk")]
    public float walkCycleSeconds = 1.0f;
    public float walkArmSwingDegrees = 40f;
    public float walkLegSwingDegrees = 35f;

    [Header("Wave")]
    public float waveSeconds = 2.4f;
    public float waveRaiseDegrees = 160f;
    public float waveWiggleDegrees = 12f;
    public float waveWiggleHz = 3f;
    // Fraction of the clip spent in each of the raise and the lower, so the
    // arm does not snap between rest and the raised pose.
    public float waveRampFraction = 0.2f;

    [Header("Limbs")]
    // Height of the joint above the part's centre, in the rig's units.
    public float armPivotY = 0.5f;
    public float legPivotY = 1f;

    [Header("Bake")]
    public int samplesPerSecond = 30;

    public void AddAnimations(GameObject rigRoot, RobloxRigBuilder rig)
    {
        AddAnimations(rigRoot, rig, DefaultPathFor);
    }

    public string DefaultPathFor(RobloxTemplateMap.Part part)
    {
        return RobloxTemplateMap.PartName(part);
    }

    // pathFor maps a part to the transform path its curves use. Returning
    // null or an empty path skips that part.
    public void AddAnimations(GameObject rigRoot, RobloxRigBuilder rig,
        System.Func<RobloxTemplateMap.Part, string> pathFor)
    {
        if (rigRoot == null || rig == null || pathFor == null) return;

        Animation animation = rigRoot.GetComponent<Animation>();
        if (animation == null) animation = rigRoot.AddComponent<Animation>();

        // The skip marker is added only once, however many times clips are added to this root.
        if (rigRoot.GetComponent<AnimationRootMotionLockSkip>() == null)
        {
            rigRoot.AddComponent<AnimationRootMotionLockSkip>();
        }

        animation.playAutomatically = false;

        AnimationClip walk = BuildWalkClip(rig, pathFor);
        AnimationClip wave = BuildWaveClip(rig, pathFor);
        // Adding again under the same clip name stands in for the clip from an earlier call.
        animation.AddClip(walk, walk.name);
        animation.AddClip(wave, wave.name);

        // Walk is the default clip, but nothing plays until asked.
        animation.clip = walk;
        // Stopped and disabled so nothing plays until asked, even with a default clip set.
        animation.Stop();
        animation.enabled = false;
    }

    public AnimationClip BuildWalkClip(RobloxRigBuilder rig)
    {
        return BuildWalkClip(rig, DefaultPathFor);
    }

    public AnimationClip BuildWalkClip(RobloxRigBuilder rig,
        System.Func<RobloxTemplateMap.Part, string> pathFor)
    {
        AnimationClip clip = NewClip("Walk");
        // Angular speed of one swing per cycle, e.g. a 1 s cycle gives 2π ≈ 6.28 rad/s; the 0.01 s
        // floor keeps it from dividing by zero.
        float w = 2f * Mathf.PI / Mathf.Max(0.01f, walkCycleSeconds);

        // Each arm swings against the leg on its own side, and the two sides are in opposite
        // phase.
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightArm, armPivotY, Vector3.right,
            t => walkArmSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.LeftArm, armPivotY, Vector3.right,
            t => -walkArmSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightLeg, legPivotY, Vector3.right,
            t => -walkLegSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.LeftLeg, legPivotY, Vector3.right,
            t => walkLegSwingDegrees * Mathf.Sin(w * t), walkCycleSeconds, pathFor);

        // Run after all curves are set, as it works on the whole clip.
        clip.EnsureQuaternionContinuity();
        return clip;
    }

    public AnimationClip BuildWaveClip(RobloxRigBuilder rig)
    {
        return BuildWaveClip(rig, DefaultPathFor);
    }

    public AnimationClip BuildWaveClip(RobloxRigBuilder rig,
        System.Func<RobloxTemplateMap.Part, string> pathFor)
    {
        AnimationClip clip = NewClip("Wave");

        // Raised to the side about the forward axis, wiggling while held, and
        // lowered again by the end so the clip loops.
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightArm, armPivotY, Vector3.forward,
            WaveAngle, waveSeconds, pathFor);

        clip.EnsureQuaternionContinuity();
        return clip;
    }

    // Exposed so it can be spot-checked without baking a clip.
    public float WaveAngle(float t)
    {
        // Floors as in the walk clip guard the divisions below against zero duration or ramp.
        float dur = Mathf.Max(0.01f, waveSeconds);
        // Ramp is limited to 0.45 so the two ramps never overlap and the hold, 1 - 2*ramp, is at
        // least 0.1 of the clip.
        float ramp = Mathf.Clamp(waveRampFraction, 0.01f, 0.45f);
        // u is the clip fraction 0..1; times past the end are held at the last pose.
        float u = Mathf.Clamp01(t / dur);
        if (u < ramp)
        {
            return waveRaiseDegrees * Mathf.SmoothStep(0f, 1f, u / ramp);
        }
        if (u > 1f - ramp)
        {
            // The lower mirrors the raise, so the angle returns to 0 at u = 1 and the loop joins
            // up.
            return waveRaiseDegrees * Mathf.SmoothStep(0f, 1f, (1f - u) / ramp);
        }
        // Wiggle time starts at the end of the raise, so the wiggle starts from zero phase.
        float local = t - ramp * dur;
        // The envelope goes 0 to 1 to 0 across the hold, so the wiggle fades in and out and meets
        // both ramps at exactly the raise angle. With ramp 0.2 it peaks at u = 0.5.
        float envelope = Mathf.Sin(Mathf.PI * (u - ramp) / (1f - 2f * ramp));
        return waveRaiseDegrees + envelope * waveWiggleDegrees
            * Mathf.Sin(2f * Mathf.PI * waveWiggleHz * local);
    }

    // The joint sits pivotY above the part's centre.
    public Vector3 JointFor(RobloxRigBuilder rig, RobloxTemplateMap.Part part, float pivotY)
    {
        return rig.PartCenter(part) + new Vector3(0f, pivotY, 0f);
    }

    // Samples a rotation about `axis` through the joint. The translation
    // curves are (joint - R * joint), which keeps the joint where it is.
    public void BakeJointSwing(AnimationClip clip, RobloxRigBuilder rig,
        RobloxTemplateMap.Part part, float pivotY, Vector3 axis, System.Func<float, float> angleAt,
        float duration, System.Func<RobloxTemplateMap.Part, string> pathFor)
    {
        string transformPath = pathFor != null ? pathFor(part) : null;
        if (string.IsNullOrEmpty(transformPath)) return;

        Vector3 joint = JointFor(rig, part, pivotY);
        // At least two steps; e.g. a 2.4 s wave at 30 per second gives 72 steps and 73 keys.
        int steps = Mathf.Max(2, Mathf.CeilToInt(duration * Mathf.Max(1, samplesPerSecond)));

        // steps + 1 keys so both t = 0 and t = duration are sampled.
        Keyframe[] px = new Keyframe[steps + 1];
        Keyframe[] py = new Keyframe[steps + 1];
        Keyframe[] pz = new Keyframe[steps + 1];
        Keyframe[] qx = new Keyframe[steps + 1];
        Keyframe[] qy = new Keyframe[steps + 1];
        Keyframe[] qz = new Keyframe[steps + 1];
        Keyframe[] qw = new Keyframe[steps + 1];

        Quaternion previous = Quaternion.identity;
        for (int i = 0; i <= steps; i++)
        {
            float t = duration * i / steps;
            Quaternion rot = Quaternion.AngleAxis(angleAt(t), axis);
            // Keep the sign continuous so no evaluation takes the long way round.
            if (Quaternion.Dot(rot, previous) < 0f) rot = new Quaternion(-rot.x, -rot.y, -rot.z, -rot.w);
            previous = rot;

            // Example: a joint at (0, 1.5, 0) turned 90° about x goes to (0, 0, 1.5); the shift
            // (0, 1.5, -1.5) puts it back, so only the limb moves.
            Vector3 shift = joint - (rot * joint);
            px[i] = new Keyframe(t, shift.x);
            py[i] = new Keyframe(t, shift.y);
            pz[i] = new Keyframe(t, shift.z);
            qx[i] = new Keyframe(t, rot.x);
            qy[i] = new Keyframe(t, rot.y);
            qz[i] = new Keyframe(t, rot.z);
            qw[i] = new Keyframe(t, rot.w);
        }

        // All seven curves share one path and one key timing so position and rotation stay
        // matched.
        clip.SetCurve(transformPath, typeof(Transform), "localPosition.x", Smooth(px));
        clip.SetCurve(transformPath, typeof(Transform), "localPosition.y", Smooth(py));
        clip.SetCurve(transformPath, typeof(Transform), "localPosition.z", Smooth(pz));
        clip.SetCurve(transformPath, typeof(Transform), "localRotation.x", Smooth(qx));
        clip.SetCurve(transformPath, typeof(Transform), "localRotation.y", Smooth(qy));
        clip.SetCurve(transformPath, typeof(Transform), "localRotation.z", Smooth(qz));
        clip.SetCurve(transformPath, typeof(Transform), "localRotation.w", Smooth(qw));
    }

    AnimationClip NewClip(string name)
    {
        AnimationClip clip = new AnimationClip();
        clip.name = name;
        clip.legacy = true;
        // Legacy clips are needed because the clips are played by the legacy Animation component.
        clip.wrapMode = WrapMode.Loop;
        return clip;
    }

    // Smooths the tangents at every key so the samples join without kinks.
    static AnimationCurve Smooth(Keyframe[] keys)
    {
        AnimationCurve curve = new AnimationCurve(keys);
        // A weight of 0 passed to SmoothTangents at every key.
        for (int i = 0; i < keys.Length; i++) curve.SmoothTangents(i, 0f);
        return curve;
    }
}
