/*
 * Decides whether one sample inlet meets a control subrule. Each interpretive assay's Ct values
 * and calls are reduced to a Sign by SignCaller, and those signs are matched against the expected
 * pattern in Signs. When formulae and their values are configured, every formula must also hold.
 * The outcome selects MeetString or NotMeetString. Formula objects get the inlet key and rule
 * processors only while Apply runs, and the reference data they produce is merged into this
 * subrule's lists, which each Interpret resets.
 */
namespace Pelmemex.BioMark.BiomarkC19I
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ControlSubrule
    {
        private InterpretiveAssays interpretiveAssays = null;

        public string Name { get; set; }

        /// <summary>
        /// Expected sign per interpretive assay, indexed like interpretiveAssays; it must hold at
        /// least interpretiveAssays.Count entries, or matching throws.
        /// </summary>
        private Sign[] signs = null;
        public Sign[] Signs
        {
            get { return signs; }
            set { signs = value; }
        }

        /// <summary>
        /// One entry per formula, in the same order as Formulae; each entry is cast to string when
        /// the formulae are applied.
        /// </summary>
        public object[] FormulaValues { get; set; }

        public string MeetString { get; set; }
        public string NotMeetString { get; set; }

        // Interpretive assay ids are 1(Positive), 0(Indeterminate) or -1(Negative)
        public string PositiveRule { get; set; }
        public string NegativeRule { get; set; }

        public Formula[] Formulae { get; set; }

        public IRuleProcessor[] GeneralRuleProcessors { get; set; }

        public string CurrentSampleInlet { get; set; }

        /// <summary>
        /// Parallel to ReferenceRuleDetectedCounts and ReferenceRuleActiveInterpretiveAssayNames:
        /// entry i of each list belongs to the same assay.
        /// </summary>
        public List<double> ReferenceRuleMeanCts { get; set; }

        public List<int> ReferenceRuleDetectedCounts { get; set; }

        public List<string> ReferenceRuleActiveInterpretiveAssayNames { get; set; }

        public ControlSubrule(InterpretiveAssays interpretiveAssays)
        {
            this.interpretiveAssays = interpretiveAssays;
            this.ReferenceRuleMeanCts = new List<double>();
            this.ReferenceRuleDetectedCounts = new List<int>();
            this.ReferenceRuleActiveInterpretiveAssayNames = new List<string>();
        }

        public (Sign[], object[], string, object[]) Interpret(string sampleInletKey, List<double>[] cts, List<bool>[] calls, double[] meanCts, double[] meanCts_fp)
        {
            // Reference data belongs to the inlet interpreted now; none is kept from the last one.
            ReferenceRuleActiveInterpretiveAssayNames.Clear();
            ReferenceRuleMeanCts.Clear();
            ReferenceRuleDetectedCounts.Clear();
            // cts[i] and calls[i] must line up with interpretiveAssays[i].
            Sign[] fromCtSigns = new Sign[interpretiveAssays.Count];

            for (int i = 0; i < interpretiveAssays.Count; i++)
            {
                Sign sign = SignCaller.GetSignFromCtsAndCalls(interpretiveAssays[i], cts[i], calls[i], this.PositiveRule, this.NegativeRule);
                fromCtSigns[i] = sign;
            }

            bool result = MatchRuleByActiveAssaySigns(this.signs, fromCtSigns);

            bool matchFormulae = false;
            object[] formulaResults = null;
            // Formulae are checked only when both Formulae and FormulaValues are non-empty;
            // otherwise formulaResults stays null and the sign pattern alone decides. They run
            // even after the pattern has failed, so reference data is still gathered.
            if ((this.Formulae != null) && (this.Formulae.Length > 0) && (this.FormulaValues != null) && (this.FormulaValues.Length > 0))
            {
                (matchFormulae, formulaResults) = MatchFormulae(sampleInletKey, this.signs, fromCtSigns, meanCts, meanCts_fp, this.FormulaValues);
                result &= matchFormulae;
            }

            string interpretation = result ? this.MeetString : this.NotMeetString;
            // The configured FormulaValues are returned as given, beside the computed per-formula
            // results.
            return (fromCtSigns, FormulaValues, interpretation, formulaResults);
        }

        private bool MatchRuleByActiveAssaySigns(Sign[] signs, Sign[] fromCtSigns)
        {
            bool result = true;
            for (int i = 0; i < interpretiveAssays.Count ; i++)
            {
                switch(signs[i])
                {
                    // Any
                    case Sign.Any:
                        {
                            // stays true
                            break;
                        }
                    // Either-or patterns accept two signs. For example, an expected
                    // IndeterminedOrNegative with a computed Positive fails and ends the loop.
                    case Sign.IndeterminedOrNegative:
                        {
                            if (fromCtSigns[i] != Sign.Indetermined && fromCtSigns[i] != Sign.Negative)
                            {
                                result = false;
                            }
                            break;
                        }
                    case Sign.IndeterminedOrPositive:
                        {
                            if (fromCtSigns[i] != Sign.Indetermined && fromCtSigns[i] != Sign.Positive)
                            {
                                result = false;
                            }
                            break;
                        }
                    // Any other expected value, such as Positive or Retest, must equal the
                    // computed sign exactly.
                    default:
                        {
                            if (fromCtSigns[i] != signs[i])
                            {
                                result = false;
                            }
                            break;
                        }
                }
                if (!result)
                {
                    // Break out if already false
                    break;
                }
            }
            return result;
        }

        private (bool, object[]) MatchFormulae(string sampleInletKey, Sign[] signs, Sign[] fromCtSigns, double[] meanCts, double[] meanCts_fp, object[] formulaValues)
        {
            bool result = true;
            object[] formulaResults = new object[this.Formulae.Length];
            int formulaIndex = 0;
            foreach (Formula formula in this.Formulae)
            {
                string formulaValueString = (string)formulaValues[formulaIndex];
                // The processors and inlet key are attached only for this Apply call and cleared
                // right after, so the formula keeps no context from this inlet.
                formula.GeneralRuleProcessors = GeneralRuleProcessors;
                formula.CurrentSampleInlet = sampleInletKey;
                (bool formulaResult, object formulaResultValue, bool referenceFormulaMatched) = formula.Apply(formulaValueString, interpretiveAssays, signs, fromCtSigns, meanCts, meanCts_fp);
                formula.GeneralRuleProcessors = null;
                formula.CurrentSampleInlet = null;
                CollectReferenceRuleData(formula);
                formulaResults[formulaIndex] = formulaResultValue;
                // A failed formula does not stop the loop, so every formula still runs and every
                // result slot is filled.
                if (!formulaResult)
                {
                    result = false;
                }
                formulaIndex++;
            }
            return (result, formulaResults);
        }

        private void CollectReferenceRuleData(Formula formula)
        {
            int length = formula.ReferenceRuleActiveInterpretiveAssayNames.Count;
            for (int i = 0; i < length; i++)
            {
                string assayName = formula.ReferenceRuleActiveInterpretiveAssayNames[i];
                // Names are deduplicated across formulae, and the first formula to report an assay
                // supplies its mean Ct and detected count. If two formulae report the same assay
                // with mean Cts 30.1 and 31.4, 30.1 is kept.
                if (!ReferenceRuleActiveInterpretiveAssayNames.Contains(assayName))
                {
                    ReferenceRuleActiveInterpretiveAssayNames.Add(assayName);
                    ReferenceRuleMeanCts.Add(formula.ReferenceRuleMeanCts[i]);
                    ReferenceRuleDetectedCounts.Add(formula.ReferenceRuleDetectedCounts[i]);
                }
            }
        }
    }
}
