using UnityEngine;
using JalnoNor.AssetForge;

namespace JalnoNor.Export
{
    /// <summary>
    /// THE scale/orientation decision, for the whole export - reachable from every writer.
    ///
    /// WHAT IS RESOLVED: scale (terrain metres / original / measured / displayed) and
    /// orientation (original / displayed) - which root transform goes into the file.
    /// Scale and orientation are separate choices.
    /// </summary>
    public static class ExportTransformChoice
    {
        /// <summary>
        /// The root transform recorded at import: the baseline exports are defined relative to.
        /// A zero scale axis falls back to one.
        /// </summary>
        public static void Baseline(AppManager app, Transform root,
                                    out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            // Without an app the baseline is the identity transform, so displayed values are
            // measured from the origin at unit scale.
            if (app != null)
            {
                pos = app.importBaselinePosition;
                rot = app.importBaselineRotation;
                scale = app.importBaselineScale;
            }
            else
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                scale = Vector3.one;
            }

            // A zero axis would make the baseline matrix singular, so the inverse in
            // RootLocalPrefix would fail; all three axes fall back to one.
            if (Mathf.Abs(scale.x) < 1e-12f || Mathf.Abs(scale.y) < 1e-12f || Mathf.Abs(scale.z) < 1e-12f)
                scale = Vector3.one;
        }

        /// <summary>
        /// The root transform to write. Scale: terrain metres, else original, else measured
        /// (the baseline times the measured factor on all three axes), else on-screen.
        /// Orientation: original, or on-screen.
        /// </summary>
        public static void Resolve(AppManager app, Transform root, MeasureState measure,
                                   bool originalScale, bool originalOrientation,
                                   out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            // A model exported with its on-screen transform ignores both choices.
            if (ExportUsesOnScreenTransform.On(root))
            {
                // The parameters are local copies, so overriding them here affects only this
                // resolve.
                originalScale = false;
                originalOrientation = false;
            }

            Vector3 posBase;
            Quaternion rotBase;
            Vector3 scaleBase;
            Baseline(app, root, out posBase, out rotBase, out scaleBase);

            // Displayed transform: where the user actually is.
            Vector3 posDisplayed = root != null ? root.localPosition : posBase;
            Quaternion rotDisplayed = root != null ? root.localRotation : rotBase;
            Vector3 scaleDisplayed = root != null ? root.localScale : scaleBase;

            // Terrain metres take precedence over the other scale choices, and TerrainMeters
            // decides when an explicit resize overrides them.
            if (TerrainMeters(measure, originalScale, root))
            {
                scale = Vector3.Scale(scaleBase, TerrainBuilderExportScale.Instance.RootLocalToFile());
            }
            else if (originalScale)
            {
                scale = scaleBase;
            }
            else if (ExportMeasuredScale.HasMeasure(measure))
            {
                // The measured scale multiplies the baseline, not the displayed scale: baseline 2
                // with 0.01 metres per unit writes 0.02 on every axis.
                scale = scaleBase * ExportMeasuredScale.MetersPerUnit(measure);
            }
            else
            {
                scale = scaleDisplayed;
            }

            // Original orientation also restores the baseline position, so any move on screen is
            // dropped.
            if (originalOrientation)
            {
                rot = rotBase;
                pos = posBase;
                return;
            }

            rot = rotDisplayed;
            // The offset from the baseline grows with the written scale relative to the displayed one.
            float factor = Mathf.Abs(scaleDisplayed.x) > 1e-12f ? scale.x / scaleDisplayed.x : 1f;
            pos = posBase + (posDisplayed - posBase) * factor;
        }

        /// <summary>
        /// The transform from the baseline root to the resolved root - the local prefix an
        /// export applies to the mesh.
        /// </summary>
        public static Matrix4x4 RootLocalPrefix(AppManager app, Transform root,
                                                MeasureState measure, bool originalScale, bool originalOrientation)
        {
            Vector3 pos, scale;
            Quaternion rot;
            Resolve(app, root, measure, originalScale, originalOrientation, out pos, out rot, out scale);

            Vector3 baselinePosition, baselineScale;
            Quaternion baselineRotation;
            Baseline(app, root, out baselinePosition, out baselineRotation, out baselineScale);

            // The prefix maps baseline space to resolved space; with no changes it is the identity
            // matrix.
            return Matrix4x4.TRS(baselinePosition, baselineRotation, baselineScale)
                     .inverse * Matrix4x4.TRS(pos, rot, scale);
        }

        /// <summary>Write the resolved root transform into the FBX exporter's root override.</summary>
        public static void ApplyToFbx(FbxSceneExporter exporter, AppManager app, Transform root,
                                      MeasureState measure, bool originalScale, bool originalOrientation)
        {
            // A null root returns without setting the override, so the exporter keeps whatever
            // override state it already had.
            if (exporter == null || root == null) return;

            // A model exported with its on-screen transform ignores both choices.
            if (ExportUsesOnScreenTransform.On(root))
            {
                originalScale = false;
                originalOrientation = false;
            }

            Vector3 position;
            Quaternion rotation;
            Vector3 scale;
            Resolve(app, root, measure, originalScale, originalOrientation, out position, out rotation, out scale);

            // Terrain metres: the file scale replaces the resolved one, and the offset from the
            // baseline is rescaled to match.
            if (TerrainMeters(measure, originalScale, root))
            {
                Vector3 baselinePosition, baselineScale;
                Quaternion baselineRotation;
                Baseline(app, root, out baselinePosition, out baselineRotation, out baselineScale);
                Vector3 metersPerUnit = TerrainBuilderExportScale.Instance.RootLocalToFile();

                // The resolved position was scaled for the resolved scale, so it is rescaled again
                // by metres divided by that scale, e.g. resolved x 2 and 0.5 metres per unit give
                // f = 0.25.
                if (!originalOrientation)
                {
                    float f = Mathf.Abs(scale.x) > 1e-12f ? metersPerUnit.x / scale.x : 1f;
                    position = baselinePosition + (position - baselinePosition) * f;
                }
                // The file scale is the metre scale on its own, not multiplied by the baseline as
                // Resolve does.
                scale = metersPerUnit;
            }

            exporter.overrideRootTransform = true;
            exporter.overrideRootPosition = position;
            exporter.overrideRootRotation = rotation;
            exporter.overrideRootScale = scale;
        }

        // -- the "what scale will this export be" answer, for the UI -------------------------

        /// <summary>True when the measured scale decides the exported size.</summary>
        public static bool MeasureApplies(MeasureState measure, bool originalScale)
        {
            // The root is null here, so Applies decides without a specific model.
            if (TerrainMeters(measure, originalScale, null)) return false;
            return !originalScale && ExportMeasuredScale.HasMeasure(measure);
        }

        /// <summary>
        /// True when the terrain builder's metre scale decides the exported size. An explicit
        /// export resize wins over it unless original scale is chosen.
        /// </summary>
        public static bool TerrainMeters(MeasureState measure, bool originalScale, Transform root = null)
        {
            TerrainBuilderExportScale coordinate = TerrainBuilderExportScale.Instance;
            if (coordinate == null || !coordinate.Applies(root)) return false;

            // A measured export resize counts only when it is set and its millimetres per unit are
            // positive.
            bool originalIsHonored = measure != null && measure.ExportResized() && measure.exportMmPerUnit > 0f;
            // Result: original scale always keeps terrain metres; without it, a valid resize wins
            // over terrain metres.
            if (!originalScale &
                originalIsHonored)
                return false;
            return true;
        }

        /// <summary>
        /// Names which scale and orientation the file is written with.
        /// </summary>
        public static string Describe(MeasureState measure, bool originalScale, bool originalOrientation)
        {
            bool metres = TerrainMeters(measure, originalScale, null);
            string scale = metres
                ? TerrainBuilderExportScale.Instance.Describe()
                : originalScale ? "original scale" : ExportMeasuredScale.HasMeasure(measure) ? "measured scale" : "on-screen scale";
            string orientation = originalOrientation ? "original orientation" : "on-screen orientation";
            return scale + ", " + orientation;
        }
    }
}
