/*
 * Evaluates one rule term against a sample's per-assay results. Apply dispatches on Operator:
 * "Count" and "CountG" count operand assays, or assay groups, whose Ct-derived sign equals the
 * ResultSelector sign. "Minus" subtracts two operands' mean Cts, and "Interpretation" runs a
 * matching rule processor on CurrentSampleInlet and compares its interpretation text. For Count,
 * CountG and Minus, the value must fall in an optional interval, and every assay that is not an
 * operand must carry its expected sign. Assay lookups are positions in the active assay collection
 * passed to Apply, which must line up with the sign and mean-Ct arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class Formula
    {
        // Public properties.
        public string Name { get; set; }
        public bool IsReporting { get; set; }
        public string ReportColumnHeader { get; set; }
        public string Operator { get; set; }
        /// <summary>
        /// Groups assay names by the text after ':' in each operand entry. The Operands setter
        /// fills it whatever the Operator is, but it is read only when Operator is "CountG".
        /// </summary>
        private Dictionary<string, List<string>> operandsByGroupKey = new Dictionary<string, List<string>>();
        /// <summary>
        /// Each entry is an assay name, optionally followed by ':' and a group key. The plain array
        /// is stored only if Operator is not "CountG" at the moment of assignment, so Operator must
        /// be set first. The group dictionary is rebuilt either way: "N1:A","N2:A","N3:B" gives
        /// A→[N1,N2] and B→[N3].
        /// </summary>
        public string[] Operands {
            get 
            {
                return operands;
            }
            set
            {
                if (!HasGroupOperator()) operands = value;

                // Assigning null leaves the previous group dictionary as it was.
                if (value == null) return;
                // Clear the dictionary with groupKey/assays pairs.
                operandsByGroupKey.Clear();
                // Assemble a dictionary with groupKey/assays pairs.
                foreach (var assayAndGroupKey in value)
                {
                    // Parts after the second are ignored, so "N1:A:x" joins group A. An entry with
                    // no ':' joins no group.
                    var assayAndGroupKeyParts = assayAndGroupKey.Split(':');
                    var assayName = assayAndGroupKeyParts[0];
                    var groupKey = string.Empty;
                    if (assayAndGroupKeyParts.Length >= 2) groupKey = assayAndGroupKeyParts[1];
                    if (assayAndGroupKeyParts.Length < 2)
                    {
                        // do nothing
                    }
                    else if (!operandsByGroupKey.ContainsKey(groupKey))
                    {
                        List<string> tmp = new List<string>();
                        tmp.Add(assayName);
                        operandsByGroupKey.Add(groupKey, tmp);
                    }
                    else
                    {
                        var targetOperandsByGroupKey = operandsByGroupKey[groupKey];
                        targetOperandsByGroupKey.Add(assayName);
                    }
                }
            } 
        }

        /// <summary>
        /// True only when Operator exactly equals an entry of groupOperators, which with the
        /// current array means only "CountG".
        /// </summary>
        private bool HasGroupOperator()
        {
            if (groupOperators.Length > 0)
            {
                foreach (var groupOperator in groupOperators)
                    if (groupOperator == Operator) return true;
            }
            return false;
        }
        
        /// <summary>
        /// For Count and CountG this is one of "+", "-", "?" or "*". For Minus it must contain
        /// "Ct", and "(p/f)" switches to the alternate mean array. For Interpretation it is matched
        /// as a substring of rule names.
        /// </summary>
        public string ResultSelector { get; set; }

        // PFV.
        public IRuleProcessor[] GeneralRuleProcessors { get; set; }
        public string CurrentSampleInlet { get; set; }
        /// <summary>
        /// Refilled by ApplyInterpretation from the rule it ran. These three lists are kept
        /// parallel by index.
        /// </summary>
        public List<double> ReferenceRuleMeanCts { get; set; }
        public List<int> ReferenceRuleDetectedCounts { get; set; }
        public List<string> ReferenceRuleActiveInterpretiveAssayNames { get; set; }

        // Private members.
        private static double EPSILON = 1e-12;
        /// <summary>
        /// Ct value treated as invalid. Minus turns a single invalid operand into ±999.
        /// </summary>
        private static double INVALID_CT_VALUE = 999;
        private string[] operands = null;
        private string[] groupOperators = {"CountG"}; // E.g. one positive: For one of N1, N2, or N3 are positive -> call Ref positive.
        /// <summary>
        /// Set by each Apply call and read by the index helpers. Its positions line up with signs,
        /// fromCtSigns and meanCts.
        /// </summary>
        private InterpretiveAssays activeRuleInterpretiveAssays = null;

        public Formula()
        {
            // The lists start empty rather than null, so CollectReferenceRuleData can clear them
            // on first use.
            ReferenceRuleMeanCts = new List<double>();
            ReferenceRuleDetectedCounts = new List<int>();
            ReferenceRuleActiveInterpretiveAssayNames = new List<string>();
        }

        // Return 3 objects.
        public (bool, object, bool) Apply(object formulaValue, InterpretiveAssays activeRuleInterpretiveAssays, Sign[] signs, Sign[] fromCtSigns, double[] meanCts, double[] meanCts_fp = null)
        {
            // Stored before dispatch because every index lookup below reads it.
            this.activeRuleInterpretiveAssays = activeRuleInterpretiveAssays;

            // The result holds whether the sample matches, the computed value (a count, a Ct
            // difference or interpretation text), and whether alternate mean Cts were used. An
            // unrecognised Operator falls to (false, null, false).
            if (Operator == "Count" || Operator == "CountG")
            {
                // A null interval means no range check. A value that is not an interval makes the
                // cast throw.
                var interval = (Interval<double>?) formulaValue;
                Sign sign = TranslateResultSelectorSign();
                // Retest is also what any unrecognised selector maps to, so such selectors throw
                // here.
                if (sign == Sign.Retest) throw new Exception("The specified matching sign is illegal.");

                bool match = false;
                object result = null;
                if (Operator == "Count")
                {
                    (match, result) = ApplyCount(fromCtSigns, interval, sign);
                }
                else if (Operator == "CountG")
                {
                    (match, result) = ApplyCountG(fromCtSigns, interval, sign);
                }
                // Both the count check and the sign check on non-operand assays must pass.
                match &= MatchNoneOperandAssaySigns(signs, fromCtSigns);

                return (match, result, false);
            }
            else if (Operator == "Minus")
            {
                var interval = (Interval<double>?)formulaValue;
                var (match, result, apply_fp) = ApplyMinus(meanCts, meanCts_fp, interval);
                match &= MatchNoneOperandAssaySigns(signs, fromCtSigns);
                return (match, result, apply_fp);
            }
            else if (Operator == "Interpretation")
            {
                var _formulaValue = (string)formulaValue;
                // With no processors, Interpretation falls through to (false, null, false).
                if (GeneralRuleProcessors != null && GeneralRuleProcessors.Length != 0 )
                {
                    var (match, result) = ApplyInterpretation(_formulaValue);
                    return (match, result, false);
                }
            }

            return (false, null, false);
        }

        /// <summary>
        /// Every assay outside the operands must have a Ct-derived sign equal to the one expected
        /// in signs. An expected IndeterminedOrNegative accepts Indetermined or Negative, and
        /// IndeterminedOrPositive accepts Indetermined or Positive. The check stops at the first
        /// mismatch, and it returns true when there are no non-operand assays.
        /// </summary>
        private bool MatchNoneOperandAssaySigns(Sign[] signs, Sign[] fromCtSigns)
        {
            var noneOperandAssayIndices = GetNoneOperandAssayIndices();

            {
                var match = true;
                foreach (var index in noneOperandAssayIndices)
                { 
                    if (IsMultipleSigns(signs[index]))
                    {
                        if (signs[index] == Sign.IndeterminedOrNegative)
                        {
                            if (fromCtSigns[index] != Sign.Indetermined && fromCtSigns[index] != Sign.Negative)
                            {
                                match = false;
                                break;
                            }
                        }
                        else if (signs[index] == Sign.IndeterminedOrPositive)
                        {
                            if (fromCtSigns[index] != Sign.Indetermined && fromCtSigns[index] != Sign.Positive)
                            {
                                match = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (signs[index] != fromCtSigns[index])
                        {
                            match = false;
                            break;
                        }
                    }
                }

                return match;
            }
        }

        /// <summary>
        /// Every sign value at or below IndeterminedOrNegative is treated as a combined sign.
        /// </summary>
        private bool IsMultipleSigns(Sign sign)
        {
            return sign <= Sign.IndeterminedOrNegative; // Sign.IndeterminedOrNegative = -3, Sign.IndeterminedOrPositive = -4
        }


        /// <summary>
        /// Returned indices are positions in the active rule assay list, so they index signs and
        /// fromCtSigns directly. A group operator's operands are the assays of its groups.
        /// </summary>
        private List<int> GetNoneOperandAssayIndices()
        {
            var indices = new List<int>();
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                string assayName = activeRuleInterpretiveAssays[i].Name;
                // For CountG, operands are looked up in the group dictionary. Otherwise they come
                // from Operands, which must then be non-null.
                bool isOperand = HasGroupOperator() ? operandsByGroupKey.Values.Any(assays => assays.Contains(assayName)) : Operands.Contains(assayName);
                if( !isOperand )
                    indices.Add(i);
            }

            return indices;
        }

        /// <summary>
        /// Returns the first position whose name matches exactly, or -1 if none does.
        /// </summary>
        private int GetActiveInterpretiveAssayIndex(string Name)
        {
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                string assayName = activeRuleInterpretiveAssays[i].Name;
                if (assayName == Name) return i;
            }

            return -1;
        }

        /// <summary>
        /// Counts operand assays whose sign equals the requested sign: operands N1, N2, N3 with
        /// signs +, -, + and selector "+" give 2. An operand listed twice is counted twice, and one
        /// missing from the active assays throws. A null interval accepts any count.
        /// </summary>
        private (bool, object) ApplyCount(Sign[] fromCtSigns, Interval<double>? formualValue, Sign sign)
        {
            int count = 0;
            foreach (var assayName in Operands)
            {
                int index = GetActiveInterpretiveAssayIndex(assayName);
                if (index == -1) throw new Exception("The specified assay name doesn't exists");

                if (fromCtSigns[index] == sign) count++;
            }

            bool bValue = true;
            if (formualValue != null)
                bValue = formualValue.Value.Contains(count);

            return (bValue, count);

        }

        /// <summary>
        /// Counts groups, not assays. A group scores once if any of its assays has the sign, so
        /// A=[N1,N2] and B=[N3] with only N2 positive give 1 for "+". An empty group dictionary
        /// throws.
        /// </summary>
        private (bool, object) ApplyCountG(Sign[] fromCtSigns, Interval<double>? formualValue, Sign sign)
        {
            if (operandsByGroupKey == null || operandsByGroupKey.Count < 1)
                throw new Exception("CountG function doesn't have assay-by-group defined.");

            int count = 0;
            foreach(var operandByGroupKey in operandsByGroupKey)
            {
                // One group could have more than one assays. match as long as one of the assays in the group is positive.
                List<string> assays = operandByGroupKey.Value;
                bool match = false;
                foreach(var assayName in assays)
                {
                    int index = GetActiveInterpretiveAssayIndex(assayName);
                    if (index == -1) throw new Exception("The specified assay name doesn't exists");

                    if (fromCtSigns[index] == sign)
                    {
                        match = true;
                        break;
                    }
                }

                if (match) count++;
            }

            bool bValue = true;
            if (formualValue != null)
                bValue = formualValue.Value.Contains(count);

            return (bValue, count);

        }

        /// <summary>
        /// Any selector other than the four symbols stays Retest.
        /// </summary>
        private Sign TranslateResultSelectorSign()
        {
            Sign sign = Sign.Retest; 
            if (ResultSelector == "+")
                sign = Sign.Positive;
            else if (ResultSelector == "-")
                sign = Sign.Negative;
            else if (ResultSelector == "?")
                sign = Sign.Indetermined;
            else if (ResultSelector == "*")
                sign = Sign.Any;
            return sign;
        }

        /// <summary>
        /// Computes operand 0 minus operand 1. An operand missing from the active assays gives
        /// index -1, and the array read then throws.
        /// </summary>
        private (bool, object, bool) ApplyMinus(double[] meanCts, double[] meanCts_fp, Interval<double>? formulaValue)
        {
            if (!ResultSelector.Contains("Ct"))
                throw new Exception("The specified data type only allow 'Ct' or 'Ct(p/f)'.");

            if (Operands.Length != 2)
                throw new Exception("The specified assays should be 2.");

            int index1 = GetActiveInterpretiveAssayIndex(Operands[0]);
            int index2 = GetActiveInterpretiveAssayIndex(Operands[1]);

            double[] cts = new double[2];
            cts[0] = meanCts[index1];
            cts[1] = meanCts[index2];

            bool apply_fp = false;
            // Alternate means are used only when they are supplied and the selector contains
            // "(p/f)", as in "Ct(p/f)". apply_fp reports that choice to the caller.
            if (meanCts_fp != null && ResultSelector.Contains("(p/f)"))
            {
                cts[0] = meanCts_fp[index1];
                cts[1] = meanCts_fp[index2];
                apply_fp = true;
            }

            double result = double.NaN;
            // The invalid value is never subtracted. If only the second Ct is invalid the result
            // is -999, if only the first is invalid it is 999, and if both are invalid it is NaN.
            // Otherwise the Cts are subtracted, so 30.5 and 28.0 give 2.5.
            if (!IsInvalidCtValue(cts[0]) && IsInvalidCtValue(cts[1]))
                result = -INVALID_CT_VALUE;
            else if (IsInvalidCtValue(cts[0]) && !IsInvalidCtValue(cts[1]))
                result = INVALID_CT_VALUE;
            else if (IsInvalidCtValue(cts[0]) && IsInvalidCtValue(cts[1]))
                result = double.NaN;
            else
                result = cts[0] - cts[1];

            bool bValue = true;
            if (formulaValue != null)
                bValue = formulaValue.Value.Contains(result);

            return (bValue, result, apply_fp);
        }

        /// <summary>
        /// True when the value lies within 1e-12 of 999.
        /// </summary>
        private static bool IsInvalidCtValue( double ct )
        {
            return Math.Abs(ct - INVALID_CT_VALUE) < EPSILON;
        }

        /// <summary>
        /// Runs only the first processor whose name, with "Interpretation" replaced by "Rule",
        /// contains ResultSelector. For example, "N1_N2_Interpretation" becomes "N1_N2_Rule" and
        /// matches "N1_N2", and later processors are never tried. No inlet, or no matching
        /// processor, gives (false, "Inconclusive").
        /// </summary>
        private (bool, object) ApplyInterpretation(string _formulaValue)
        {
            if( string.IsNullOrEmpty( CurrentSampleInlet ) )
                return (false, "Inconclusive");

            bool match = true;
            foreach (var rule in GeneralRuleProcessors)
            {
                string ruleName = rule.Name;
                // N1_N2_AmpDetection -> N1_N2_Rule
                ruleName = ruleName.Replace("Interpretation", "Rule");
                if (ruleName.Contains(ResultSelector))
                {
                    var (sampleInlet, (sampleName, signs, interpretation, meanCts, detectedCounts, formulaResults)) = rule.ApplyRule(CurrentSampleInlet);

                    // The implementation (for Iteration 1.5 or 1.6) doesn't support 'More-samples'.
                    if (sampleInlet != CurrentSampleInlet) return (false, "Inconclusive");

                    // Collect data for 'Reference' rule processor.
                    if (meanCts != null && detectedCounts != null)
                        CollectReferenceRuleData(rule, meanCts, detectedCounts);
                    else
                        throw new Exception("meantCts and detectedCounts arrays can not be null.");

                    // Reference data was collected before this comparison, so the lists reflect
                    // the rule that ran even on a mismatch. On a mismatch the rule's own
                    // interpretation text is returned.
                    if (interpretation != _formulaValue)
                    {
                        match = false;
                        return (match, interpretation);
                    }

                    return (match, _formulaValue);
                }
            }

            return (false, "Inconclusive");
        }

        /// <summary>
        /// Replaces the three reference lists with per-assay values from the processor that ran.
        /// Both arrays must have one entry per active assay of that processor. A repeated name
        /// keeps the values from its first position, so the lists stay parallel but can be shorter
        /// than the arrays.
        /// </summary>
        private void CollectReferenceRuleData(IRuleProcessor ruleProcessor, double[] meanCts, int[] detectedCounts)
        {
            // Clear first.
            ReferenceRuleActiveInterpretiveAssayNames.Clear();
            ReferenceRuleMeanCts.Clear();
            ReferenceRuleDetectedCounts.Clear();

            int numberOfActiveRuleInterpretiveAssays = ruleProcessor.ActiveRuleInterpretiveAssays.Count;
            if(meanCts.Length != numberOfActiveRuleInterpretiveAssays)
                throw new Exception("MeanCts array length mismatches active rule interpretive assays length.");
            if (detectedCounts.Length != numberOfActiveRuleInterpretiveAssays)
                throw new Exception("DetectedCounts array length mismatches active rule interpretive assays length.");

            for (int i = 0; i < numberOfActiveRuleInterpretiveAssays; i++)
            {
                var assayName = ruleProcessor.ActiveRuleInterpretiveAssays[i].Name;
                // Ignore duplicate assay names; only the first one is kept.
                if (!ReferenceRuleActiveInterpretiveAssayNames.Contains(assayName))
                {
                    ReferenceRuleActiveInterpretiveAssayNames.Add(assayName);
                    ReferenceRuleMeanCts.Add(meanCts[i]);
                    ReferenceRuleDetectedCounts.Add(detectedCounts[i]);
                }
            }

        }
    }
}
