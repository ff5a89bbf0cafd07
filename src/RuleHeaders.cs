/*
 * Reads settings from "name,value" rows of a reader and overrides the defaults set on the fields.
 * Names are matched exactly and unknown names are ignored. A later row with the same name
 * overrides an earlier one. The two Yes/No settings become true only for the exact text "Yes".
 */
using System;
using System.IO;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class RuleHeaders
    {
        /// <summary>
        /// These defaults are kept for any setting whose row is absent.
        /// </summary>
        public string InterpretiveRules = "N1_N2_v2";
        public string InterpretiveSoftwareVersion = "2";
        public string OutputFormat = "Advanta Dx Interpretive Software Output(Rev B)";
        public string RealTimeAnalysisVersion = "4.7.1";
        public bool Multiplex = false;
        public bool MultipleReport = false;
        public string EmptyAssayName = "Empty";
        public string PositiveRule = "Defined Positives";
        public string NegativeRule = "All Negatives";

        public RuleHeaders( StreamReader streamReader)
        {
            ReadRuleHeaders(streamReader);
        }

        private void ReadRuleHeaders(StreamReader streamReader)
        {
            string line;
            while ((line = streamReader.ReadLine()) != null)
            {
                var cells = line.Split(',');
                // A line with no comma, including an empty line, is skipped rather than treated as
                // the end.
                if (cells.Length < 2) continue;

                string name = cells[0];
                string value = cells[1];

                // A row whose first two cells are both empty ends reading and leaves the reader
                // just past that row.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(value)) return;

                if (name == "Interpretive Rules") InterpretiveRules = value;
                else if (name == "Interpretive Software Version") InterpretiveSoftwareVersion = value;
                else if (name == "Output Format") OutputFormat = value;
                else if (name == "Real-Time Analysis Version") RealTimeAnalysisVersion = value;
                else if (name == "Multiplex") Multiplex = value == "Yes";
                else if (name == "Multiple Report") MultipleReport = value == "Yes";
                else if (name == "Empty Assay") EmptyAssayName = value;
                else if (name == "Positive Rule") PositiveRule = value;
                else if (name == "Negative Rule") NegativeRule = value;
            }
        }

    }
}
