/*
 * Splits each inlet's combined Ct and call lists into separate entries per tagged sample. Sample
 * text such as "S1<A>;S2<B>" and assay names such as "N1<A>" are parsed into name/tag pairs. An
 * inlet's Cts and calls are read in the same order as its assay names. For each sample, entries
 * whose assay tag equals the sample tag are grouped by the assay's position among the active
 * assays. Each group is stored under the inlet key with "<tag>" appended.
 * CtsAndCallsBySampleInletKey is null until Run is called and is replaced on every call.
 */
using System;
using System.Collections.Generic;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class MoreSamplesTagsDemultiplexer
    {
        // Key - InExportSampleInlet:ExportSampleName
        public Dictionary<string, (string, List<double>[], List<bool>[])> CtsAndCallsBySampleInletKey { get { return ctsAndCallsBySampleInletKey; } }

        private InterpretiveAssays interpretiveAssays = null;
        protected InterpretiveAssays activeRuleInterpretiveAssays = null;
        // Key - SampleInlet; value of (TaggedSampleName, TaggedAssayNames, Cts, Calls)
        private Dictionary<string, (string, List<string>, List<double>, List<bool>)> taggedCtsAndCallsBySampleInletKey = null;
        // Key - InExportSampleInlet:ExportSampleName
        private Dictionary<string, (string, List<double>[], List<bool>[])> ctsAndCallsBySampleInletKey = null;


        public MoreSamplesTagsDemultiplexer(
                InterpretiveAssays activeRuleInterpretiveAssays,
                Dictionary<string, (string, List<string>, List<double>, List<bool>)> taggedCtsAndCallsBySampleInletKey)
        {
            this.activeRuleInterpretiveAssays = activeRuleInterpretiveAssays;
            this.taggedCtsAndCallsBySampleInletKey = taggedCtsAndCallsBySampleInletKey;
        }

        public bool Run()
        {
            // A fresh dictionary is built on each run. A key that repeats within one run makes Add
            // throw.
            ctsAndCallsBySampleInletKey = new Dictionary<string, (string, List<double>[], List<bool>[])>();
            foreach (var taggedCtsAndCallsBySampleInlet in taggedCtsAndCallsBySampleInletKey)
            {
                string key = taggedCtsAndCallsBySampleInlet.Key;
                var (TaggedSampleName, TaggedAssayNames, CtsFrames, CallsFrames) = taggedCtsAndCallsBySampleInlet.Value;
                var sampleNameTagPairs = ParseSampleNameTagPairs(TaggedSampleName);
                var assayNameTagPairs = ParseAssayNameTagPairs(TaggedAssayNames);
                DemultiplexingPerTaggedSampleInlet(key, sampleNameTagPairs, assayNameTagPairs, CtsFrames, CallsFrames);
            }
            return true;
        }

        /// <summary>
        /// Each non-empty ';' piece gives the text before the first '&lt;' as the name and the text
        /// up to the first '&gt;' as the tag. Anything after '&gt;', such as "[5]", is dropped, so
        /// "&lt;NC&gt;[5]" gives ("", "NC"). A piece without '&lt;', or with '&gt;' before '&lt;',
        /// makes Substring throw.
        /// </summary>
        private List<(string, string)> ParseSampleNameTagPairs(string taggedSampleName)
        {
            List<(string, string)> sampleNameTagPairs = new List<(string, string)>();
            var sampleNameTagAndReplicates = taggedSampleName.Split(';');
            foreach (var _sampleNameTagAndReplicate in sampleNameTagAndReplicates)
            {
                if (!string.IsNullOrEmpty(_sampleNameTagAndReplicate))
                {
                    // <XX>X
                    // E.g.:
                    //<NC>[5]
                    // <Sample 1>
                    // <Sample 2>[1]

                    // Boundary of Tag string.
                    int _t0 = _sampleNameTagAndReplicate.IndexOf('<');
                    int _t1 = _sampleNameTagAndReplicate.IndexOf('>');
                    
                    // E.g. <Sample1>, "sample1".length = 5. if t0 = 0, t1 = 6. Start index = t0, count = t1 - t0 - 1;
                    int offset = _t0; 
                    string name = _sampleNameTagAndReplicate.Substring(0, offset);
                    offset = _t1 - _t0 - 1;
                    string tag = _sampleNameTagAndReplicate.Substring(_t0 + 1, offset);

                    sampleNameTagPairs.Add((name, tag));
                }
            }

            return sampleNameTagPairs;
        }

        /// <summary>
        /// Uses the same split as for samples but with no ';' separation: "N1&lt;A&gt;" gives
        /// ("N1", "A"). Every assay name must carry a tag.
        /// </summary>
        private List<(string, string)> ParseAssayNameTagPairs(List<string> taggedAssayNames)
        {
            List<(string, string)> assayNameTagPairs = new List<(string, string)>();
            foreach (var _taggedAssayName in taggedAssayNames)
            {
                // Boundary of Tag string.
                int t0 = _taggedAssayName.IndexOf('<');
                int t1 = _taggedAssayName.IndexOf('>');
                int offset = t0;
                string targetName = _taggedAssayName.Substring(0, offset);
                offset = t1 - t0 - 1;
                string tag = _taggedAssayName.Substring(t0 + 1, offset);

                assayNameTagPairs.Add((targetName, tag));
            }

            return assayNameTagPairs;
        }

        /// <summary>
        /// cts and calls must run parallel to the assay names, because a single index walks all
        /// three.
        /// </summary>
        private void DemultiplexingPerTaggedSampleInlet(string sampleInlet, 
                List<(string, string)> sampleNameTagPairs,
                List<(string, string)> assayNameTagPairs,
                List<double> cts,
                List<bool> calls)
        {
            int numberOfActiveRuleInterpretiveAssays = activeRuleInterpretiveAssays.Count;

            foreach (var sampleNameTagPair in sampleNameTagPairs)
            {
                var (sampleName, tag) = sampleNameTagPair;
                // For constructing the Key
                string outSampleInlet = sampleInlet;
                if (!string.IsNullOrEmpty(tag)) outSampleInlet = outSampleInlet + "<" + tag + ">";

                // An empty tag is labelled positive and takes every assay regardless of its tag.
                // An empty name with an empty tag is labelled negative, and the name "Empty" with
                // a tag is labelled empty. Both of those store negated Cts.
                bool isPositive = string.IsNullOrEmpty(tag);
                bool isNegative = string.IsNullOrEmpty(sampleName) && isPositive;
                bool isEmpty = sampleName == "Empty" && !isPositive;
                bool reverseSign = isNegative || isEmpty;

                List<double>[] _ctsFrames = new List<double>[numberOfActiveRuleInterpretiveAssays];
                List<bool>[] _callsFrames = new List<bool>[numberOfActiveRuleInterpretiveAssays];

                int ctIndex = 0;
                foreach (var assayNameTagPair in assayNameTagPairs)
                {
                    var (assayName, assayTag) = assayNameTagPair;
                    if (!isPositive && assayTag != tag)
                    {
                        // The index still advances on a skipped entry, so Cts and calls stay
                        // aligned with the assay names.
                        ctIndex++;
                        continue;
                    }

                    double ct = cts[ctIndex];
                    bool call = calls[ctIndex];

                    // An assay name not among the active assays gives -1, and the array access
                    // below then throws.
                    int assayIndex = GetActiveInterpretiveAssayIndex(assayName);
                    if (_ctsFrames[assayIndex] == null) _ctsFrames[assayIndex] = new List<double>();
                    if (_callsFrames[assayIndex] == null) _callsFrames[assayIndex] = new List<bool>();

                    // With reverseSign set, a Ct of 30 is stored as -30.
                    _ctsFrames[assayIndex].Add(reverseSign? -ct:ct);
                    _callsFrames[assayIndex].Add(call);

                    ctIndex++;
                }

                // Two pieces with the same tag in one inlet, or two with empty tags, produce the
                // same key and make Add throw.
                ctsAndCallsBySampleInletKey.Add(outSampleInlet, (sampleName, _ctsFrames, _callsFrames));
            }
        }

        /// <summary>
        /// Returns the first position whose name matches exactly, or -1.
        /// </summary>
        private int GetActiveInterpretiveAssayIndex(string assayName)
        {
            int index = -1;
            for(int i = 0; i < activeRuleInterpretiveAssays.Count; i++)
            {
                if(assayName == activeRuleInterpretiveAssays[i].Name)
                {
                    index = i;
                    return index;
                }
            }

            return index;
        }
    }
}
