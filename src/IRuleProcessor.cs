namespace Pelmemex.BioMark.BiomarkC19I
{
    using System.Collections.Generic;
    using System.Linq;
    using static Pelmemex.BioMark.BiomarkC19I.RuleSupport;

    /// <summary>
    /// Rule-based processor that determines the output interpretation values of
    /// interpretive assays from ct values and call values.
    /// </summary>
    public interface IRuleProcessor
    {
        string Name { get; set; }
        InterpretiveAssays ActiveRuleInterpretiveAssays { get; }

        /// <summary>
        /// Keyed by sample inlet; the tuple matches what a rule produces for that inlet.
        /// </summary>
        Dictionary<string, (string, Sign[], string, double[], int[], object[])> InterpretationsBySampleInletKey { get; }

        Formula[] Formulae { get; }

        void ClearCtsAndCallsBySampleInletKey();
        void SetCtsAndCallsBySampleInletKey(string[] fields);
        /// <summary>
        /// Per inlet: a name, then per-assay lists of Ct values and calls, indexed by assay.
        /// </summary>
        Dictionary<string, (string, List<double>[], List<bool>[])> CtsAndCallsBySampleInletKey { get; set; }

        void ApplyRule();
        (string, (string, Sign[], string, double[], int[], object[])) ApplyRule(string sampleInletKey);
    }
}
