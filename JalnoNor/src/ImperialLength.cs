using System.Globalization;
using UnityEngine;

// Length helpers for US customary units. These helpers turn millimetre lengths into feet + inches (with fractional
// inches such as 3/8) and format them, and parse feet/inch text typed by the user back into millimetres.
// 1 in = 25.4 mm and 1 ft = 304.8 mm exactly.
public static class ImperialLength
    {
        // 1 in = 25.4 mm EXACTLY, so feet-inches is exactly representable: ft = floor(in/12), in = in mod 12.
        public const float MmPerInch = 25.4f;
        /// <summary>
        /// Kept as its own constant rather than 12 * MmPerInch so a foot conversion is a single
        /// multiply, e.g. 1.5 ft -&gt; 457.2 mm.
        /// </summary>
        public const float MmPerFoot = 304.8f;        // 304.8 mm. A foot is also .3048 m exactly; both are defined in terms of the inch.
        public const int DefaultDenominator = 16;     // snap drawer inches to the nearest sixteenth unless the user says otherwise

        #region Conversion

        public static float MmToInches(float mm)
        {
            return mm / MmPerInch;
        }

        public static float InchesToMm(float inches)
        {
            return inches * MmPerInch;
        }

        public static float FeetToMm(float feet)
        {
            return feet * MmPerFoot;
        }

        // mm -> feet + decimal inches (inches < 12). feet is floor(mm / MmPerFoot).
        public static void MmToFeetInches(float mm, out int feet, out float inches)
        {
            // Negative lengths clamp to zero, so a negative input always yields 0 ft 0 in rather
            // than negative feet.
            float totalInches = MmToInches(Mathf.Max(0f, mm));
            // The cast truncates toward zero, which equals floor here because totalInches is never
            // negative. 20 in -> 1 ft.
            feet = (int)(totalInches / 12f);
            // Remainder in [0, 12) up to float error: 20 in -> 1 ft, 8 in.
            inches = totalInches - feet * 12f;
        }

        // ---- Fraction math (drawer inches) ----

        // inches -> the nearest 1/maxDenominator as a simplified whole+fraction. e.g. with 16: 5  -> 5 0/16 -> 5;
        // 3.21 -> 3 3/16; 1.36 -> 1 6/16 = 1 3/8. The whole part carries when rounding reaches the next inch (5.99 -> 6 0/16 -> 6).
        public static ImperialFraction ToFraction(float inches, int maxDenominator)
        {
            // A denominator below 1 would divide by zero in the rounding; treat it as whole inches
            // only.
            if (maxDenominator < 1) maxDenominator = 1;
            float absInches = Mathf.Max(0f, inches);
            int whole = (int)absInches;
            float frac = absInches - whole;
            // Nearest 1/maxDenominator: 0.21 * 16 = 3.36 -> 3, so 3.21 in -> 3 3/16.
            int numerator = Mathf.RoundToInt(frac * maxDenominator);
            int denominator = maxDenominator;
            // RoundToInt can reach maxDenominator exactly (0.99 * 16 = 15.84 -> 16), which must
            // become the next whole inch.
            if (numerator >= denominator)
            {
                // rounded up past the inch (e.g. 0.9999in at 16ths): borrow into the whole part.
                whole += 1;
                numerator = 0;
                denominator = 1;
            }
            // Reduces the fraction, e.g. 6/16 -> gcd 2 -> 3/8; Gcd never returns below 1, so the
            // division is always defined.
            int gcd = Gcd(numerator, denominator);
            if (gcd > 1)
            {
                numerator /= gcd;
                denominator /= gcd;
            }
            // After the carry or an exact whole, 0/16 is stored as 0/1 so callers can test
            // numerator == 0 alone.
            if (numerator == 0) denominator = 1;   // a zero fraction reads "5 in", not "5 0/16 in".

            ImperialFraction output = new ImperialFraction();
            output.whole = whole;
            output.numerator = numerator;
            output.denominator = denominator;
            // Positive when the shown fraction is larger than the input: 3.21 -> 3 3/16 = 3.1875,
            // error -0.0225 in.
            output.errorInches = output.ValueInches() - absInches;   // signed rounding error, inches
            return output;
        }

        public static ImperialFraction MmToFraction(float mm, int maxDenominator)
        {
            return ToFraction(MmToInches(mm), maxDenominator);
        }

        /// <summary>
        /// Euclid's algorithm; a zero result (both inputs zero) is reported as 1 so it is always a
        /// safe divisor.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a < 1 ? 1 : a;
        }

        #endregion

        #region Formatting

        // Inch fraction only: "5 3/8 in", or "6 in" when the fraction rounds to nothing (never "6 0/16 in").
        public static string FormatInchesFraction(float mm, int maxDenominator)
        {
            return MmToFraction(mm, maxDenominator).ToShortString() + " in";
        }

        // Whole feet + fraction: "1 ft 5 3/8 in", or just "1 ft" when the inches are (near) zero. Falls back to a feet-less
        // fraction for sub-foot lengths.
        public static string FormatFeetInchesFraction(float mm, int maxDenominator)
        {
            int feet;
            float inches;
            MmToFeetInches(mm, out feet, out inches);

            // The inch remainder is below 12 before rounding, but rounding up can push whole to
            // 12.
            ImperialFraction frac = ToFraction(inches, maxDenominator);
            // Rounding may carry the inch fraction to a whole foot (11 15/16 -> 12 0 -> 1 ft 0).
            if (frac.whole >= 12)
            {
                feet += 1;
                frac.whole -= 12;
            }

            // Zero and sub-foot lengths drop the feet part entirely, e.g. 200 mm -> "7 7/8 in".
            if (feet <= 0)
            {
                return frac.ToShortString() + " in";              // less than a foot: just the inch fraction
            }
            if (frac.whole == 0 && frac.numerator == 0)
            {
                return feet + " ft";                               // a whole number of feet
            }
            return feet + " ft " + frac.ToShortString() + " in";
        }

        // Decimal-inch readout: the length in inches with up to 4 decimals ("0.767 in"), never rounded to a coarse fraction.
        public static string FormatInchesDecimal(float mm)
        {
            // The current culture decides the decimal mark here, since no culture is passed.
            return MmToInches(mm).ToString("0.####") + " in";
        }

        // Whole feet + decimal inches (up to 3 decimals), e.g. "26 ft 6.85 in"; below a foot just the decimal inches
        // (up to 4 decimals). A remainder within 0.0005 in of a whole foot reads as whole feet.
        public static string FormatFeetInchesDecimal(float mm)
        {
            int feet;
            float inches;
            MmToFeetInches(mm, out feet, out inches);
            if (feet <= 0)
            {
                return inches.ToString("0.####") + " in";          // less than a foot: just the decimal inches
            }
            // Checked only after feet > 0; below a foot the value is shown as is, so 11.9999 in
            // stays in inches.
            if (inches > 11.9995f)
            {
                feet += 1;                                         // a remainder just short of 12 in displays as whole feet, never 12 in
                inches = 0f;
            }
            // A length of exactly n feet can land a hair above zero inches through float error;
            // 0.0005 in hides that.
            if (inches < 0.0005f)
            {
                return feet + " ft";                                // a whole number of feet
            }
            return feet + " ft " + inches.ToString("0.###") + " in";
        }
        #endregion

        #region Parsing

        // Parses a length typed in feet and/or inches into millimetres, or a negative value on junk:
        //   - "5/8" or a bare number with no unit -> drawer inches (5 -> 127 mm).
        //   - "5 1/4 in" / "5.25in" / "12in" -> inches.
        //   - "1 ft" / "1ft 6in" / "1' 6\"" -> feet (+ inches).
        // Mixed forms are tokenised: number tokens accumulate into the currently open number; a unit word ("ft"/"in" or a quote
        // symbol) closes it and adds it to that unit's running total. A leading number with no unit before the first unit
        // word (e.g. "5 1/2 in") is handled: the fraction "1/2" folds into the open number as 5.5 before "in" counts it.
        public static float ParseToMm(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1f;

            // Lower-casing lets "FT", "In" and "Feet" match the same tokens below.
            string s = text.Trim().ToLowerInvariant();
            if (s.Length == 0) return -1f;

            // Normalise the symbol and word forms FIRST into space-separated "ft"/"in" tokens, so "1'6" becomes 1 ft + 6 in
            // rather than one bogus token, and "1ft 6in" becomes "1 ft 6 in".
            s = s.Replace("\"", " in ").Replace("''", " in ").Replace("'", " ft ");
            // Runs after the quote replacements and before the bare "ft"/"in" pass, so "feet" is
            // not split into "fe" + "et" leftovers.
            s = s.Replace("feet", " ft ").Replace("foot", " ft ");
            // "inches" must be replaced before "inch", else "inches" would leave a stray "es"
            // token.
            s = s.Replace("inches", " in ").Replace("inch", " in ");
            // Pads units glued to numbers ("6in" -> "6 in"); an already spaced " ft " just gains
            // extra spaces, which Split removes.
            s = s.Replace("ft", " ft ").Replace("in", " in ");

            float feet = 0f;     // foot total so far
            float inches = 0f;   // inch total so far
            bool sawFeet = false;
            bool sawUnit = false;

            // Open number accumulator for the current unit. Written to by NUMBER tokens; closed by a unit word. hasPending says
            // whether a number is currently open (so a unit word after "1 6" picks up the 6 as inches).
            float pending = 0f;
            bool hasPending = false;

            string[] tokens = s.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string tok = tokens[i];
                if (tok == "ft")
                {
                    // "ft" or "in" with no number before it makes the whole text invalid.
                    if (!hasPending) return -1f;   // a unit with no number
                    feet += pending;
                    pending = 0f;
                    hasPending = false;
                    sawFeet = true;
                    sawUnit = true;
                    continue;
                }
                if (tok == "in")
                {
                    if (!hasPending) return -1f;   // a unit with no number
                    inches += pending;
                    pending = 0f;
                    hasPending = false;
                    sawUnit = true;
                    continue;
                }

                // Otherwise it must be a number: an integer, a decimal, or "1/2" or "1-2/8".
                float part;
                if (!TryParseNumberOrFraction(tok, out part)) return -1f;
                // Adjacent numbers sum, so "5 1/4 in" opens 5, adds 0.25, then "in" counts 5.25.
                pending = hasPending ? pending + part : part;   // "5 1/4" + ... accumulates numbers separated by spaces
                hasPending = true;
            }

            // A trailing number with no unit after it = inches ("1 ft 6" -> ft 1, pending 6 -> inches 6; "5 1/4" -> inches 5.25).
            if (hasPending)
            {
                inches += pending;
                sawUnit = true;
            }

            // With any token at all, either a unit word or a trailing number set sawUnit, so this
            // rejects only input that yields no tokens.
            if (!sawUnit && !sawFeet) return -1f;

            float mm = FeetToMm(feet) + InchesToMm(inches);
            // The negated comparison also rejects NaN, which fails every comparison.
            if (!(mm >= 0f)) return -1f;
            return mm;
        }

        // One number token: "5", "5.25", "1/2", or "1-2/8" (whole-and-fraction). Returns false on anything else.
        private static bool TryParseNumberOrFraction(string token, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(token)) return false;

            int dash = token.IndexOf('-');
            // The dash counts only when it comes before a slash and is not first, so "-2" is left
            // to float parsing.
            if (dash > 0 && token.IndexOf('/') > dash)
            {
                float whole;
                // Each side is parsed recursively: "1-2/8" -> 1 + 0.25 = 1.25.
                if (!TryParseNumberOrFraction(token.Substring(0, dash), out whole)) return false;
                float frac;
                if (!TryParseNumberOrFraction(token.Substring(dash + 1), out frac)) return false;
                value = whole + frac;
                return true;
            }

            int slash = token.IndexOf('/');
            if (slash > 0)
            {
                float num;
                float den;
                if (!float.TryParse(token.Substring(0, slash), NumberStyles.Float, CultureInfo.InvariantCulture, out num)) return false;
                if (!float.TryParse(token.Substring(slash + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out den)) return false;
                // Rejects zero, negative and NaN denominators in one test.
                if (!(den > 0f)) return false;
                value = num / den;
                return true;
            }

            // NumberStyles.Float accepts a leading sign, so "-3" parses; a negative total is
            // caught by the caller.
            return float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        #endregion
    }
