/*
 * Loads a comma-separated rule table and uses it to turn each assay's replicate Ct values and
 * calls into a sign per assay, then into an interpretation string. The constructor reads the file
 * once; .csx files are decoded through Cipher first. An "Interpretive Assays" row must come before
 * the rule rows, because each rule row's expected width depends on the number of assay names at
 * that point. Interpret then checks the rules in file order and returns the first one whose signs
 * all match.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class COVID19Rules
    {
        /// <summary>
        /// Formats the Ct threshold with two decimals, so the default 30 reads "30.00".
        /// </summary>
        public String MaximumPostiveCt
        {
            get
            {
                return maximumPostiveCt.ToString("F2");
            }
        }
        public String NumberOfPositives
        {
            get
            {
                return numberOfPositives.ToString();
            }
        }

        /// <summary>
        /// These defaults apply when the file has no matching settings row; a later row with the
        /// same label overwrites an earlier one.
        /// </summary>
        private double maximumPostiveCt = 30;
        private int numberOfPositives = 1;
        private string emptyAssayName = "Empty";
        /// <summary>
        /// Each rule holds one expected sign per interpretive assay, in InterpretiveAssayNames
        /// order, plus the text returned when every sign matches.
        /// </summary>
        private List<(Sign[] rule, string interpretation)> rules = new List<(Sign[], string)>();
        public List<string> InterpretiveAssayNames = new List<string>();

        /// <summary>
        /// InputRules returns false only for a rule row of the wrong width.
        /// </summary>
        public COVID19Rules(string filepath)
        {
            if (!InputRules(filepath))
                throw new Exception("The specified rule has a row with the wrong number of fields.");
        }
        private bool InputRules(string filepath)
        { 
            bool success = true;
            
            StreamReader reader;
            // Decoded text is wrapped in an ASCII stream so both branches feed the same line
            // parser.
            if (Path.GetExtension(filepath).ToLower() == ".csx")
            {
                string fileText = Cipher.ReadEncodedFile(filepath, Cipher.Scheme.BiomarkScheme);
                reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(fileText)));
            }
            else
                reader = new StreamReader(filepath);

            string line;
            using (reader)
            while ((line = reader.ReadLine()) != null)
            {
                // The split has no quoting, so a field cannot contain a comma. Rows whose first
                // field matches no label are ignored.
                string[] values = line.Split(',');
                int valuesCount = values.Length;

                if (values[0] == "Maximum Positive Ct")
                {
                    maximumPostiveCt = Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
                }
                else if (values[0] == "Number of Positives")
                {
                    numberOfPositives = Convert.ToInt32(values[1]);
                }
                else if (values[0] == "Interpretive Assays")
                {
                    // Clearing means the last such row wins. Empty fields are skipped, so
                    // "Interpretive Assays,N1,,N2" gives two names.
                    InterpretiveAssayNames.Clear();
                    for (int i = 1; i < valuesCount; i++)
                    {
                        if (!String.IsNullOrEmpty(values[i]))
                            InterpretiveAssayNames.Add(values[i]);
                    }
                }
                else if (values[0] == "Empty Assay")
                {
                    emptyAssayName = values[1];
                }
                else if (values[0].Contains("Rule #"))
                {
                    int NumInterpretiveAssays = InterpretiveAssayNames.Count;
                    // The width is the label, one sign per assay, and the interpretation; with 2
                    // assays a rule row needs 4 fields.
                    int NumInterpretiveRules = NumInterpretiveAssays + 2;

                    // A malformed rule row stops reading, and the constructor then throws.
                    if (valuesCount != NumInterpretiveRules)
                    {
                        success = false;
                        break;
                    }

                    Sign[] interpretiveSigns = new Sign[NumInterpretiveAssays];
                    for (int i = 1; i <= NumInterpretiveAssays; i++)
                    {
                        // A field other than +, ? or - leaves that element at Sign's default
                        // value.
                        if (values[i] == "+")
                            interpretiveSigns[i - 1] = Sign.Positive;
                        else if (values[i] == "?")
                            interpretiveSigns[i - 1] = Sign.Indetermined;
                        else if (values[i] == "-")
                            interpretiveSigns[i - 1] = Sign.Negative;
                    }

                    string interpretation = values[NumInterpretiveAssays + 1];
                    rules.Add((interpretiveSigns, interpretation));
                }
            }

            return success;
        }

        /// <summary>
        /// cts[i] and calls[i] hold the replicates of assay i, and calls[i] must be at least as
        /// long as cts[i]. A count mismatch returns a null sign array.
        /// </summary>
        public (Sign[], string) Interpret(List<double>[] cts, List<bool>[] calls)
        {
            if (cts.Length != InterpretiveAssayNames.Count)
                return (null, String.Empty);

            Sign[] ruleSign;
            // signs is shared across rules, so the "Unknown" result carries entries written while
            // testing earlier rules that failed.
            Sign[] signs = new Sign[InterpretiveAssayNames.Count];
            foreach ((Sign[] rule, string ruleInterpretation) in rules)
            {
                ruleSign = rule;
                string interpretation = ruleInterpretation;
                bool didMatchRule = true;

                //for each interpretation-relevant assay ...
                for (int iAssay = 0; iAssay < InterpretiveAssayNames.Count; iAssay++)
                {
                    int numReplicates = cts[iAssay].Count;
                    int numberOfCtBelow = 0;
                    int numberOfCtAbove = 0;
                    int numberOfCalls = 0;
                    Sign sign = Sign.Indetermined;

                    //for each assay of this type ...
                    for (int j = 0; j < numReplicates; j++)
                    {
                        double ct = cts[iAssay][j];
                        bool call = calls[iAssay][j];

                        // A call counts only when its Ct is at or below the threshold; a Ct above
                        // it counts as above even if called.
                        if (ct <= maximumPostiveCt)
                        {
                            if (call)
                                numberOfCalls++;
                            else
                                numberOfCtBelow++;
                        }
                        else
                            numberOfCtAbove++;
                    }

                    //if only 1 replicate, rule is to interpret based on 1 call
                    int numberOfPositives = this.numberOfPositives;
                    // With numberOfPositives 2, a single replicate at Ct 25 that is called still
                    // gives Positive.
                    if (numReplicates == 1)
                        numberOfPositives = 1;

                    // With threshold 30 and 2 positives, replicates (25, called), (28, not called)
                    // and 35 give 1 call and 1 above, so Indetermined; all three above 30 gives
                    // Negative. Zero replicates also give Negative while numberOfPositives is
                    // positive.
                    if (numberOfCalls >= numberOfPositives)
                        sign = Sign.Positive;
                    else if (numberOfCtAbove == numReplicates)
                        sign = Sign.Negative;
                    else
                        sign = Sign.Indetermined;

                    // The first assay that differs abandons this rule.
                    if (sign != ruleSign[iAssay])
                    {
                        didMatchRule = false;
                        break;
                    }
                    else
                        signs[iAssay] = sign;
                }

                if (didMatchRule)
                {
                    return (signs, interpretation);
                }
            }

            return (signs, "Unknown");
        }
    }
}
