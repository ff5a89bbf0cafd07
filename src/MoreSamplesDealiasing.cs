/*
 * Clears detection calls for replicates whose Ct trails the lowest Ct of the same assay by a wide
 * margin. The constructor takes maximum positive Cts from the assays by position. MinimumCtGaps is
 * not set there, so it must be assigned, one entry per assay, before Run. Run edits the call lists
 * inside the supplied dictionary in place, so the caller sees the changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class MoreSamplesDealiasing
    {
        private int numberOfActiveRuleInterpretiveAssays = -1;
        protected Dictionary<string, (string, List<double>[], List<bool>[])> ctsAndCallsBySampleInletKey = null;
        public double[] MaximumCtPositive { get; set; }
        public double[] MinimumCtGaps { get; set; }

        public MoreSamplesDealiasing(InterpretiveAssays interpretiveAssays,
                Dictionary<string, (string, List<double>[], List<bool>[])> ctsAndCallsBySampleInletKey)
        {
            // Each sample entry must hold at least this many Ct and call lists, and each must be
            // non-empty because Min throws on an empty sequence.
            numberOfActiveRuleInterpretiveAssays = interpretiveAssays.Count;
            MaximumCtPositive = new double[numberOfActiveRuleInterpretiveAssays];
            for (int i = 0; i < numberOfActiveRuleInterpretiveAssays; i++)
                MaximumCtPositive[i] = interpretiveAssays[i].MaximumPostiveCt;

            this.ctsAndCallsBySampleInletKey = ctsAndCallsBySampleInletKey;
        }

        public bool Run()
        {
            foreach (var ctsAndCallsFramesBySampleInlet in ctsAndCallsBySampleInletKey)
            {
                var (sampleName, allCts, allCalls) = ctsAndCallsFramesBySampleInlet.Value;
                for (int i = 0; i < numberOfActiveRuleInterpretiveAssays; i++)
                {
                    var cts = allCts[i].ToArray();
                    double minCts = cts.Min();
                    for (int j = 0; j < cts.Length; j++)
                    {
                        var deltaCt = cts[j] - minCts;
                        // Example with gap 5 and max 38: Cts 25, 31, 40 have minimum 25. 31 is 6
                        // above it and below 38, so its call is cleared. 40 is not below 38 and 25
                        // has no gap, so both keep their calls.
                        if (deltaCt >= MinimumCtGaps[i] && cts[j] < MaximumCtPositive[i])
                            allCalls[i][j] = false; // foribd it in dealiased results.
                    }
                }
            }

            return true;
        }
    }

}
