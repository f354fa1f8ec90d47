namespace JalnoNor.Export
{
    /// <summary>
    /// Resolves the one millimetres-per-UV-unit figure a mesh export carries.
    /// </summary>
    /// <remarks>
    /// A resize takes precedence over a measure calibration. When neither is
    /// set the figure stays at the reference 1000 mm per unit.
    /// </remarks>
    public static class ExportMeasuredScale
    {
        /// <summary>
        /// Metres per UV unit. Never returns zero or a negative.
        /// </summary>
        public static float MetersPerUnit(MeasureState measure)
        {
            // 1000 mm per unit gives 1 m per unit; 250 mm gives 0.25 m.
            return MmPerUnit(measure) / 1000f;
        }

        /// <summary>
        /// Millimetres per UV unit for the whole model, 1000 unless the artist
        /// resized or calibrated in the editor.
        /// </summary>
        public static float MmPerUnit(MeasureState measure)
        {
            if (measure != null)
            {
                // A non-positive exportMmPerUnit is ignored even when the model is flagged as
                // resized, so the calibration or the default is used instead.
                if (measure.ExportResized() && measure.exportMmPerUnit > 0f)
                {
                    return measure.exportMmPerUnit;
                }
                if (measure.Calibrated() && measure.mmPerUnit > 0f)
                {
                    return measure.mmPerUnit;
                }
            }
            return 1000f;
        }

        /// <summary>True when an artist resized or calibrated, so the mesh writes
        /// its exact edited size rather than the reference 1000 mm per UV unit.</summary>
        public static bool HasMeasure(MeasureState measure)
        {
            // These must stay in step with the checks in MmPerUnit, so that HasMeasure is true
            // exactly when MmPerUnit does not fall back to 1000.
            return measure != null
                && ((measure.ExportResized() && measure.exportMmPerUnit > 0f)
                    || (measure.Calibrated() && measure.mmPerUnit > 0f));
        }

        /// <summary>Where the reported scale came from, "" when unmeasured.</summary>
        public static string SourceName(MeasureState measure)
        {
            if (measure == null) return "";
            if (measure.ExportResized() && measure.exportMmPerUnit > 0f) return "Resize";
            if (measure.Calibrated() && measure.mmPerUnit > 0f) return "Measure calibration";
            return "";
        }
    }
}
