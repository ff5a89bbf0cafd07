/*
 * Turns replicate Ct values from tagged, multiplexed sample inlets into per-assay signs and
 * results, and derives a per-assay minimum Ct gap from positive data. OptimalMinimumCtGapAlgorithm
 * measures how far each passing replicate sits above its sample's lowest Ct, keeps the high tail
 * found by a minimum-variance split, and sets the gap to median minus a MAD multiple once that
 * tail spans at least 5 cycles. MoreSamplesRuleProcessor collects raw rows by inlet, validates the
 * assay<tag> annotations, and hands the rows to a demultiplexer that replaces its per-key Ct and
 * call lists. It then finds the lowest positive mean Ct per inlet and assay, and turns a positive
 * whose mean lies more than that assay's MinimumCtGaps above it into Retest or Negative before
 * matching subrules. Rows must be loaded before Validate, and ApplyRule and ApplyControlRule read
 * the dictionary that DemultiplexingTags replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// After construction, call Run and then read MinimumCtGaps; an assay whose retest tail spans
    /// less than 5 cycles keeps the 10.0 default.
    /// </summary>
    public class OptimalMinimumCtGapAlgorithm
    {
        /// <summary>
        /// Set for every assay in the constructor and left in place whenever
        /// CalculateMinimumCtGapsPerAssay skips an assay.
        /// </summary>
        private const double MINIMUM_CT_GAP = 10.0;

        /// <summary>
        /// Per key: sample name, then for each assay index a list of replicate Cts and a parallel
        /// list of pass calls; calls[i] must hold at least as many entries as cts[i].
        /// </summary>
        private Dictionary<string, (string, List<double>[], List<bool>[])> ctsAndCallsBySampleInletKey { get; }

        /// <summary>
        /// Copied from each assay's MaximumPostiveCt; a replicate at or above this Ct is not
        /// collected even when its call passed.
        /// </summary>
        public double[] MaximumCtPositive { get; set; }

        private int numberOfInterpretiveAssays = 0;
        public double[] MinimumCtGaps = null;

        /// <summary>
        /// Per assay, the distance of each collected replicate from the lowest absolute Ct of the
        /// same sample and assay.
        /// </summary>
        private List<double>[] dCtsPerAssay = null;

        /// <summary>
        /// Per assay, the upper group of dCtsPerAssay chosen by GetRetestSamples_dCts; the gap
        /// statistics use only these values.
        /// </summary>
        private double[][] retestSamples_dCtsPerAssay = null;

        public OptimalMinimumCtGapAlgorithm(InterpretiveAssays interpretiveAssays, Dictionary<string, (string, List<double>[], List<bool>[])> ctsAndCallsBySampleInletKey)
        {
            // Only the reference is stored, so the contents are read when Run is called, not at
            // construction.
            this.ctsAndCallsBySampleInletKey = ctsAndCallsBySampleInletKey;
            this.numberOfInterpretiveAssays = interpretiveAssays.Count;

            this.MinimumCtGaps = new double[this.numberOfInterpretiveAssays];
            this.MaximumCtPositive = new double[this.numberOfInterpretiveAssays];
            for (int i = 0; i < this.numberOfInterpretiveAssays; i++)
            {
                this.MaximumCtPositive[i] = interpretiveAssays[i].MaximumPostiveCt;
                this.MinimumCtGaps[i] = OptimalMinimumCtGapAlgorithm.MINIMUM_CT_GAP;
            }
        }

        /// <summary>
        /// The steps must run in this order, because each one reads the array the previous one
        /// fills; both bool steps return true as shown, so Run either returns true or throws.
        /// </summary>
        public bool Run()
        {
            CollectPositiveSamples_dCtsPerAssay();
            bool ret = GetRetestSamples_dCtsPerAssay();
            if (ret)
                ret = CalculateMinimumCtGapsPerAssay();
            return ret;
        }

        /// <summary>
        /// Example for one assay: Cts {-22, 24, 30}, all calls true, maximum 35: absolute values
        /// {22, 24, 30}, minimum 22, so 0, 2 and 8 are added. The minimum covers every replicate,
        /// including failed calls, and Min throws when an assay's Ct list is empty.
        /// </summary>
        private void CollectPositiveSamples_dCtsPerAssay()
        {
            dCtsPerAssay = new List<double>[numberOfInterpretiveAssays];
            for (int i = 0; i < numberOfInterpretiveAssays; i++)
                dCtsPerAssay[i] = new List<double>();

            foreach (KeyValuePair<string, (string, List<double>[], List<bool>[])> entry in ctsAndCallsBySampleInletKey)
            {
                (string name, List<double>[] cts, List<bool>[] calls) = entry.Value;

                for (int i = 0; i < numberOfInterpretiveAssays; i++)
                {
                    // Negative Cts are treated as their magnitude, both for the minimum and for
                    // the distances.
                    double[] absCts = cts[i].Select(e => e < 0 ? -e : e).ToArray();
                    double minCts = absCts.Min();
                    for (int j = 0; j < absCts.Length; j++)
                    {
                        double ct = absCts[j];
                        // The call and the Ct ceiling must both hold; the zero distance of the
                        // minimum replicate itself is added when it passes.
                        if (calls[i][j] && ct < MaximumCtPositive[i])
                            dCtsPerAssay[i].Add(ct - minCts);
                    }
                }
            }
        }

        private bool GetRetestSamples_dCtsPerAssay()
        {
            retestSamples_dCtsPerAssay = new double[numberOfInterpretiveAssays][];

            for (int i = 0; i < numberOfInterpretiveAssays; i++)
            {
                // Min and Max in GetRetestSamples_dCts throw on an empty array, so every assay
                // needs at least one collected replicate.
                double[] dCts = dCtsPerAssay[i].ToArray();
                retestSamples_dCtsPerAssay[i] = GetRetestSamples_dCts(dCts);
            }

            return true;
        }

        /// <summary>
        /// Tries 99 thresholds, stepping down from the maximum in hundredths of the range, and
        /// keeps the split with the smallest summed within-group squared deviation. Example {0, 1,
        /// 2, 10, 11}: step 0.11; the first threshold at or below 10 (about 9.9) gives {10, 11} at
        /// 0.5 plus {0, 1, 2} at 2.0, which no other split beats, so {10, 11} is returned.
        /// </summary>
        private double[] GetRetestSamples_dCts(double[] dCts)
        {
            double minValue = dCts.Min();
            double maxValue = dCts.Max();
            double rangeValue = maxValue - minValue;
            int granularity = 100;
            double step = rangeValue / granularity;
            List<double> upperGroup = new List<double>();
            List<double> lowerGroup = new List<double>();
            double minVariance = double.MaxValue;
            int index = 0;
            // The lowest threshold is max minus 0.99 of the range, which lies above the minimum,
            // so with a nonzero range both groups are always non-empty. When all values are equal
            // the step is 0 and the lower group is empty.
            for (int i = 0; i < (granularity - 1); i++)
            {
                double minLimit = maxValue - ((i + 1) * step);
                upperGroup.Clear();
                lowerGroup.Clear();
                foreach (double dCt in dCts)
                {
                    if (dCt >= minLimit)
                        upperGroup.Add(dCt);
                    else
                        lowerGroup.Add(dCt);
                }

                double upperVariance = GetVariance(upperGroup.ToArray());
                double lowerVariance = GetVariance(lowerGroup.ToArray());
                double variance = upperVariance + lowerVariance;
                // Strict comparison keeps the earliest, that is highest, threshold when two splits
                // tie.
                if (variance < minVariance)
                {
                    minVariance = variance;
                    index = i;
                }
            }

            List<double> array = new List<double>();
            // Recomputes the winning threshold with the same formula, so the returned set equals
            // that split's upper group.
            double minLimitFinal = maxValue - ((index + 1) * step);
            foreach (double dCt in dCts)
                if (dCt >= minLimitFinal)
                    array.Add(dCt);
            return array.ToArray();
        }

        /// <summary>
        /// Returns the sum of squared deviations without dividing by the count, so larger groups
        /// weigh more in the split. Enumerable.Average throws on an empty array.
        /// </summary>
        private double GetVariance(double[] array)
        {
            double average = array.Average();
            double variance = 0;
            for (int i = 0; i < array.Length; i++)
            {
                variance += (Math.Pow(array[i] - average, 2));
            }
            return variance;
        }

        /// <summary>
        /// Example tail {10, 11, 12, 16}: spread 6, median 11.5, absolute deviations {1.5, 0.5,
        /// 0.5, 4.5} with median 1.0, so the gap is 11.5 - 4 * 1.0 / 0.67, about 5.53.
        /// </summary>
        private bool CalculateMinimumCtGapsPerAssay()
        {
            for (int i = 0; i < numberOfInterpretiveAssays; i++)
            {
                double[] dCts = retestSamples_dCtsPerAssay[i];
                // A tail spanning less than 5 cycles leaves the default gap.
                if ((dCts.Max() - dCts.Min()) < 5)
                    continue;

                double median = GetMedian(dCts);
                double mad = GetMAD(dCts, median);
                MinimumCtGaps[i] = median - 4 * mad / 0.67;
            }

            return true;
        }

        /// <summary>
        /// Sorts the caller's array in place, so the retest arrays end up sorted. Example for n =
        /// 4: indices 2 and 1 are averaged; for n = 5 only index 2 is used. An empty array throws.
        /// </summary>
        private double GetMedian(double[] array)
        {
            int numberElements = array.Length;
            Array.Sort(array);
            double median = array[numberElements / 2];
            if ((numberElements % 2) == 0)
                median = (median + array[(numberElements - 1) / 2]) / 2.0;
            return median;
        }

        /// <summary>
        /// Median of absolute deviations from the given median, built in a new array so the input
        /// keeps its order.
        /// </summary>
        private double GetMAD(double[] array, double median)
        {
            double[] res = new double[array.Length];
            for (int i = 0; i < array.Length; ++i)
                res[i] = Math.Abs(array[i] - median);
            return GetMedian(res);
        }
    }

    /// <summary>
    /// Rule processor for inlets that carry several tagged samples; rows are loaded with
    /// SetCtsAndCallsBySampleInletKey, and Validate, DemultiplexingTags and ApplyRule or
    /// ApplyControlRule then work on them.
    /// </summary>
    public class MoreSamplesRuleProcessor : RuleProcessor
    {
        public List<string> AssayNames { get; set; }
        public List<string> Tags { get; set; }

        public string LastError { get { return lastError; } }
        public MoreSamplesValidator Validator { get { return validator; } }
        public double[] MinimumCtGaps { get; set; }
        public string[] UncertainZones { get; set; }

        private string lastError = string.Empty;
        private MoreSamplesValidator validator = null;

        /// <summary>
        /// Raw rows by inlet key: sample name from the first row of the inlet, then assay names,
        /// Cts and calls, one parallel entry per row in arrival order.
        /// </summary>
        private Dictionary<string, (string, List<string>, List<double>, List<bool>)> taggedCtsAndCallsBySampleInletKey = new Dictionary<string, (string, List<string>, List<double>, List<bool>)>();

        /// <summary>
        /// MinimumCtGaps and UncertainZones are indexed in the order of the interpretiveAssays
        /// passed here, and every later per-assay loop relies on that order.
        /// </summary>
        public MoreSamplesRuleProcessor(InterpretiveAssays interpretiveAssays, ControlRuleProcessor controlRuleProcessor, StreamReader streamReader, string ruleKey)
            : base(interpretiveAssays, controlRuleProcessor, streamReader, ruleKey, null)
        {
            AssayNames = new List<string>();
            Tags = new List<string>();
            MinimumCtGaps = new double[interpretiveAssays.Count];
            for (int i = 0; i < interpretiveAssays.Count; i++)
                MinimumCtGaps[i] = interpretiveAssays[i].MinimumCtGap;
            UncertainZones = new string[interpretiveAssays.Count];
            for (int i = 0; i < interpretiveAssays.Count; i++)
                UncertainZones[i] = interpretiveAssays[i].UncertainZone;
        }

        /// <summary>
        /// Fails early with lastError set when an annotation lacks a tag; otherwise the validator
        /// decides and its error is copied on failure.
        /// </summary>
        public bool Validate(List<string> assayNameTagPerInletList, List<string> sampleNameTagPerInletList)
        {
            bool ret = CollectAllAssayNamesAndTags(assayNameTagPerInletList);
            if (!ret)
                return false;

            validator = new MoreSamplesValidator(interpretiveAssays, assayNameTagPerInletList, sampleNameTagPerInletList, AssayNames, Tags)
            {
                FirstSampleInletTaggedCtsAndCallsBySampleInletKey = taggedCtsAndCallsBySampleInletKey.ElementAt(0)
            };
            ret = validator.Validate();
            if (!ret)
                lastError = validator.LastError;

            return ret;
        }

        /// <summary>
        /// Example "RdRp&lt;A&gt;": assay "RdRp", tag "A". Names and tags are kept once each, in
        /// first-seen order, and the lists are not cleared, so repeated calls add to earlier
        /// results.
        /// </summary>
        private bool CollectAllAssayNamesAndTags(List<string> assayNameTagPerInletList)
        {
            foreach (string assayInletName in assayNameTagPerInletList)
            {
                int lbrack = assayInletName.IndexOf('<');
                int rbrack = assayInletName.IndexOf('>');
                // Needs both brackets and at least one character between them; "RdRp<>" and
                // "RdRp>A<" are rejected.
                if (lbrack == -1 || rbrack == -1 || lbrack + 1 >= rbrack)
                {
                    lastError = "Assay inlet annotation: " + assayInletName + " doesn't contain a proper tag.";
                    return false;
                }

                //assay names
                string assayName = assayInletName.Substring(0, lbrack);
                if (!AssayNames.Contains(assayName))
                    AssayNames.Add(assayName);

                //tags
                string tag = assayInletName.Substring(lbrack + 1, rbrack - lbrack - 1);
                if (!Tags.Contains(tag))
                    Tags.Add(tag);
            }
            return true;
        }

        /// <summary>
        /// Any string other than the four symbols falls back to Positive.
        /// </summary>
        protected override Sign TranslateSignFromString(string signString)
        {
            Sign sign = Sign.Positive;
            if (signString == "+")
                sign = Sign.Positive;
            else if (signString == "?")
                sign = Sign.Indetermined;
            else if (signString == "-")
                sign = Sign.Negative;
            else if (signString == "!")
                sign = Sign.Retest;

            return sign;
        }

        public override void SetCtsAndCallsBySampleInletKey(string[] fields)
        {
            // Rows of type Blank are dropped before parsing. The inlet key is the text before
            // the first '-' in the first field, so a first field with no '-' throws.
            if (fields[2] == "Blank") return;

            var endIndex = fields[0].IndexOf('-');
            // Example: "S12-A03" gives key "S12".
            var sampleInletKey = fields[0].Substring(0, endIndex);
            var taggedSampleName = fields[1];
            var assayName = fields[4];
            var ct = Convert.ToDouble(fields[6]);
            // Only "Pass" and "mPass" count as passing calls; every other value is false.
            var call = fields[8] == "Pass" || fields[8] == "mPass";

            // The stored lists are the same objects held in the tuple, so appending to them
            // updates the entry; a later row's sample name for the same key is ignored.
            if (taggedCtsAndCallsBySampleInletKey.ContainsKey(sampleInletKey))
            {
                //if the sample key is already in the dictionary then we
                //need to update the lists inside of the tuple because we
                //can't modify the list within the tuple
                var entry = this.taggedCtsAndCallsBySampleInletKey[sampleInletKey];
                var taggedAssayNames = entry.Item2;
                var cts = entry.Item3;
                var calls = entry.Item4;
                taggedAssayNames.Add(assayName);
                cts.Add(ct);
                calls.Add(call);
            }
            else
            {
                var taggedAssayNames = new List<string>();
                var cts = new List<double>();
                var calls = new List<bool>();
                taggedAssayNames.Add(assayName);
                cts.Add(ct);
                calls.Add(call);
                this.taggedCtsAndCallsBySampleInletKey.Add(sampleInletKey, (taggedSampleName, taggedAssayNames, cts, calls));
            }
        }

        /// <summary>
        /// On failure ctsAndCallsBySampleInletKey keeps its previous contents, so later rule steps
        /// would run on those.
        /// </summary>
        public bool DemultiplexingTags()
        {
            MoreSamplesTagsDemultiplexer moreSamplesTagsDemultiplexer
                = new MoreSamplesTagsDemultiplexer(this.activeRuleInterpretiveAssays, this.taggedCtsAndCallsBySampleInletKey);
            bool ret = moreSamplesTagsDemultiplexer.Run();
            if (ret)
                this.ctsAndCallsBySampleInletKey = moreSamplesTagsDemultiplexer.CtsAndCallsBySampleInletKey;

            return ret;
        }

        /// <summary>
        /// Each tagged key is interpreted against the minimum Cts of its whole inlet, so samples
        /// sharing an inlet are compared with one another.
        /// </summary>
        public override void ApplyRule()
        {
            Dictionary<string, double[]> minCtsPerSampleInlet = GetMiniCtsPerSampleInlet();

            // Passing null makes Interpret skip recording Ct gaps.
            List<double>[] dCtsPerAssay = null;

            // Cleared first so a second run replaces earlier results instead of throwing on
            // duplicate keys.
            this.interpretationsBySampleInletKey.Clear();
            foreach (var entry in this.ctsAndCallsBySampleInletKey)
            {
                string sampleInletTagKey = entry.Key;
                (string sampleName, List<double>[] cts, List<bool>[] calls) = entry.Value;

                (string sampleInlet, string tag) = ParseSampleInletTagPair(sampleInletTagKey);
                // A key without '<' is stored under the empty inlet in the minimum map but parsed
                // with a Substring length of -1 here, so every key must carry a tag.
                double[] minCts = minCtsPerSampleInlet[sampleInlet];

                (Sign[] signs, string message, double[] detectedMeanCts, int[] detectedCounts)
                    = Interpret(cts, calls, minCts, dCtsPerAssay);

                this.interpretationsBySampleInletKey
                    .Add(sampleInletTagKey, (sampleName, signs, message, detectedMeanCts, detectedCounts, null));
            }
        }

        /// <summary>
        /// Example: inlet "S12" with tag A positive at mean 24.1 and tag B not positive gives 24.1
        /// for that assay; if no tag is positive the assay's MaximumPostiveCt is used.
        /// </summary>
        private Dictionary<string, double[]> GetMiniCtsPerSampleInlet()
        {
            int numberOfAssays = this.activeRuleInterpretiveAssays.Count;
            var signsAndMeanCtsBySampleInlet
                = new Dictionary<string, (List<Sign>[], List<double>[])>();
            foreach (var entry in ctsAndCallsBySampleInletKey)
            {
                string sampleInletTagKey = entry.Key;
                (string sampleName, List<double>[] cts, List<bool>[] calls) = entry.Value;

                (Sign[] signs, double[] meanCts) = CalculateReplicateCtMeanAndAssaySign(cts, calls);

                // Keys without '<' are grouped under the empty string.
                string sampleInletName = ExtractSampleInletKey(sampleInletTagKey);
                if (signsAndMeanCtsBySampleInlet.ContainsKey(sampleInletName))
                {
                    (var signsPerAssay, var meanCtsPerAssay) = signsAndMeanCtsBySampleInlet[sampleInletName];
                    for (int i = 0; i < numberOfAssays; i++)
                    {
                        signsPerAssay[i].Add(signs[i]);
                        meanCtsPerAssay[i].Add(meanCts[i]);
                    }
                }
                else
                {
                    var signsPerAssay = new List<Sign>[numberOfAssays];
                    var meanCtsPerAssay = new List<double>[numberOfAssays];
                    for (int i = 0; i < numberOfAssays; i++)
                    {
                        signsPerAssay[i] = new List<Sign>();
                        meanCtsPerAssay[i] = new List<double>();
                        signsPerAssay[i].Add(signs[i]);
                        meanCtsPerAssay[i].Add(meanCts[i]);
                    }
                    signsAndMeanCtsBySampleInlet.Add(sampleInletName, (signsPerAssay, meanCtsPerAssay));
                }
            }

            var minCtBySampleInlet = new Dictionary<string, double[]>();
            foreach (var entry in signsAndMeanCtsBySampleInlet)
            {
                string sampleInlet = entry.Key;
                (var signsPerAssay, var meanCtsPerAssay) = entry.Value;

                if (!minCtBySampleInlet.ContainsKey(sampleInlet))
                {
                    double[] minCts = new double[numberOfAssays];
                    minCtBySampleInlet.Add(sampleInlet, minCts);
                }

                for (int i = 0; i < numberOfAssays; i++)
                {
                    // Non-positive signs carry NaN means, so this keeps only positive samples.
                    var filtered = meanCtsPerAssay[i].Where(e => !double.IsNaN(e));
                    var interpretiveAssay = this.activeRuleInterpretiveAssays[i];
                    var ct = interpretiveAssay.MaximumPostiveCt;
                    if (filtered.Count() > 0)
                        ct = filtered.ToArray().Where(e => e > 0).Min();

                    minCtBySampleInlet[sampleInlet][i] = ct;
                }
            }

            return minCtBySampleInlet;
        }

        /// <summary>
        /// Same flow as ApplyRule, limited to control samples, with results written to the control
        /// processor's collection.
        /// </summary>
        public void ApplyControlRule(ControlRuleProcessor controlRuleProcessor)
        {
            Dictionary<string, double[]> minCtsPerSampleInlet = GetMiniCtsPerSampleInlet();

            List<double>[] dCtsPerAssay = null;

            controlRuleProcessor.InterpretationsBySampleInletKey.Clear();
            foreach (KeyValuePair<string, (string, List<double>[], List<bool>[])> entry in this.ctsAndCallsBySampleInletKey)
            {
                string sampleInletTagKey = entry.Key;
                (string sampleName, List<double>[] cts, List<bool>[] calls) = entry.Value;

                // Non-control entries are skipped, so only controls appear in the cleared
                // collection.
                if (!controlRuleProcessor.IsControl(sampleName))
                    continue;

                (string sampleInlet, string tag) = ParseSampleInletTagPair(sampleInletTagKey);
                double[] minCts = minCtsPerSampleInlet[sampleInlet];

                (Sign[] signs, string message, double[] detectedMeanCts, int[] detectedCounts)
                    = InterpretControl(sampleName, cts, calls, minCts, dCtsPerAssay, controlRuleProcessor);

                controlRuleProcessor.InterpretationsBySampleInletKey.Add(
                    sampleInletTagKey, (sampleName, signs, message, detectedMeanCts, detectedCounts, null));
            }
        }

        /// <summary>
        /// Example "S12&lt;A&gt;" gives ("S12", "A"); "S12&lt;&gt;", or a '&gt;' before '&lt;',
        /// gives an empty tag.
        /// </summary>
        private (string sampleInlet, string tag) ParseSampleInletTagPair(string sampleInletTagKey)
        {
            int leftBracketPos = sampleInletTagKey.IndexOf('<');
            int rightBracketPos = sampleInletTagKey.IndexOf('>');

            int sampleInletLen = leftBracketPos;
            string sampleInlet = sampleInletTagKey.Substring(0, sampleInletLen);
            int tagSubStrLen = rightBracketPos - leftBracketPos - 1;
            if (tagSubStrLen <= 0) tagSubStrLen = 0;
            string tag = String.Empty;
            if (tagSubStrLen > 0)
                tag = sampleInletTagKey.Substring(leftBracketPos + 1, tagSubStrLen);

            return (sampleInlet, tag);
        }

        /// <summary>
        /// Same inlet text as ParseSampleInletTagPair, but returns an empty string instead of
        /// throwing when there is no '&lt;'.
        /// </summary>
        private string ExtractSampleInletKey(string sampleInletTagKey)
        {
            int leftBracketPos = sampleInletTagKey.IndexOf('<');
            if (leftBracketPos == -1)
                return String.Empty;
            int sampleInletKeyLen = leftBracketPos;
            string sampleInletKey = sampleInletTagKey.Substring(0, sampleInletKeyLen);
            return sampleInletKey;
        }

        /// <summary>
        /// Subrules are tried in order and the first whose expected signs match every assay wins,
        /// returning its message with the per-assay means and counts. With no match the signs of
        /// the last attempt come back with "Inconclusive" and null arrays; a Ct list count that
        /// differs from the active assays returns nulls at once.
        /// </summary>
        private (Sign[] signs, string message, double[] detectedMeanCts, int[] detectedCounts)
            Interpret(List<double>[] cts, List<bool>[] calls, double[] minCtsPerAssay, List<double>[] dCts)
        {
            int numberOfAssays = activeRuleInterpretiveAssays.Count;
            if (cts.Length != numberOfAssays)
                return (null, string.Empty, null, null);

            var signs = new Sign[numberOfAssays];
            string message = string.Empty;

            int numberOfConditions = this.subrules.Count();
            InterpretiveAssays interpretiveAssays = this.activeRuleInterpretiveAssays;
            string insertMessage = string.Empty;
            string doubleInsertMessage = string.Empty;
            // Signs are recomputed for every subrule; the per-assay inputs do not change between
            // conditions.
            for (int condition = 0; condition < numberOfConditions; condition++)
            {
                (Sign[] signsToCheck, object[] extraParams, string msg) = this.subrules[condition];
                message = msg;

                var detectedMeanCts = new double[interpretiveAssays.Count];
                var detectedCounts = new int[interpretiveAssays.Count];

                bool finalResult = true;
                for (int assay = 0; assay < interpretiveAssays.Count; assay++)
                {
                    (detectedMeanCts[assay], detectedCounts[assay])
                        = DetectedMeanCtsAndCountsProcessor.Calculate(cts[assay], calls[assay]);

                    Sign sign = SignCaller.GetSignFromCtsAndCalls(
                        interpretiveAssays[assay], cts[assay], calls[assay],
                         PositiveRule, NegativeRule);
                    // Invalid detected means skip the gap test, so the sign from SignCaller
                    // stands.
                    if (IsValid(detectedMeanCts[assay]))
                    {
                        // Example: inlet minimum 20, detected mean 32, gap 12; with a minimum gap
                        // of 10 and zone "!" the positive becomes Retest, with "-" Negative, and
                        // with any other zone it stays Positive.
                        double ctGap = detectedMeanCts[assay] - minCtsPerAssay[assay];
                        if (sign == Sign.Positive)
                        {
                            if (UncertainZones[assay] == "!" || UncertainZones[assay] == "-")
                            {
                                if (ctGap > MinimumCtGaps[assay])
                                    sign = UncertainZones[assay] == "!" ? Sign.Retest : Sign.Negative;
                            }
                        }
                    }
                    // The first mismatch ends this subrule, leaving later entries of signs from an
                    // earlier attempt.
                    if (sign != signsToCheck[assay])
                    {
                        finalResult = false;
                        break;
                    }
                    signs[assay] = sign;
                }

                if (finalResult)
                {
                    // When dCts is given, the gaps of the winning interpretation are appended for
                    // assays with a valid mean.
                    if (dCts != null)
                        for (int i = 0; i < interpretiveAssays.Count; i++)
                        {
                            if (!IsValid(detectedMeanCts[i]))
                                continue;
                            double ctGap = detectedMeanCts[i] - minCtsPerAssay[i];
                            dCts[i].Add(ctGap);
                        }

                    return (signs, message, detectedMeanCts, detectedCounts);
                }
            }

            //we should never get to here, the default should always return something
            return (signs, "Inconclusive", null, null);
        }

        /// <summary>
        /// Signs come from the control processor's assay list, but the length check and the
        /// MinimumCtGaps and UncertainZones indices follow this processor's order, so both lists
        /// must have the same length and order.
        /// </summary>
        private (Sign[] signs, string message, double[] detectedMeanCts, int[] detectedCounts)
            InterpretControl(
            string sampleName, List<double>[] cts, List<bool>[] calls, double[] minCtsPerAssay,
            List<double>[] dCts, ControlRuleProcessor controlRuleProcessor)
        {
            int numberOfActiveAssays = this.activeRuleInterpretiveAssays.Count;
            if (cts.Length != numberOfActiveAssays)
                return (null, string.Empty, null, null);

            Sign[] signs = new Sign[numberOfActiveAssays];
            string message = string.Empty;

            InterpretiveAssays interpretiveAssays
                = controlRuleProcessor.ActiveRuleInterpretiveAssays;

            var currentDetectedMeanCts = new double[interpretiveAssays.Count];
            var currentDetectedCounts = new int[interpretiveAssays.Count];
            var currentSigns = new Sign[interpretiveAssays.Count];
            for (int assayIndex = 0; assayIndex < interpretiveAssays.Count; assayIndex++)
            {
                (currentDetectedMeanCts[assayIndex], currentDetectedCounts[assayIndex])
                        = DetectedMeanCtsAndCountsProcessor.Calculate(cts[assayIndex], calls[assayIndex]);

                currentSigns[assayIndex] = SignCaller.GetSignFromCtsAndCalls(
                    interpretiveAssays[assayIndex], cts[assayIndex], calls[assayIndex],
                     PositiveRule, NegativeRule);
                // Same gap downgrade as in Interpret: a positive more than MinimumCtGaps above the
                // inlet minimum becomes Retest for "!" or Negative for "-".
                if (IsValid(currentDetectedMeanCts[assayIndex]))
                {
                    double ctGap = currentDetectedMeanCts[assayIndex] - minCtsPerAssay[assayIndex];
                    if (currentSigns[assayIndex] == Sign.Positive)
                    {
                        if (UncertainZones[assayIndex] == "!" || UncertainZones[assayIndex] == "-")
                        {
                            if (ctGap > MinimumCtGaps[assayIndex])
                                currentSigns[assayIndex] = UncertainZones[assayIndex] == "!" ? Sign.Retest : Sign.Negative;
                        }
                    }
                }
            }

            // Signs are computed once, and then only subrules whose name equals the sample name
            // are checked. When none matches, the last matching subrule's fail text is returned;
            // if no subrule carries that name, the message is empty.
            int controlRuleConditions = controlRuleProcessor.ControlSubrules.Count;
            for (int conditionIndex = 0; conditionIndex < controlRuleConditions; conditionIndex++)
            {
                if (controlRuleProcessor.ControlSubrules[conditionIndex].Name != sampleName)
                    continue;

                var signsToCheck = controlRuleProcessor.ControlSubrules[conditionIndex].Signs;

                bool finalResult = true;
                for (int assayIndex = 0; assayIndex < interpretiveAssays.Count; assayIndex++)
                {
                    if (currentSigns[assayIndex] != signsToCheck[assayIndex])
                    {
                        finalResult = false;
                        break;
                    }
                    signs[assayIndex] = currentSigns[assayIndex];
                }

                message = finalResult ? controlRuleProcessor.ControlSubrules[conditionIndex].MeetString : controlRuleProcessor.ControlSubrules[conditionIndex].NotMeetString;
                if (finalResult)
                {
                    if (dCts != null)
                        for (int i = 0; i < interpretiveAssays.Count; i++)
                        {
                            if (!IsValid(currentDetectedMeanCts[i]))
                                continue;
                            double ctGap = currentDetectedMeanCts[i] - minCtsPerAssay[i];
                            dCts[i].Add(ctGap);
                        }

                    return (signs, message, currentDetectedMeanCts, currentDetectedCounts);
                }
            }

            // Unlike Interpret, the fallback returns the fully computed signs and arrays, not
            // nulls.
            return (currentSigns, message, currentDetectedMeanCts, currentDetectedCounts);
        }

        /// <summary>
        /// Exact comparison is avoided; any value more than 1e-12 from INVALID_CT_VALUE counts as
        /// valid.
        /// </summary>
        private bool IsValid(double ctValue)
        {
            return Math.Abs(ctValue - INVALID_CT_VALUE) > 0.000000000001;
        }

        /// <summary>
        /// Means are computed only for Positive assays; others get NaN so GetMiniCtsPerSampleInlet
        /// drops them. A Ct list count that differs from the active assays returns (null, null).
        /// </summary>
        private (Sign[] signs, double[] meanCts)
            CalculateReplicateCtMeanAndAssaySign(List<double>[] cts, List<bool>[] calls)
        {
            if (cts.Length != activeRuleInterpretiveAssays.Count)
                return (null, null);

            var signs = new Sign[activeRuleInterpretiveAssays.Count];
            var meanCts = new double[activeRuleInterpretiveAssays.Count];
            for (int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                Sign sign = SignCaller.GetSignFromCtsAndCalls(
                    activeRuleInterpretiveAssays[i], cts[i], calls[i], PositiveRule, NegativeRule);
                signs[i] = sign;
                meanCts[i] = sign == Sign.Positive ? CalculateMeanCtFromReplicates(cts[i]) : double.NaN;
            }
            return (signs, meanCts);
        }

        /// <summary>
        /// Example {25.0, INVALID_CT_VALUE, 27.0} gives 26.0; an empty list, or one holding only
        /// invalid values, gives INVALID_CT_VALUE.
        /// </summary>
        private double CalculateMeanCtFromReplicates(List<double> Cts)
        {
            int count = Cts.Count;
            if (count < 1) return INVALID_CT_VALUE;
            double sum = 0;
            // count is reset so only the replicates that are not invalid form the divisor.
            count = 0;
            foreach (var c in Cts)
                if (Math.Abs(c - INVALID_CT_VALUE) < 1e-12)
                    continue;
                else
                {
                    sum += c;
                    count++;
                }
            return count == 0 ? INVALID_CT_VALUE : sum / count;
        }
    }
}
