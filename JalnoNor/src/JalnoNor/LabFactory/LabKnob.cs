/*
 * Describes one row of the knob table. Static factories fill either a numeric default, min, max
 * and step (range, toggle, seed) or a text default with a list of choices (pick, palette), and
 * `kind` records which one applies. HasChoice and ChoiceIndex look up a value among the choices.
 */
using System.Collections.Generic;

namespace JalnoNor.LabFactory
{
    /// <summary>
    ///  LabKnob — one row of the factory's knob table.
    /// </summary>
    public class LabKnob
    {
        public string  page = "";
        public string  key  = "";
        public string  label = "";     // row label
        public string  kind = "range"; // range | pick | palette | toggle | seed
        public string  hint = "";
        /// <summary>
        /// Toggle keeps the initial max of 1 and step of 0.01 and stores its flag as def 0 or 1.
        /// Range overwrites all four numbers.
        /// </summary>
        public double  def, min, max = 1, step = 0.01;
        public string  defText = "";   // pick default
        public List<LabChoice> choices = new List<LabChoice>();

        public static LabKnob Range(string page, string key, string label, double def,
                                    double min, double max, double step, string hint = null)
        { return new LabKnob { page = page, key = key, label = label, kind = "range",
                               def = def, min = min, max = max, step = step, hint = hint ?? "" }; }

        /// <summary>
        /// The given choices list is assigned as it is, so changes made to it later show up in the
        /// knob. A null hint becomes "".
        /// </summary>
        public static LabKnob Pick(string page, string key, string label, string def,
                                   List<LabChoice> choices, string hint)
        { return new LabKnob { page = page, key = key, label = label, kind = "pick",
                               defText = def, choices = choices, hint = hint ?? "" }; }

        /// <summary>A pick shown as a palette of choices.</summary>
        public static LabKnob Palette(string page, string key, string label, string def,
                                      List<LabChoice> choices, string hint)
        {
            // A palette is built through Pick, so it carries defText and choices exactly as a pick
            // does. Only `kind` differs.
            LabKnob k = Pick(page, key, label, def, choices, hint);
            k.kind = "palette";
            return k;
        }

        public static LabKnob Toggle(string page, string key, string label, bool def, string hint)
        { return new LabKnob { page = page, key = key, label = label, kind = "toggle",
                               def = def ? 1 : 0, hint = hint ?? "" }; }

        /// <summary>
        /// Seed always uses key "seed", spans 0 to int.MaxValue in whole steps, and leaves hint as
        /// "".
        /// </summary>
        public static LabKnob Seed(string page, int def)
        { return new LabKnob { page = page, key = "seed", label = "Seed", kind = "seed",
                               def = def, min = 0, max = int.MaxValue, step = 1 }; }

        /// <summary>True for the two pick kinds, which carry a defText and choices
        /// instead of a numeric range.</summary>
        public bool IsText() { return kind == "pick" || kind == "palette"; }

        public bool HasChoice(string v)
        {
            // The search is linear and uses ordinal string equality, so "A" and "a" are different
            // values.
            for (int i = 0; i < choices.Count; i++)
                if (choices[i].value == v) return true;
            return false;
        }

        /// <summary>
        /// A value that is missing, or an empty choice list, returns 0, which is the same result as
        /// a match on the first choice. Use HasChoice to tell these apart.
        /// </summary>
        public int ChoiceIndex(string v)
        {
            for (int i = 0; i < choices.Count; i++)
                if (choices[i].value == v) return i;
            return 0;
        }
    }
}
