/*
 * Checks that handheld rotation shake changes the pose applied to the camera, while SampleCurrent
 * still reports the rotation set on the rig, (10, 20, 30), to three decimals.
 */
using RuntimeCameraTimeline;
using UnityEngine;
using Xunit;

public class RuntimeCameraAnimatorTests
{
    [Fact]
    public void ASampledRotationLeavesTheHandheldShakeOut()
    {
        var rig = new GameObject("camera animator test");
        rig.AddComponent<Camera>();
        rig.transform.localEulerAngles = new Vector3(10f, 20f, 30f);
        var animator = rig.AddComponent<RuntimeCameraAnimator>();
        animator.handheld.rotationEnabled = true;
        animator.handheld.rotationAmplitude = 5f;

        // The shake moves the camera while the playhead rests on an empty clip.
        animator.ApplyPoseAt(0.37f);
        // With a 5-degree rotation amplitude, the applied pose must differ from the set angles.
        Assert.NotEqual(new Vector3(10f, 20f, 30f), rig.transform.localEulerAngles);

        animator.SampleCurrent(out Vector3 position, out Vector3 euler, out float fov);
        Assert.Equal(10f, euler.x, 3);
        Assert.Equal(20f, euler.y, 3);
        Assert.Equal(30f, euler.z, 3);
        Object.DestroyImmediate(rig);
    }
}
