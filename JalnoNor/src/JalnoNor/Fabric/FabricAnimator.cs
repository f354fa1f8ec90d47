using UnityEngine;

namespace JalnoNor.Fabric
{
    // Preview only. Owns simulation time and drives the cloth every frame while the animation is
    // running, and otherwise poses it only when the shape has changed.
    //
    // LateUpdate, not Update, so this is the last write of the frame.
    //
    // Everything it poses is reached through FabricController.
    public class FabricAnimator : MonoBehaviour
    {
        // The one controller this plays.
        public FabricController controller;

        // Simulation time, seconds, advanced while playing. This is the t the pose is sampled at,
        // so pausing freezes the cloth in place.
        public float time;

        // True while playing with wind > 0 and the scene is not the floor: the only case that costs a
        // pose a frame.
        public bool animating;

        // The idle settle. poseDirty means the shape has changed and needs a pose; needsSettle means a
        // pose has happened and the paint targets have not yet been refreshed for it. The refresh waits
        // until settleAt, so it runs once after the pose has been quiet for settleDelay.
        public bool poseDirty = true;
        public bool needsSettle;
        public float settleAt;

        // How long past the last pose before the paint targets refresh, in unscaled seconds.
        public float settleDelay = 0.3f;

        // The wall clock, in milliseconds, of the last pose PoseNow performed.
        public float lastPoseMs;

        private void LateUpdate()
        {
            FabricController fc = controller;
            // Nothing runs until the controller is loaded with cloth and settings; time does not
            // advance in that state, and poseDirty stays set for the first frame that is ready.
            if (fc == null || !fc.loaded || fc.cloth == null || fc.settings == null) return;

            FabricSettings s = fc.settings;
            // wind drives the whole animation; the floor scene is never animated.
            animating = s.playing && s.wind > 0.001f && s.Scene != FabricScene.Floor;

            if (animating)
            {
                // Scaled delta time, so a time scale of zero freezes the cloth, while the settle
                // wait below runs on unscaled time.
                time += Time.deltaTime;
                PoseNow();
                poseDirty = false;
                // The settle runs after the animation too, not only after a slider.
                needsSettle = true;
                // Each animated frame pushes settleAt forward again, so the paint targets refresh
                // only 0.3s after the animation stops.
                settleAt = Time.unscaledTime + settleDelay;
                return;
            }

            // A setting moved the shape while nothing is animating, so nothing else will pose it.
            if (poseDirty)
            {
                PoseNow();
                poseDirty = false;
                needsSettle = true;
                settleAt = Time.unscaledTime + settleDelay;
            }

            // The paint targets refresh only when the pose has been quiet for the settle delay.
            if (needsSettle && Time.unscaledTime >= settleAt)
            {
                needsSettle = false;
                fc.RefreshPaintTargets();
            }
        }

        // One pose of whatever the settings currently describe: the cloth first, then the trim props.
        public void PoseNow()
        {
            FabricController fc = controller;
            if (fc == null || fc.cloth == null) return;
            // Real time since startup, so lastPoseMs measures the actual cost of this pose
            // whatever the time scale.
            float t0 = Time.realtimeSinceStartup;
            // The pose is sampled at the stored time, so posing while paused gives the frozen
            // shape.
            FabricPoseContext ctx = FabricPose.MakeContext(fc.settings, time, false);
            fc.cloth.Pose(ctx);
            // The trim props pose after the cloth, with the same context.
            if (fc.props != null) fc.props.PoseTrim(ctx);
            lastPoseMs = (Time.realtimeSinceStartup - t0) * 1000f;
        }
    }
}
