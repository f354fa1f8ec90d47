using UnityEngine;
using System.Globalization;

public enum UnitSystem { Metric, Imperial }

public class UnitDisplay : MonoBehaviour
    {
        public static UnitDisplay Instance;

        public UnitSystem system = UnitSystem.Metric;

        // Drawer-inch snap denominator (16 = sixteenths).
        public int fractionDenominator = 16;

        public event System.Action OnChanged;

        private void Awake()
        {
            Instance = this;
            // The saved preference wins over the value set in the Inspector; without a saved value
            // it is metric.
            system = UserPreferences.GetImperialUnits(false) ? UnitSystem.Imperial : UnitSystem.Metric;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SetSystem(UnitSystem s)
        {
            // Skipping the unchanged case avoids a needless save and OnChanged redraw.
            if (system == s) return;
            system = s;
            UserPreferences.SaveImperialUnits(s == UnitSystem.Imperial);
            if (OnChanged != null) OnChanged();
        }

        public bool Imperial() { return system == UnitSystem.Imperial; }

        // Length readout. Imperial: feet + inch fraction (see ImperialLength); metric: FormatMetric.
        // Zero mm reads as "0 in" in imperial mode and "0 mm" in metric mode.
        public string FormatLength(float mm)
        {
            // Non-positive and NaN lengths all read as zero.
            if (!(mm > 0f)) return system == UnitSystem.Imperial ? "0 in" : "0 mm";
            if (system == UnitSystem.Imperial) return ImperialLength.FormatFeetInchesFraction(mm, fractionDenominator);
            return FormatMetric(mm);
        }

        // Fine length readout for the Size field: imperial shows feet + decimal inches instead of the rounded inch fraction,
        // metric shows FormatMetricPrecise.
        public string FormatLengthPrecise(float mm)
        {
            if (!(mm > 0f)) return system == UnitSystem.Imperial ? "0 in" : "0 mm";
            if (system == UnitSystem.Imperial) return ImperialLength.FormatFeetInchesDecimal(mm);
            return FormatMetricPrecise(mm);
        }

        // Inch-only readout for callers that know the value is a drawer inch (e.g. overlay labels).
        public string FormatInches(float mm)
        {
            // Unlike FormatLength, zero or negative input is not special-cased here.
            if (system == UnitSystem.Imperial) return ImperialLength.FormatInchesFraction(mm, fractionDenominator);
            return FormatMetric(mm);
        }

        // Static convenience: format with the live Instance, falling back to metric when none exists (legacy callers).
        public static string Format(float mm)
        {
            if (Instance != null) return Instance.FormatLength(mm);
            // With no live Instance the readout is always metric, whatever the saved preference.
            return !(mm > 0f) ? "0 mm" : FormatMetric(mm);
        }

        // Static precise convenience (Size field): the live Instance's FormatLengthPrecise, else metric exact.
        public static string FormatPrecise(float mm)
        {
            if (Instance != null) return Instance.FormatLengthPrecise(mm);
            return !(mm > 0f) ? "0 mm" : FormatMetricPrecise(mm);
        }

        // Axis length for a WORLD extent in METRES (camera view size, bounds Size.x/y): imperial when the user has opted into it,
        // else metric.
        public static string FormatSpanMeters(float meters)
        {
            // Also metric when no Instance exists.
            if (!(Instance != null && Instance.Imperial())) return FormatSpanMetric(meters);
            return FormatSpanImperial(meters);
        }

        // Metric axis length: 3 significant figures with an adaptive unit (mm / cm / m / km).
        public static string FormatSpanMetric(float meters)
        {
            float abs = Mathf.Abs(meters);
            string sign = meters < 0f ? "-" : "";
            // The sign is dropped for near-zero values, so a tiny negative never reads as "-0 mm".
            if (!(abs > 1e-7f)) return "0 m";                     // zero-size surface: no negative zero, no tiny-exponent fuzz
            if (abs < 0.01f) return sign + Sig3(abs * 1000f) + " mm";
            if (abs < 1f) return sign + Sig3(abs * 100f) + " cm";
            if (abs < 1000f) return sign + Sig3(abs) + " m";
            return sign + Sig3(abs / 1000f) + " km";
        }

        // Imperial axis length: 3 significant figures in inches below a foot, feet below half a mile, miles above.
        public static string FormatSpanImperial(float meters)
        {
            float abs = Mathf.Abs(meters);
            string sign = meters < 0f ? "-" : "";
            if (!(abs > 1e-7f)) return "0 ft";                    // zero-size surface: no negative zero, no tiny-exponent fuzz
            float inches = abs / 0.0254f;
            if (inches < 12f) return sign + Sig3(inches) + " in";
            float feet = abs / 0.3048f;
            // 2640 ft is half of 5280: 3000 ft -> "0.568 mi".
            if (feet < 2640f) return sign + Sig3(feet) + " ft";   // under half a mile reads as feet
            return sign + Sig3(feet / 5280f) + " mi";
        }

        // Area in square metres: sq m/hectares/sq km, or sq ft/acres/sq mi under imperial.
        public static string FormatAreaSqMeters(float sqm)
        {
            bool imperial = Instance != null && Instance.Imperial();
            // Area ignores the sign, unlike the span readouts.
            float abs = Mathf.Abs(sqm);
            if (imperial)
            {
                float acres = abs / 4046.856f;    // international acre = 43560 sq ft = 4046.856 sq m
                // 1 sq m = 10.76391 sq ft: 100 sq m -> "1,076 sq ft".
                if (acres < 0.25f) return Sig3(abs * 10.76391f) + " sq ft";       // below a quarter acre: 3 sig figs in sq ft
                if (acres < 640f) return Sig3(acres) + " acres";                  // a section is 640 acres
                return Sig3(acres / 640f) + " sq mi";
            }
            if (abs < 1e4f) return Sig3(abs) + " sq m";
            if (abs < 1e6f) return Sig3(abs / 1e4f) + " hectares";
            return Sig3(abs / 1e6f) + " sq km";
        }

        // About 3 significant figures, locale-independent: "26,240", "12.5", "8.1", "1", "0.43". Large values carry the
        // thousands separator so tens of thousands stay readable.
        public static string Sig3(float v)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            float abs = Mathf.Abs(v);
            // Above 1000 all figures are kept, rounded to integer: 26240.4 -> "26,240".
            if (abs >= 1000f) return Mathf.RoundToInt(v).ToString("#,0", ci);
            if (abs >= 100f) return v.ToString("0", ci);
            if (abs >= 10f) return v.ToString("0.#", ci);
            if (abs >= 1f) return v.ToString("0.##", ci);
            return v.ToString("0.###", ci);
        }

        // Metric fallback (mm input): mm below 10 cm, cm below 1 m, metres above.
        // Zero says "0 mm" and never goes negative.
        public static string FormatMetric(float mm)
        {
            if (!(mm > 0f)) return "0 mm";
            // No culture is passed, so the decimal mark follows the current culture, unlike Sig3.
            if (mm < 100f) return mm.ToString("0.0") + " mm";          // 25.5 mm
            if (mm < 1000f) return (mm / 10f).ToString("0.00") + " cm"; // 80.80 cm
            return (mm / 1000f).ToString("0.000") + " m";
        }

        // Fine-grained metric readout for the Size field: one more decimal than FormatMetric in each unit
        // (0.532 mm reads as "0.53 mm", 123 mm as "12.300 cm", 1.5 m as "1.5000 m").
        public static string FormatMetricPrecise(float mm)
        {
            if (!(mm > 0f)) return "0 mm";
            if (mm < 100f) return mm.ToString("0.00") + " mm";
            if (mm < 1000f) return (mm / 10f).ToString("0.000") + " cm";
            return (mm / 1000f).ToString("0.0000") + " m";
        }
    }
