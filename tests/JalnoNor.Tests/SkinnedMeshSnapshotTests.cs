/*
 * Checks that after a paused animation sample, MeshFor returns a snapshot rebaked at the new pose,
 * in the renderer's unscaled local space. A one-bone skinned triangle gets a legacy clip that
 * raises the bone from y 0 to y 2 over one second. The controller and the snapshot bind to the
 * model, the model is scaled by 2, and one frame runs before time is set to the clip's end.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

public class SkinnedMeshSnapshotTests
{
    [Fact]
    public void APausedSampleRebakesTheSnapshotThatMeshForReturns()
    {
        var app = new GameObject("snapshot test");
        var animation = app.AddComponent<ModelAnimationController>();
        var snapshot = app.AddComponent<SkinnedMeshSnapshot>();
        var model = new GameObject("model");
        var bone = new GameObject("Bone");
        bone.transform.SetParent(model.transform, false);
        var skin = model.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh
        {
            vertices = new[] { Vector3.zero, Vector3.right, Vector3.up },
            triangles = new[] { 0, 1, 2 },
            boneWeights = new[] { new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 } },
            bindposes = new[] { Matrix4x4.identity }
        };
        skin.bones = new[] { bone.transform };
        var lift = new AnimationClip { legacy = true };
        // The path "Bone" is relative to the model root, so the curve drives the child bone.
        lift.SetCurve("Bone", typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 2)));
        model.AddComponent<Animation>().AddClip(lift, "Lift");
        animation.Bind(model);
        snapshot.Bind(model);
        // The import scales the model after the snapshot binds.
        model.transform.localScale = Vector3.one * 2;
        // One frame runs the snapshot's Start.
        typeof(PlayerLoopHost).GetMethod("RunFrame", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // Frames were run by hand, so the loop host's running flag is cleared.
        typeof(PlayerLoopHost).GetProperty("isRunning").SetValue(null, false);

        animation.SetTime(1f);
        // SetTime must sample the pose without starting playback.
        Assert.False(animation.isPlaying);
        // In the renderer's local space, without its scale.
        Assert.Equal(3f, SkinnedMeshSnapshot.MeshFor(skin).bounds.max.y, 3);
        Object.DestroyImmediate(model);
        Object.DestroyImmediate(app);
    }
}
