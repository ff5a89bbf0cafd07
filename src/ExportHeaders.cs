/*
 * Holds the fixed header and column captions for two export layouts, Rev A and Rev B, and for the
 * Controls and Samples sections. Every member is static, so none of them needs an instance. The
 * arrays are public and can be changed, and any change is seen by every reader.
 */
using System;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class ExportHeaders
    {
        public ExportHeaders()
        {
        }
        /// <summary>
        /// Rev A header rows, 11 entries, starting with the layout title.
        /// </summary>
        public static string[] RevAHeaders = {"Advanta Dx SARS-CoV-2 EUA Interpretive Software Output (Rev A)",
            "IFC Barcode", "Biomark Scan Date and Time", "Biomark System ID", "Real-Time PCR Analysis Software Version",
            "Advanta Dx SARS-CoV-2 Interpretive Software Version", "Maximum Ct for Detected", "Number of Positives",
            "Quality Threshold", "Baseline Correction Method", "Ct Threshold Method"};


        /// <summary>
        /// Rev B header rows, 16 entries. Rev B adds assay, K factor, uncertain zone and rule
        /// entries, and drops the interpretive software version.
        /// </summary>
        public static string[] RevBHeaders = { "Biomark Pathogen Detection Software Output (Rev B)",
            "IFC Barcode", "Biomark Scan Date and Time", "Biomark System ID", "Real-Time PCR Analysis Software Version",
            "Quality Threshold", "Baseline Correction Method", "Ct Threshold Method", "Biomark Pathogen Detection Software Version",
            "Assays", "Maximum Detected Ct", "Number of Detected Assay Replicates", "K Factor", "Uncertain Zone", "Assay Detection Rules", "Rule Parameters"};

        public static string ControlHeader = "Controls";

        /// <summary>
        /// Seven control columns, ending in Result.
        /// </summary>
        public static string[] ControlColumns = { "Control Name", "IFC Inlet Location", "Barcode", "Plate Name", "Plate Barcode",
            "Plate Position",  "Result" };

        public static string SampleHeader = "Samples";

        /// <summary>
        /// Eight sample columns. These match the control columns except that Interpretation and
        /// Plate QC Result replace Result.
        /// </summary>
        public static string[] SampleColumns ={ "Sample Name", "IFC Inlet Location", "Barcode", "Plate Name", "Plate Barcode",
            "Plate Position",  "Interpretation", "Plate QC Result" };

    }
}
