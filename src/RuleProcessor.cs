/*
 * Reads one interpretation rule section from a CSV rule file, collects replicate Ct values and
 * calls for each sample inlet, and gives each inlet an outcome from the first matching subrule.
 * The section's header row fixes the active assays and the formula columns. "Rule #" rows become
 * subrules made of expected signs, formula values and an outcome, and "Value #" rows configure the
 * formulae. Result rows must be fed through SetCtsAndCallsBySampleInletKey before ApplyRule runs.
 * ApplyRule derives signs and mean Cts per assay, tests the subrules in file order and stores each
 * result, appending any reference-rule data the formulae collected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class RuleProcessor : IRuleProcessor
    {
        /// <summary>
        /// Sentinel Ct meaning no usable value; CalculateMeanCtFromReplicates skips it, and returns
        /// it when nothing else is left.
        /// </summary>
        protected const double INVALID_CT_VALUE = 999.0;
        protected InterpretiveAssays interpretiveAssays = null;
        protected ControlRuleProcessor controlRuleProcessor = null;
        /// <summary>
        /// Assays named in the section header, in header order; their positions index every signs,
        /// cts, calls and mean array in this class.
        /// </summary>
        protected InterpretiveAssays activeRuleInterpretiveAssays = null;
        /// <summary>
        /// One entry per "Rule #" row, in file order; signs hold one entry per active assay, and
        /// formulae hold one entry per formula column, or are null when the rule has no formulae.
        /// </summary>
        protected List<(Sign[] signs, object[] formulae, string outcome)> subrules = new List<(Sign[], object[], string)>();
        /// <summary>
        /// Keyed by the part of the result-row identifier before its first '-'; each array holds
        /// one replicate list per active assay.
        /// </summary>
        protected Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> ctsAndCallsBySampleInletKey = new Dictionary<string, (string, List<double>[], List<bool>[])>();
        /// <summary>
        /// Output of ApplyRule, cleared and rebuilt on each call.
        /// </summary>
        protected Dictionary<string, (string sampleName, Sign[] signs, string outcome, double[] meanCts, int[] detectedCounts, object[] formulae)> interpretationsBySampleInletKey = new Dictionary<string, (string, Sign[], string, double[], int[], object[])>();
        protected Formula[] formulae = null;
        public List<DeltaCtThresholdParameters> dCtThrsholdRuleParameters = null;

        public InterpretiveAssays ActiveRuleInterpretiveAssays => activeRuleInterpretiveAssays;

        public Dictionary<string, (string, Sign[], string, double[], int[], object[])> InterpretationsBySampleInletKey => interpretationsBySampleInletKey;

        public string PositiveRule { get; set; }

        public string NegativeRule { get; set; }

        public Dictionary<string, (string, List<double>[], List<bool>[])> CtsAndCallsBySampleInletKey
        {
            get
            {
                return ctsAndCallsBySampleInletKey;
            }
            set
            {
                ctsAndCallsBySampleInletKey = value;
            }
        }

        public Formula[] Formulae => formulae;

        public IRuleProcessor[] GeneralRuleProcessors { get; set; }

        /// <summary>
        /// Reference-rule data gathered from the formulae while the latest sample was interpreted;
        /// the three lists stay parallel, one entry per assay name.
        /// </summary>
        public List<double> ReferenceRuleMeanCts { get; set; }
        public List<int> ReferenceRuleDetectedCounts { get; set; }
        public List<string> ReferenceRuleActiveInterpretiveAssayNames { get; set; }

        public RuleProcessor(InterpretiveAssays interpretiveAssays, ControlRuleProcessor controlRuleProcessor,
            System.IO.StreamReader streamReader, string ruleKey, List<DeltaCtThresholdParameters> dCtThrsholdRuleParameters = null)
        {
            this.interpretiveAssays = interpretiveAssays;
            this.controlRuleProcessor = controlRuleProcessor;
            Name = ruleKey;
            this.dCtThrsholdRuleParameters = dCtThrsholdRuleParameters;
            ReferenceRuleMeanCts = new List<double>();
            ReferenceRuleDetectedCounts = new List<int>();
            ReferenceRuleActiveInterpretiveAssayNames = new List<string>();
            // The rule section is parsed here, so a field-count mismatch in a subrule row stops
            // reading and fails construction.
            if (!ReadRuleFile(streamReader, ruleKey))
                throw new Exception("The specified rule has a row with the wrong number of fields.");
        }

        private bool ReadRuleFile(System.IO.StreamReader streamReader, string ruleKey = null)
        {
            bool success = true;
            string line;
            bool isSpecifiedSection = false;
            while ((line = streamReader.ReadLine()) != null)
            {
                var fields = SplitExcelCSV(line);
                // Counts only the leading non-empty fields, so "a,b,,c" counts 2; a row whose
                // first field is empty ends the current section.
                int nonEmptyFieldCounts = 0;
                for (var i = 0; i < fields.Length; i++)
                {
                    if (string.IsNullOrEmpty(fields[i]))
                        break;
                    nonEmptyFieldCounts++;
                }

                if (nonEmptyFieldCounts == 0) { isSpecifiedSection = false; continue; }

                // The header is recognised by its last leading non-empty cell, which becomes Name;
                // each matching header replaces the active assays and formulae, while subrules
                // keep accumulating.
                if (IsSectionKey(ruleKey, fields[nonEmptyFieldCounts - 1]))
                {
                    isSpecifiedSection = true;

                    Name = fields[nonEmptyFieldCounts - 1];
                    var activeAssaysCounts = SetupActiveRuleInterpretiveAssays(fields);
                    InstantiateFormulae(fields, activeAssaysCounts);
                }
                else if (isSpecifiedSection && fields[0].Contains("Rule #"))
                {
                    if (string.IsNullOrEmpty(fields[0])) break;

                    int activeRuleInterpretiveAssayNumbers = activeRuleInterpretiveAssays.Count;
                    int formulaeNumber = 0;
                    if (formulae != null) formulaeNumber = formulae.Length;
                    // A subrule row needs its label, one sign per assay, one value per formula and
                    // the outcome; e.g. 2 assays and 1 formula need 5 non-empty fields, with the
                    // outcome at index 4.
                    int fieldNumber = activeRuleInterpretiveAssayNumbers + formulaeNumber + 2;
                    if(nonEmptyFieldCounts != fieldNumber) { success = false; break; }

                
                    Sign[] signs = new Sign[activeRuleInterpretiveAssayNumbers];
                    for (var i = 1; i <= activeRuleInterpretiveAssayNumbers; i++)
                        signs[i - 1] = TranslateSignFromString(fields[i]);
                    object[] formulas = null;
                    if (formulaeNumber > 0)
                        formulas = GetSubruleFormulaeValues(fields, activeRuleInterpretiveAssayNumbers, formulaeNumber);

                    var outcome = fields[activeRuleInterpretiveAssayNumbers + formulaeNumber + 1];
                    subrules.Add((signs, formulas, outcome));
                }
                else if (isSpecifiedSection && fields[0].StartsWith("Value #"))
                {
                    var name = fields[1]; //0 is '="UTM Assay 2 CT",', but in or file is '=\"UTM Assay 2 CT\",'													

                    // Value rows look up formulae built from an earlier header row, so that header
                    // must come first in the section; an unknown name throws.
                    var formula = GetFormulaByName(name);
                    if (formula == null) throw new Exception("The specified fromula names are inconsistent.");

                    // A report cell containing "Not" marks the formula as not reporting; operands
                    // run from field 6 up to the first empty field.
                    formula.IsReporting = !fields[2].Contains("Not");
                    formula.ReportColumnHeader = fields[3];
                    formula.Operator = fields[4];
                    formula.ResultSelector = fields[5];
                    List<string> operands = new List<string>();
                    for (var i = 6; i < fields.Length; i++)
                    {
                        if(fields[i]=="")
                        {
                            break;
                        }
                        operands.Add(fields[i]);
                    }
                    formula.Operands = operands.ToArray();

                }
            }
            return success;
        }

        private static string[] SplitExcelCSV(string input)
        {
            // Splits fields in a comma-delimited string that may optionally quote fields that contain commas.

            input = input.TrimEnd(',');
            var list = new List<string>();

            // Each match is either a quoted field, which may hold commas and doubled quotes, or a
            // run of non-comma characters. The preceding comma is removed but the quotes are kept,
            // so a,"b,c",d yields a, "b,c" and d. Trailing commas were already dropped by TrimEnd.
            const string pattern = "(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)";
            var expr = new System.Text.RegularExpressions.Regex(pattern,
                      System.Text.RegularExpressions.RegexOptions.Compiled);
            string curr = null;
            foreach (System.Text.RegularExpressions.Match match in expr.Matches(input))
            {
                curr = match.Value;
                if (0 == curr.Length)
                    list.Add("");

                list.Add(curr.TrimStart(','));
            }


            return list.ToArray();
        }

        private bool IsSectionKey(string ruleKey, string field0)
        {
            // With no rule key, either of the two default header labels starts a section;
            // otherwise only an exact match does.
            if (string.IsNullOrEmpty(ruleKey)) return field0 == "Rule ID" || field0 == "COVID-19 Rule";
            else return ruleKey == field0;
        }

        private int SetupActiveRuleInterpretiveAssays(string[] fields)
        {
            activeRuleInterpretiveAssays = new InterpretiveAssays();
            int activeAssaysCount = 0;
            // Scans header cells from index 1 up to the first cell containing "Value:" or
            // "Interpretation", matching each by exact name against the configured assays; a cell
            // with no match adds nothing.
            for (int i = 1; i < fields.Length; i++)
            {
                string value = fields[i];
                if (value.Contains("Value:") || value.Contains("Interpretation"))
                {
                    break;
                }

                for (int j = 0; j < interpretiveAssays.Count; j++)
                {
                    if (interpretiveAssays[j].Name == value)
                    {
                        activeRuleInterpretiveAssays.Add(interpretiveAssays[j]);
                        activeAssaysCount++;
                        break;
                    }
                }
            }
            return activeAssaysCount;
        }

        private void InstantiateFormulae(string[] fields, int activeAssaysCount)
        {
            int formulaNumber = 0;
            // Formula columns start right after the assay columns and run up to the first cell
            // containing "Interpretation".
            var offSet = 1 + activeAssaysCount;
            for (var i = offSet; i < fields.Length; i++)
            {
                if (fields[i].Contains("Interpretation"))
                {
                    break; //"Value:" and "Interpretation" is not neccesarily adjacent. Among them, there maybe are cells if this version csv file is exported from excel.
                }
                formulaNumber++;
            }

            formulae = new Formula[formulaNumber];
            for (int i = 0; i < formulaNumber; i++)
            {
                var formula = new Formula();

                var text = fields[offSet + i];  // '=\"Combo HHV 1&2\",' or '="Combo HHV 1&2",'
                // Drops the first 6 characters of the cell, or 7 when it starts with a quote, and
                // trims a closing quote; e.g. "Value:HHV" with its quotes (11 characters) gives
                // index 7, length 3 and the name HHV.
                int index = 6;
                if (text.StartsWith("\""))
                    index++;  //Excel cell adds a double quotation for '=\"Combo HHV 1&2\",' -> '\"=\"\"Combo HHV 1&2\"\",\"'
                int length = text.Length - index;
                if (text.EndsWith("\"")) length--;

                formula.Name = text.Substring(index, length);

                formulae[i] = formula;
            }
        }

        protected virtual Sign TranslateSignFromString(string signString)
        {
            // Exact symbols map to Positive, Indetermined, Negative and Any, and the two combined
            // forms are found by substring; any other text becomes Retest.
            var returnValue = Sign.Retest;
            if (signString == "+") returnValue = Sign.Positive;
            else if (signString == "?") returnValue = Sign.Indetermined;
            else if (signString == "-") returnValue = Sign.Negative;
            else if (signString == "*") returnValue = Sign.Any;
            else if (signString.Contains("*:?,-")) returnValue = Sign.IndeterminedOrNegative;
            else if (signString.Contains("*:?,+")) returnValue = Sign.IndeterminedOrPositive;

            return returnValue;
        }

        private object[] GetSubruleFormulaeValues(string[] fields, int activeRuleInterpretiveAssayNumbers, int formulaeNumber)
        {
            object[] returnValues = new object[formulaeNumber];
            // Formula values start right after the label and the assay signs.
            int index = activeRuleInterpretiveAssayNumbers + 1;
            for (int i = 0; i < formulaeNumber; i++)
            {
                var field = fields[index + i];
                // A "*" cell leaves its slot null, and MatchFormulae passes that null on to the
                // formula.
                if (field == "*") //rule: *[value]
                {
                    //Not treate. 
                }
                else if (field.StartsWith("\"") && field.EndsWith("\"")) //rule: "(,]"
                {
                    field = field.Substring(1, field.Length - 2);
                    returnValues[i] = ParseIntervalStringAsInterval(field);
                }
                else
                    returnValues[i] = field;
            }

            return returnValues;

        }
        private Interval<double>? ParseIntervalStringAsInterval(string field)
        {
            var leftIntervalType = IntervalType.Open;
            if (field.StartsWith("("))
                leftIntervalType = IntervalType.Open;
            else if (field.StartsWith("["))
                leftIntervalType = IntervalType.Closed;
            else
                throw new Exception("The specified interval must use either '(' or '[' to enclose.");

            string innerText = field.Substring(1, field.Length - 2);
            // The text inside the brackets must split into exactly two parts, so a value such as
            // [1,000,2] throws.
            string[] intervalPair = innerText.Split(',');
            if (intervalPair.Length != 2)
                throw new Exception("The specified interval pair values are invalid.");

            // A bound equal to the rule's configured variable name takes its threshold, so
            // (dCt,40] with variable dCt and threshold 3 gives (3,40]; any other bound must parse
            // as an invariant-culture number.
            var (variableName, threshold) = GetRuleVariableNameAndThreshold();
            double leftInterval, rightInterval;
            if (!string.IsNullOrEmpty(variableName) && variableName == intervalPair[0])
                leftInterval = threshold;
            else
            {
                bool result = double.TryParse(intervalPair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out leftInterval);
                if (!result)
                    throw new Exception("The specified interval value is invalid.");
            }

            if (!string.IsNullOrEmpty(variableName) && variableName == intervalPair[1])
                rightInterval = threshold;
            else
            {
                bool result = double.TryParse(intervalPair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out rightInterval);
                if (!result)
                    throw new Exception("The specified interval value is invalid");
            }

            var rightIntervalType = IntervalType.Closed;
            if (field.EndsWith(")"))
                rightIntervalType = IntervalType.Open;
            else if (field.EndsWith("]"))
                rightIntervalType = IntervalType.Closed;
            else
                throw new Exception("The specified interval must use either '(' or '[' to enclose.");

            return new Interval<double>(leftInterval, rightInterval, leftIntervalType, rightIntervalType);
        }

        private (string variableName, double threshold) GetRuleVariableNameAndThreshold()
        {
            if (dCtThrsholdRuleParameters == null) return (string.Empty, double.NaN);

            // Parameters are matched by this section's Name with "Interpretation" replaced by
            // "Rule", so "Flu Interpretation" looks for "Flu Rule"; with no match the empty name
            // means no bound is substituted.
            var ruleName = Name.Replace("Interpretation", "Rule"); // Interpretation -> Rule
            foreach (var dCt in dCtThrsholdRuleParameters)
            {
                if (dCt.RuleName == ruleName)
                    return (dCt.VariableName, dCt.DeltaCtThresholdValue);
            }
            return (string.Empty, double.NaN);
        }

        private Formula GetFormulaByName(string name)
        {
            // Linear search by exact name; a null result makes ReadRuleFile throw.
            foreach (var formula in formulae)
                if (formula.Name == name)
                    return formula;
            return null;
        }

        public string Name { get; set; }

        public void ClearCtsAndCallsBySampleInletKey()
        {
            ctsAndCallsBySampleInletKey.Clear();
        }

        public virtual void SetCtsAndCallsBySampleInletKey(string[] fields)
        {
            // Expects a result row with the sample name at index 1, the assay at 4, the Ct at 6
            // and the call at 8; rows for assays outside this rule are ignored.
            var sampleName = fields[1];
            var assay = fields[4];
            var index = GetActiveInterpretiveAssayIndex(assay);
            if (index == -1)
                return; //the specified assay is not necessary for this rule.

            // The key is the identifier up to its first '-', so "A-1" and "A-2" share the key "A";
            // an identifier without '-' makes Substring throw.
            var endIndex = fields[0].IndexOf('-');  //96.96.-1.1-1.1-Replictae4
            var sampleInletKey = fields[0].Substring(0, endIndex);
            if (ctsAndCallsBySampleInletKey.ContainsKey(sampleInletKey))
            {
                var e = ctsAndCallsBySampleInletKey[sampleInletKey];
                var cts = e.cts;
                var calls = e.calls;

                // Ct text is converted with the current culture; a call counts as true only for
                // exactly "Pass" or "mPass".
                cts[index].Add(Convert.ToDouble(fields[6]));
                calls[index].Add(fields[8] == "Pass" || fields[8] == "mPass"); //Call: "Pass" or "mPass"
            }
            else //new
            {
                // The first row for a key creates an empty list for every active assay, so an
                // assay with no rows still has an empty list.
                var len = activeRuleInterpretiveAssays.Count; //This is different from InterpretiveAssays.Count in cfg file.
                List<double>[] cts = new List<double>[len];
                List<bool>[] calls = new List<bool>[len];
                for (int i = 0; i < len; i++)
                {
                    cts[i] = new List<double>();
                    calls[i] = new List<bool>();
                }
                cts[index].Add(Convert.ToDouble(fields[6]));
                calls[index].Add(fields[8] == "Pass" || fields[8] == "mPass");
                ctsAndCallsBySampleInletKey.Add(sampleInletKey, (sampleName, cts, calls));
            }
        }

        protected int GetActiveInterpretiveAssayIndex(string assayName)
        {
            int index = -1;
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                if (assayName == activeRuleInterpretiveAssays[i].Name)
                {
                    index = i;
                    return index;
                }
            }
            return index;
        }

        public virtual void ApplyRule()
        {
            interpretationsBySampleInletKey.Clear();
            foreach (var ctAndCalls in ctsAndCallsBySampleInletKey)
            {
                var result = ApplyRule(ctAndCalls);

                var sampleInlet = result.sampleInlet;
                var (sampleName, signs, interpreation, meanCts, detectedCounts, calculatedValues) = result.Item2;

                // Interpret refills the reference lists for each sample, so this test sees only
                // the current sample's reference data; when any exists, it is appended after the
                // rule's own means and counts.
                if (ReferenceRuleMeanCts.Count == 0 && ReferenceRuleDetectedCounts.Count == 0)
                {
                    if (!interpretationsBySampleInletKey.ContainsKey(sampleInlet))
                        interpretationsBySampleInletKey.Add(sampleInlet, (sampleName, signs, interpreation, meanCts, detectedCounts, calculatedValues));
                    else
                        interpretationsBySampleInletKey[sampleInlet] = (sampleName, signs, interpreation, meanCts, detectedCounts, calculatedValues);
                }
                else
                {
                    var (mergedMeanCts, mergedDetectedCounts) = MergeReferenceRulesData(meanCts, detectedCounts);
                    if (!interpretationsBySampleInletKey.ContainsKey(sampleInlet))
                        interpretationsBySampleInletKey.Add(sampleInlet, (sampleName, signs, interpreation, mergedMeanCts, mergedDetectedCounts, calculatedValues));
                    else
                        interpretationsBySampleInletKey[sampleInlet] = (sampleName, signs, interpreation, mergedMeanCts, mergedDetectedCounts, calculatedValues);
                }
            }
        }

        /// <summary>
        /// Returns the rule's own values followed by the reference values, so means [21, 30] with
        /// reference [25] give [21, 30, 25].
        /// </summary>
        private (double[] meanCts, int[] detectedCounts) MergeReferenceRulesData(double[] meanCts, int[] detectedCounts)
        {
            List<double> tempMeanCts = new List<double>();
            for (int i = 0; i < meanCts.Length; i++)
                tempMeanCts.Add(meanCts[i]);
            if (ReferenceRuleMeanCts.Count > 0)
            {
                foreach (var item in ReferenceRuleMeanCts)
                    tempMeanCts.Add(item);
            }

            List<int> tempDetectedCounts = new List<int>();
            for (int i = 0; i < detectedCounts.Length; i++)
                tempDetectedCounts.Add(detectedCounts[i]);

            if (ReferenceRuleDetectedCounts.Count > 0)
            {
                foreach (var item in ReferenceRuleDetectedCounts)
                    tempDetectedCounts.Add(item);
            }
            return (tempMeanCts.ToArray(), tempDetectedCounts.ToArray());
        }

        public virtual (string, (string, Sign[], string, double[], int[], object[])) ApplyRule(string sampleInletKey)
        {
            // Linear search over the collected keys; an unknown key returns a tuple of nulls
            // rather than throwing.
            foreach (var ctAndCalls in ctsAndCallsBySampleInletKey)
            {
                if (ctAndCalls.Key == sampleInletKey)
                    return ApplyRule(ctAndCalls);
            }
            return (null, (null, null, null, null, null, null));
        }

        private (string sampleInlet, (string sampleName, Sign[] signs, string interpreation, double[] meanCts, int[] detectedCounts, object[] calculatedValues)) ApplyRule(KeyValuePair<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> sampleCtsAndCalls)
        {
            string sampleInlet = sampleCtsAndCalls.Key;

            var (sampleName, cts, calls) = sampleCtsAndCalls.Value;

            var (signs, interpreation, meanCts, detectedCounts, calculatedValues) = Interpret(sampleInlet, sampleName, cts, calls);


            return (sampleInlet, (sampleName, signs, interpreation, meanCts, detectedCounts, calculatedValues));
        }

        private (Sign[] signs, string interpreation, double[] meanCts, int[] detectedCounts, object[] calculatedValues) Interpret(string sampleInletKey, string sampleName, List<double>[] cts, List<bool>[] calls)
        {
            // Reference data belongs to the sample interpreted now; none is kept from the last one.
            ReferenceRuleActiveInterpretiveAssayNames.Clear();
            ReferenceRuleMeanCts.Clear();
            ReferenceRuleDetectedCounts.Clear();
            bool refereneceRuleChecked = false;

            // Data built for a different set of active assays gives null signs and an empty
            // interpretation.
            if (cts.Length != activeRuleInterpretiveAssays.Count) return (null, string.Empty, null, null, null);

            //2. calculate interprative assays' sign:mean cts and assay positive/negative counts
            //3. calculate interprative assays' signs from real cts and calls
            var (fromCtSigns, meanCts, detectedCounts, meanCts_fp, detectedCounts_fp) = CalculateFromCtSigns(cts, calls);
            // Holds the values of the last subrule whose formulae were evaluated, so an
            // Inconclusive result may still carry values from a subrule that failed.
            object[] calculatedValues = null;

            //4. matching the specified any sub rule
            for (int i = 0; i < subrules.Count; i++)
            {
                var subrule = subrules[i];
                var signs = subrule.signs;
                var interm_formulaValues = subrule.formulae;
                var outcome = subrule.outcome;

                //4.1 matching basic interpretive assays's signs and formulae
                var matched = MatchRuleByActiveAssaySigns(signs, fromCtSigns);
                if (matched && formulae != null && formulae.Length > 0 && interm_formulaValues != null && interm_formulaValues.Length > 0)
                    (matched, calculatedValues, refereneceRuleChecked) = MatchFormulae(sampleInletKey, signs, fromCtSigns, meanCts, meanCts_fp, interm_formulaValues);

                //4.2 determine outcome
                if (matched)
                {
                    return (fromCtSigns, outcome, meanCts, detectedCounts, calculatedValues);
                }
            }
            //for any samples, there may be no found matched rule. This rarely happens.
            return (fromCtSigns, "Inconclusive", meanCts, detectedCounts, calculatedValues);
        }

        private (Sign[] signs, double[] meanCts, int[] detectedCounts, double[] detectMeanCts, int[] detectDectectedCounts) CalculateFromCtSigns(List<double>[] cts, List<bool>[] calls)
        {
            double[] meanCts = new double[activeRuleInterpretiveAssays.Count];
            int[] detectedCounts = new int[activeRuleInterpretiveAssays.Count];
            double[] meanCts_fp = new double[activeRuleInterpretiveAssays.Count];
            int[] detectedCounts_fp = new int[activeRuleInterpretiveAssays.Count];
            Sign[] fromCtsigns = new Sign[activeRuleInterpretiveAssays.Count];
            // Each active assay gets a mean Ct and detected count, plus a second pair that is
            // passed on to formula evaluation, both from CalculateTwoMeans, and a sign from
            // SignCaller using PositiveRule and NegativeRule.
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                (meanCts[i], detectedCounts[i], meanCts_fp[i], detectedCounts_fp[i]) = DetectedMeanCtsAndCountsProcessor.CalculateTwoMeans(cts[i], calls[i]);

                //sign extended interpretation
                Sign sign = SignCaller.GetSignFromCtsAndCalls(activeRuleInterpretiveAssays[i], cts[i], calls[i], PositiveRule, NegativeRule);
                fromCtsigns[i] = sign;
            }
            return (fromCtsigns, meanCts, detectedCounts, meanCts_fp, detectedCounts_fp);
        }

        //4.1 return true if the given signs equal rule's
        private bool MatchRuleByActiveAssaySigns(Sign[] signs, Sign[] fromCtSigns)
        {
            bool matched = true;

            // Walks the active assays, so the subrule's signs array needs at least that many
            // entries.
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                // Signs below Negative are special rule signs; they also accept a retest sign.
                if (signs[i] < Sign.Negative)
                {
                    // MethodFail accepts an observed Retest or Negative, and Pass accepts Retest
                    // or Positive; any other rule sign below Negative accepts every observed sign.
                    if (signs[i] == Sign.MethodFail)
                    {
                        if (fromCtSigns[i] != Sign.Retest && fromCtSigns[i] != Sign.Negative)
                        {
                            matched = false;
                            break;
                        }
                    }
                    else if (signs[i] == Sign.Pass)
                    {
                        if (fromCtSigns[i] != Sign.Retest && fromCtSigns[i] != Sign.Positive)
                        {
                            matched = false;
                            break;
                        }
                    }
                }

                // Normal rule check
                else if (fromCtSigns[i] != signs[i])
                {
                    // A rule sign at or above Negative must equal the observed sign exactly.
                    matched = false;
                    break;
                }
            }
            return matched;
        }

        private double CalculateMeanCtFromReplicates(List<double> Cts)
        {

            //return initial invalid higher than true positive value 
            double selectArgValue = Cts.Count;
            // Averages the replicates that are not the sentinel, so [20, 999, 22] gives 21; an
            // empty list, or one holding only sentinels, returns the sentinel.
            if (selectArgValue < 1) return INVALID_CT_VALUE;

            double sum = 0.0;
            selectArgValue = 0.0;

            foreach (var item in Cts)
            {
                //skip no detected values
                if (Math.Abs(item - INVALID_CT_VALUE) < 1e-12) 
                {; }
                else
                {
                    sum += item;
                    selectArgValue += 1.0;
                }
            }

            //return initial invalid higher than true positive value 
            if (selectArgValue == 0.0) return INVALID_CT_VALUE;

            return sum / selectArgValue;
        }

        private (bool matched, object[] calculatedValues, bool refereneceRuleChecked) MatchFormulae(string sampleInletKey, Sign[] signs, Sign[] fromCtSigns, double[] meanCts, double[] meanCts_fp, object[] formulaValues)
        {
            bool matched = true;
            object[] calculatedValues = new object[formulae.Length];
            int index = 0;
            bool refereneceRuleChecked = false;
            // Formulae are applied in header order, each with the subrule value from its own
            // column; the first failing formula stops the loop and leaves later calculated values
            // null.
            foreach (var formula in formulae)
            {
                // General rule processors and the inlet key are attached only for the Apply call
                // and cleared right after it, so a formula never keeps another sample's context.
                if (GeneralRuleProcessors != null && GeneralRuleProcessors.Length > 0)
                {
                    formula.GeneralRuleProcessors = GeneralRuleProcessors;
                    formula.CurrentSampleInlet = sampleInletKey; //  SPV-270 - remove dependency on 'CurrentSampleInlet'
                }

				// Find the value to use for the current formula, which can either be a value (e.g. 25) 
				// or an interval (e.g. "[25, 26]")

                object formulaValue = null;
                var itemValue = formulaValues[index];
                if (itemValue != null)
                {
                    // A boxed interval is unboxed to Interval<double>; any other non-null value,
                    // such as the plain string from the rule file, is passed on unchanged.
                    var interval = itemValue as Interval<double>?;
                    if (interval.HasValue)
                        formulaValue = (Interval<double>)interval;
					else
                        formulaValue = formulaValues[index];
                }

                var (formulaMatched, calculatedValue, formulaReferenceRuleChecked) = formula.Apply(formulaValue, activeRuleInterpretiveAssays, signs, fromCtSigns, meanCts, meanCts_fp);

                formula.GeneralRuleProcessors = null;
                formula.CurrentSampleInlet = null; //  SPV-270 - remove dependency on 'CurrentSampleInlet'

                // Reference data is gathered even from a formula that fails to match.
                CollectReferenceRuleData(formula);

                // The returned flag reflects only the last formula applied.
                refereneceRuleChecked = formulaReferenceRuleChecked;
                calculatedValues[index] = calculatedValue;
                if (!formulaMatched)
                {
                    matched = false;
                    break;
                }
                index++;
            }
            return (matched, calculatedValues, refereneceRuleChecked);
        }

        private void CollectReferenceRuleData(Formula formula)
        {
            // Names not seen before are added together with their mean Ct and detected count at
            // the same index, so the first formula to report an assay name decides its values; the
            // formula's three lists must be parallel.
            var length = formula.ReferenceRuleActiveInterpretiveAssayNames.Count;
            for(int i=0; i<length; i++)
            {
                var name = formula.ReferenceRuleActiveInterpretiveAssayNames[i];
                if(!ReferenceRuleActiveInterpretiveAssayNames.Contains(name))
                {
                    ReferenceRuleActiveInterpretiveAssayNames.Add(name);
                    ReferenceRuleMeanCts.Add(formula.ReferenceRuleMeanCts[i]);
                    ReferenceRuleDetectedCounts.Add(formula.ReferenceRuleDetectedCounts[i]);
                }
            }
        }


    }



}
