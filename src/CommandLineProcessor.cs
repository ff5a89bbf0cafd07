using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Globalization;

using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// Processes the command line arguments and options.
    /// </summary>
    public class CommandLineProcessor
    {
        #region Member variables.

        /// <summary>
        /// Field separator for both reading the input CSV and writing the report; the constructor
        /// replaces this list-separator start value with the result of GetBioMarkCSVDelimitor.
        /// </summary>
        private char delimiter = CultureInfo.CurrentCulture.TextInfo.ListSeparator[0]; // Default delimiter
        private string[] longOptionNames = new string[] { "nvb", "re", "panel", "ct", "?" }; // -? help option
        private CommandLineArguments arguments; // Command line parameters.

        /// <summary>
        /// Starts as a bare name and may be replaced by the -panel value. CheckRuleFile keeps only
        /// its base name and turns it into the full path of a .csv or .csx file in the Rules
        /// folder, which GetRuleFileStreamReader later opens.
        /// </summary>
        private string ruleFile = "InterpretiveRules";  // default rule file name
                        
        private InterpretiveAssays interpretiveAssays = null;  // the collection of assay configuration to be examined
        /// <summary>
        /// Filled by ReadRuleParameters, handed to every general RuleProcessor, and written back
        /// out by WriteRevBRuleParameters; it is only ever appended to, never cleared.
        /// </summary>
        private List<DeltaCtThresholdParameters> dCtThrsholdRuleParameters = new List<DeltaCtThresholdParameters>();// the collection of assay Ct threshold parameters to be examined

        /// <summary>
        /// Built in ReadRuleFile and given every kept data row. Its formulas are linked to general
        /// processors in SetSelectedRuleProcessors, and its per-inlet interpretations feed the
        /// control table and plate QC.
        /// </summary>
        private ControlRuleProcessor controlRuleProcessor = null;
        /// <summary>
        /// General rule processors keyed by the rule file's interpretation column names; in
        /// multiplex mode it holds a single MoreSamplesRuleProcessor. Its enumeration order fixes
        /// the order of formula results and interpretation columns in the sample table, and both
        /// the header writer and the row writer walk it in that same order.
        /// </summary>
        private Dictionary<string, IRuleProcessor> ruleProcessors = new Dictionary<string, IRuleProcessor>();

        private string softwareName = "Biomark Pathogen Detection Software";

        /// <summary>
        /// Used together in IsValid: a Ct within 1e-12 of 999 counts as the invalid marker.
        /// </summary>
        private const double EPSILON = 1e-12;
        private const double INVALID_CT_VALUE = 999;
        /// <summary>
        /// Number of leading version components compared by ProcessHeaders and
        /// SubVersionEqualOrGreater.
        /// </summary>
        private const int NUMBER_OF_LEVEL = 3;

        /// <summary>
        /// Global settings from the top of the rule file, such as output format, multiplex flag,
        /// detection rules and empty-assay name. It is null until ReadRuleFile runs, so
        /// IsMoreSamples reports false before then.
        /// </summary>
        private RuleHeaders ruleHeaders = null;

        /// <summary>
        /// Copied from the input file's first header lines by ProcessHeaders and echoed into the
        /// report header block; they stay empty when the input is rejected before those lines are
        /// reached.
        /// </summary>
        private string RealTimePCRAnalysisSoftwareVersion = string.Empty;
        private string buildNumber = string.Empty;
        private string IFC_barcode = string.Empty;
        private string BiomarkScanDateTime = string.Empty;
        private string BiomarkSystemID = string.Empty;
        private string QualityThreshold = string.Empty;
        private string BaselineCorrectionMethod = string.Empty;
        private string CtThresholdMethod = string.Empty;
        /// <summary>
        /// Text after the colon in the rule file's Rule Parameters line; it becomes the first cell
        /// of the threshold value row in Rev B reports.
        /// </summary>
        private string parametersTypeName = string.Empty;

        private string dataSectionHeader = "Samples"; // Default export data section header

        private Dictionary<string, (string name, Sign[] signsPerAssay, string interpretation, double[] averageMeanCtsPerAssay,
                                    int[] detectedCountsPerAssay, object[] formulaResults)> interpretationsBySampleInletKey =
            new Dictionary<string, (string name, Sign[] Signs, string Interpretation,  double[] MeanCts, int[] DetectedCounts, object[] formulaResults)>();

        /// <summary>
        /// Filled from the input file's sample inlet section and keyed by the plain inlet, without
        /// any multiplex tag. It supplies plate name, barcode and position to report rows and
        /// builds the plate QC keys.
        /// </summary>
        private Dictionary<string, (string plate_name, string plate_barcode, string plate_position)> sampleInletToPlateMapping =
           new Dictionary<string, (string, string, string)>();

        /// <summary>
        /// Last validation error from reading the input or from demultiplexing. When it is not
        /// empty, the Rev A and Rev B header writers add an Errors section and the tables are not
        /// written.
        /// </summary>
        private string inputFileDataError = string.Empty;
        private string inputFileDataWarning = string.Empty;
        /// <summary>
        /// Set from -re and -ct: reportError adds a message box to each console error, and reportCt
        /// adds detected-replicate counts and average Ct columns to both tables.
        /// </summary>
        private bool reportError = false;
        private bool reportCt = false;

        /// <summary>
        /// Rebuilt on each ReadInputCSVFile call. The illegal list holds assay names the rule file
        /// does not know; the assay list holds recognised names as they appear in the input, tag
        /// included; the sample list holds tagged sample names in multiplex mode.
        /// </summary>
        private List<String> illegalAssayNameList;
        private List<String> inputFileAssayNameList;
        private List<String> inputFileSampleNameList;

        /// <summary>
        /// Set when a data row is dropped as an empty or blank assay or sample.
        /// </summary>
        private bool emptyAssayNameExists = false;
        private bool emptySampleNameExists = false;
        private MoreSamplesRuleProcessor moreSamplesRuleProcessor = null;

        /// <summary>
        /// Set by WriteTables when the control processor produced no interpretations;
        /// ValidatePlateQC then groups no controls.
        /// </summary>
        private bool noControls = false;
        #endregion Member variables.

        /// <summary>
        /// Constructor method.
        /// </summary>
        public CommandLineProcessor()
        {
            // Stores the linker time stamp of the running executable as text, read from the
            // assembly file on disk.
            buildNumber = GetLinkerTimestampUtc(Assembly.GetExecutingAssembly()).ToString();
            // Replaces the list-separator default set in the field initialiser.
            delimiter = this.GetBioMarkCSVDelimitor();
        }


        /// <summary>  
        /// Retrieves the linker timestamp.  
        /// </summary>  
        /// <param name="assembly">The assembly.</param>  
        private static DateTime GetLinkerTimestampUtc(Assembly assembly)
        {
            // Reads the time stamp from the file the assembly was loaded from.
            string filePath = assembly.Location;
            return GetLinkerTimestampUtc(filePath);
        }

        /// <summary>  
        /// Retrieves the linker timestamp.  
        /// </summary>  
        /// <param name="filePath">The file path.</param>  
        private static DateTime GetLinkerTimestampUtc(string filePath)
        {
            // Only the first 2048 bytes are read, so both header offsets used below must fall
            // inside them.
            byte[] buffer = new byte[2048];
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Read(buffer, 0, buffer.Length);
            }

            // In the PE file format, offset 60 of the DOS header holds the file offset of the PE
            // header, and eight bytes past its start lies the COFF time stamp, counted in seconds
            // since the Unix epoch.
            int i = BitConverter.ToInt32(buffer, 60);
            int secondsSince1970 = BitConverter.ToInt32(buffer, i + 8);

            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(secondsSince1970);
            return dt;
        }

        /// <summary>
        /// Picks the CSV field separator from how the current culture writes decimals.
        /// 1.000000000001e+11 prints as 100000000000.1 with a '.' decimal point, which gives ','. A
        /// culture with a ',' decimal point prints 100000000000,1, which gives ';'. Either way,
        /// decimal numbers written with the current culture do not contain the field separator.
        /// </summary>
        private char GetBioMarkCSVDelimitor()
        {
            char result = ',';
            double value = 1.000000000001e+11;
            string strValue = value.ToString();
            if (strValue.Contains(","))
                result = ';';
            else
                result = ',';

            return result;
        }


        /// <summary>
        /// Initializes the command line. Clear flags.
        /// </summary>
        public bool InitializeCommandLine(string[] args, out string message)
        {
            bool res = true;
            message = string.Empty;
            // Must run before ProcessCommand, which reads options and file names from this parsed
            // object rather than from its own args parameter.
            this.arguments = new CommandLineArguments(args);

            if (res)
            {
                // Any positional argument means file mode, where the file names are checked;
                // otherwise at least one recognised option must be present.
                if (arguments.HasPositionArguments)
                    res = ValidatePositionArguments(ref message);
                else
                    res = ValidateOptionArguments(ref message);
            }

            return res;
        }

        /// <summary>
        /// Returns true when any of the five recognised options has a non-empty value. szMessage is
        /// left unchanged, so a false result reaches the caller with an empty message.
        /// </summary>
        private bool ValidateOptionArguments(ref string szMessage)
        {
            if (!string.IsNullOrEmpty(arguments["nvb"]) ||
                !string.IsNullOrEmpty(arguments["re"]) ||
                !string.IsNullOrEmpty(arguments["panel"]) ||
                !string.IsNullOrEmpty(arguments["ct"]) ||
                !string.IsNullOrEmpty(arguments["?"]))
            {
                return true;
            }

            return false; // at least one of the parameters must be set
        }

        /// <summary>
        /// Accepts one or two file names: $0 is the input and $1 the optional output. The directory
        /// part and the file part of each name are checked, and only the input must already exist.
        /// The first failure sets message, prints it and ends the loop.
        /// </summary>
        private bool ValidatePositionArguments(ref string message)
        {
            int count = arguments.NumberOfPositionArguments;
            if (arguments["re"] == "true")
                reportError = true; // The reporting is for other flags. Should be set regardless the file error checking
            if (arguments["ct"] == "true")
                reportCt = true;
            
            bool res = true;

            // Three or more file arguments fall to the else branch and are rejected.
            if (count < 3 && count > 0) // export all files from specified user
            {
                for (int i = 0; i < count; i++) // validate all file names
                {
                    string filename = arguments.PositionArguments("$" + i.ToString());

                    // An empty directory part, as for a bare file name, skips the directory check.
                    string directoryName = Path.GetDirectoryName(filename);
                    if (res && !String.IsNullOrEmpty(directoryName) && !IsValidDirectoryName(directoryName))
                    {
                        message = directoryName + " is not a valid directory name.\n";
                        System.Console.WriteLine(message);
                        if (this.reportError)
                            System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        res = false;
                        break;
                    }

                    string file = Path.GetFileName(filename);
                    string filextension = Path.GetExtension(file);
                    if (res && !string.IsNullOrEmpty(file))
                    {
                        // IsValidFilename checks a sanitized filename
                        if (!this.IsValidFilename(file))
                        {
                            message = file + " is not a valid file name.\n";
                            System.Console.WriteLine(message);
                            if (this.reportError)
                                System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            res = false;
                            break;
                        }
                    }

                    //Verify the input file exists.
                    if (res)
                    {
                        // Only the input ($0) must exist; the output file is created later by
                        // ExportOutputCSVFile.
                        if ((i == 0) && !File.Exists(filename))
                        {
                            message += "The specified input csv file: " + filename + " does not exist.\n";
                            System.Console.WriteLine("The specified input csv file: " + filename + " does not exist.");
                            if (this.reportError)
                                System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            res = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                message = "The file name arguments are not correct.";
                System.Console.WriteLine(message);
                if (this.reportError)
                    System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Rejects names of 260 characters or more, names holding invalid characters, '?', '*' or
        /// ':', and reserved device names. COM or LPT plus a digit is rejected only when the base
        /// name is exactly four characters long: COM1.csv gives base COM1 and fails, while
        /// COM10.csv gives COM10, whose length of 5 leaves afterDosDevice as '\0', so it passes.
        /// </summary>
        private bool IsValidFilename(string filename)
        {
            int maxFileNameLength = 260;
            if (string.IsNullOrEmpty(filename) || filename.Length >= maxFileNameLength)
                return false;

            if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            if (filename.IndexOf('?') >= 0 || filename.IndexOf('*') >= 0 || filename.IndexOf(':') >= 0)
                return false;

            // "File name must be valid DOS file names on all systems"
            string sanitizedFileName = Path.GetFileNameWithoutExtension(filename);
            if (sanitizedFileName != null)
                sanitizedFileName = sanitizedFileName.ToUpperInvariant();

            if (sanitizedFileName == "CON" || sanitizedFileName == "PRN" || sanitizedFileName == "AUX" ||
                sanitizedFileName == "NUL")
                return false;

            bool OnDosDevice = sanitizedFileName.StartsWith("COM") || sanitizedFileName.StartsWith("LPT");
            // Index 3 is read only when the base name has exactly four characters, which keeps the
            // lookup inside the string.
            char afterDosDevice = (sanitizedFileName.Length == (3 + 1)) ? sanitizedFileName[3] : '\0';
            bool afterDosDeviceIsDigit = char.IsDigit(afterDosDevice);
            if (OnDosDevice && afterDosDeviceIsDigit)
                return false;

            return true;
        }

        /// <summary>
        /// Checks the directory part of a path: fewer than 260 characters, no invalid path
        /// characters or wildcards, at most a leading drive-letter colon, and at least one
        /// separator. C:\data passes and C:\a:b fails the pattern. A one-level relative part such
        /// as out, taken from out\report.csv, has no separator and fails.
        /// </summary>
        private bool IsValidDirectoryName(string directoryName)
        {
            int maxPathLength = 260;
            if (string.IsNullOrEmpty(directoryName) || directoryName.Length >= maxPathLength)
                return false;

            // check for invalid path chars
            if (directoryName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }

            if (directoryName.IndexOf('?') >= 0 || directoryName.IndexOf('*') >= 0)
            {
                return false;
            }

            // Check that it contains a \ or / so the user will know it probably is in rootLess form.
            string quotedRoot = @"^([a-zA-Z]:)?[^:]+$";
            // The pattern accepts an optional drive letter with its colon, followed by one or more
            // characters, none of which is a colon.
            if (!Regex.IsMatch(directoryName, quotedRoot))
            {
                return false;
            }

            if (directoryName.IndexOfAny(new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar }) == -1)
            {
                return false;
            }

            if (directoryName.Trim(new char[] { ' ' }).Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function processes the command line arguments.
        /// </summary>
        /// <returns>bool type.</returns>
        public bool ProcessCommand(string[] args, out string message)
        {
            // Runs the file pipeline in a fixed order: locate the rule file, read it, read and
            // validate the input, demultiplex when multiplexed, apply the rules, then export. A
            // failed input read skips the rules but still exports, so the report carries the
            // header block and the recorded error; the return value is then the export's result.
            bool result = true;
            message = string.Empty;

            string inputFilename = string.Empty;
            string outputFilename = string.Empty;

            // -panel names the rule file; CheckRuleFile uses only its base name.
            if (!string.IsNullOrEmpty(arguments["panel"]))
                ruleFile = arguments["panel"];

            if (arguments.HasPositionArguments)
            {
                inputFilename = arguments.PositionArguments("$0");
                outputFilename = arguments.PositionArguments("$1");

                // Without an output name the report overwrites the input file, which has been read
                // and closed by the time the export runs.
                if(string.IsNullOrEmpty(outputFilename))
                    outputFilename = inputFilename;

                if (arguments["re"] == "true")
                    reportError = true;

                if (arguments["ct"] == "true")
                    reportCt = true;
                
                result = CheckRuleFile(ref message);
                if (!result)
                    return false;

                if (result)
                {
                    // ReadRuleFile runs outside the try below, so its exceptions are not turned
                    // into the input-file message.
                    ReadRuleFile();
                    try
                    {
                        result = ReadInputCSVFile(inputFilename);
                        // Demultiplexing needs the tagged name lists and the Ct data gathered by
                        // ReadInputCSVFile.
                        if (result && this.IsMoreSamples())
                            result = this.MoreSampleDemultiplexing();
                    }
                    catch (Exception)
                    {
                        // Any exception while reading or demultiplexing, such as a header line too
                        // short for its cells or a repeated sample inlet in the plate section,
                        // ends processing here without writing a report.
                        message = "The input file is incorrect.";
                        System.Console.WriteLine(message);
                        if (this.reportError)
                            System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    // Rules run only on valid input; the export happens either way.
                    if (result)
                        ApplyRules();
                }

                result = ExportOutputCSVFile(outputFilename, ref message);
            }
            else
            {
                // -nvb takes priority over -?. -panel, -re or -ct given alone pass
                // InitializeCommandLine but end at the syntax error here.
                if (!string.IsNullOrEmpty(arguments["nvb"]))
                {
                    ShowBuildVersionNumbers();
                }
                else if (!string.IsNullOrEmpty(arguments["?"]))
                {
                    ShowHelp();
                }
                else
                {
                    ShowSyntaxError();
                }
            }

            return result;
        }

        private bool CheckRuleFile(ref string message)
        {
            bool result = true;

            string ruleFileNameWithoutExt = Path.GetFileNameWithoutExtension(ruleFile);
            string commandPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The folder path is built with a literal backslash and then combined with the file
            // name. For an executable in C:\app and -panel Resp.csx, this tries
            // C:\app\Rules\Resp.csv before C:\app\Rules\Resp.csx.
            string tmpFilename = Path.Combine(commandPath + "\\Rules", ruleFileNameWithoutExt + ".csv");
            if (File.Exists(tmpFilename))
            {
                ruleFile = tmpFilename;
            }
            else
            {
                tmpFilename = Path.Combine(commandPath + "\\Rules", ruleFileNameWithoutExt + ".csx");
                if (File.Exists(tmpFilename))
                {
                    ruleFile = tmpFilename;
                }
                else
                {
                    message = "The interpretive rule file does not exist.\n";
                    System.Console.WriteLine(message);
                    if (this.reportError)
                        System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    result = false;
                }
            }

            return result;
        }

        private void ReadRuleFile()
        {
            // Read rule file and populate interpretative assays, CT threshold and rules.
            using (StreamReader streamReader = GetRuleFileStreamReader())
            {
                // No rewind happens between RuleHeaders, InterpretiveAssays and
                // ReadRuleParameters, so each starts wherever the previous one left the reader.
                this.ruleHeaders = new RuleHeaders(streamReader);

                this.interpretiveAssays = new InterpretiveAssays(streamReader);

                ReadRuleParameters(streamReader);
                // The control processor and each general processor are given the reader from the
                // start of the file, so it is rewound first.
                Rewind(streamReader);

                this.controlRuleProcessor = new ControlRuleProcessor(interpretiveAssays, streamReader)
                {
                    PositiveRule = ruleHeaders.PositiveRule,
                    NegativeRule = ruleHeaders.NegativeRule
                };
                ReadGeneralRules(streamReader);

                // Runs last because it links formulas to processors that must all exist by then.
                SetSelectedRuleProcessors();
            }
        }

        /// <summary>
        /// Reads the rows after a "Rule Parameters[:type]" line until the first row with an empty
        /// first cell. Rows with fewer than four cells are skipped. The rule file is comma-separated,
        /// so the threshold is parsed with a '.' decimal point whatever the current culture.
        /// </summary>
        private void ReadRuleParameters(StreamReader streamReader)
        {
            string line;
            bool nextLineIsParameters = false;
            string[] parts;
            string[] subparts;
            while (((line = streamReader.ReadLine()) != null))// read each line
            {
                // The rule file is always split on commas, whatever delimiter the culture chose
                // for the input and the report.
                parts = line.Split(new char[] { ',' });

                if (parts[0].StartsWith("Rule Parameters"))
                //start to read the parameters
                {
                    // For 'Rule Parameters:Delta Ct' the type name becomes 'Delta Ct'; with no
                    // colon the earlier type name is kept.
                    subparts = parts[0].Split(new char[] { ':' });
                    if (subparts.Length > 1)
                        this.parametersTypeName = subparts[1];
                    nextLineIsParameters = true;
                }
                else if (nextLineIsParameters)
                {
                    // An empty first cell ends the block; without such a row the loop reads on to
                    // the end of the file.
                    if (string.IsNullOrEmpty(parts[0]))
                    {
                        nextLineIsParameters = false;
                        break;
                    }

                    if (parts.Length >= 4)
                    {
                        DeltaCtThresholdParameters rule = new DeltaCtThresholdParameters();
                        rule.RuleName = parts[0];
                        rule.ExportColumnName = parts[1];
                        rule.VariableName = parts[2];
                        // A row 'R1,dCt Col,x1,2.5' adds a threshold of 2.5; a value that is not a
                        // number throws FormatException, which escapes ReadRuleFile.
                        rule.DeltaCtThresholdValue = double.Parse(parts[3], CultureInfo.InvariantCulture);
                        dCtThrsholdRuleParameters.Add(rule);

                    }
                }
            }
        }

        /// <summary>
        /// Creates one general processor per interpretation key, each given a rewound reader over
        /// the whole rule file. In multiplex mode only the first key gets a processor, a
        /// MoreSamplesRuleProcessor. Dictionary.Add throws if the same key is found twice.
        /// </summary>
        private void ReadGeneralRules(StreamReader streamReader)
        {
            List<String> keys = this.ReadRuleKeys(streamReader);

            // Replaces any earlier set of processors.
            ruleProcessors = new Dictionary<string, IRuleProcessor>();
            if (this.IsMoreSamples())
            {
                string interpretation = keys[0];
                Rewind(streamReader);
                IRuleProcessor processor = new MoreSamplesRuleProcessor(interpretiveAssays, controlRuleProcessor, streamReader, interpretation)
                {
                    PositiveRule = ruleHeaders.PositiveRule,
                    NegativeRule = ruleHeaders.NegativeRule
                };
                ruleProcessors.Add(interpretation, processor);
            }
            else
            {
                foreach (string key in keys)
                {
                    Rewind(streamReader);
                    IRuleProcessor processor = new RuleProcessor(interpretiveAssays, controlRuleProcessor, streamReader, key, this.dCtThrsholdRuleParameters)
                    {
                        PositiveRule = ruleHeaders.PositiveRule,
                        NegativeRule = ruleHeaders.NegativeRule
                    };
                    ruleProcessors.Add(key, processor);
                }
            }
        }

        /// <summary>
        /// Find all keys whose value is the last column.
        /// </summary>
        /// <param name="streamReader"></param>
        /// <returns></returns>
        private List<string> ReadRuleKeys(StreamReader streamReader)
        {
            List<string> keys = new List<string>();
            Rewind(streamReader);
            Regex regex = new Regex("Interpretation$");
            int count = 0;
            string line;

            while (((line = streamReader.ReadLine()) != null))// read each line
            {
                // Rows 0 to 14 are passed over whatever they hold.
                int HEADER_ROW_COUNT = 15; // there are 15 rows of headers

                if (count < HEADER_ROW_COUNT)// First few rows are global not formulae
                {
                    count++;
                    continue;
                }

                string[] parts = line.Split(new char[] { ',' });
                int length = parts.Length;
                for (int i = 0; i < length; ++i)
                {
                    Match match = regex.Match(parts[i]);
                    // A cell qualifies when it is the last cell or the next cell is empty, and the
                    // first qualifying cell ending in Interpretation becomes the key, so a row
                    // gives at most one key. For 'a,b,Flu Interpretation,,' the cell at index 2 is
                    // followed by an empty cell and becomes 'Flu Interpretation'. A qualifying
                    // cell that does not match is passed over and the scan goes on.
                    if (i == length - 1 || (i + 1 < length && string.IsNullOrEmpty(parts[i + 1])))
                    {
                        if (match.Success)
                        {
                            keys.Add(parts[i]);
                            break;
                        }
                    }
                }
                count++;
            }

            return keys;
        }

        /// <summary>
        /// A .csv rule file is read as it is; any other extension, .csx after CheckRuleFile, is
        /// decoded to text by Cipher first. Encoding.ASCII turns each non-ASCII character into '?'.
        /// Both the FileStream and the MemoryStream can seek, which Rewind needs.
        /// </summary>
        private StreamReader GetRuleFileStreamReader()
        {
            StreamReader streamReader;
            if (Path.GetExtension(ruleFile).ToLower() == ".csv")
                streamReader = new StreamReader(ruleFile);
            else
            {
                string decodedText = Cipher.ReadEncodedFile(ruleFile, Cipher.Scheme.BiomarkScheme);
                byte[] bytes = Encoding.ASCII.GetBytes(decodedText);
                MemoryStream memoryStream = new MemoryStream(bytes);
                streamReader = new StreamReader(memoryStream);
            }

            return streamReader;
        }

        private void Rewind(StreamReader streamReader)
        {
            // Both steps are needed: seeking the base stream alone would leave the reader's
            // buffered characters from the old position to be read next.
            streamReader.DiscardBufferedData();
            streamReader.BaseStream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Links each formula's ResultSelector to the processor whose result it uses. Control
        /// formulas are matched against the processor key itself. General-rule formulas are matched
        /// against the key with Interpretation replaced by Rule, so a selector 'Flu Rule' matches
        /// the key 'Flu Interpretation'. The first match in dictionary order wins, and a formula
        /// with no match adds nothing, so the linked array can be shorter than the formula list.
        /// </summary>
        private void SetSelectedRuleProcessors()
        {
            if (controlRuleProcessor.Formulae != null && controlRuleProcessor.Formulae.Length > 0)
            {
                List<IRuleProcessor> list = new List<IRuleProcessor>();
                foreach (Formula formula in controlRuleProcessor.Formulae)
                {
                    string resultSelector = formula.ResultSelector;

                    foreach (var kp in ruleProcessors)
                    {
                        if (kp.Key.Contains(resultSelector))
                        {
                            list.Add(kp.Value);
                            break;
                        }
                    }
                }

                controlRuleProcessor.GeneralRuleProcessors = list.ToArray();
            }

            // There is no resultant value for a rule
            foreach (var kp in ruleProcessors)
            {
                RuleProcessor processor = kp.Value as RuleProcessor;
                if (processor.Formulae != null && processor.Formulae.Length > 0)
                {
                    List<IRuleProcessor> list = new List<IRuleProcessor>();
                    foreach (Formula formula in processor.Formulae)
                    {
                        string resultSelector = formula.ResultSelector;
                        foreach (var kpair in ruleProcessors)
                        {
                            string key = kpair.Key;
                            key = key.Replace("Interpretation", "Rule");
                            if (key.Contains(resultSelector))
                            {
                                list.Add(kpair.Value);
                                break;
                            }
                        }
                    }

                    processor.GeneralRuleProcessors = list.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the results export in one pass, and the first line must start with 'Chip Run
        /// Info'. Lines up to the first one with an empty first cell are header lines checked by
        /// ProcessHeaders. The row starting ID,Name,Type,rConc opens the data section, and the row
        /// starting Sample Inlet,Plate Name,Plate Barcode,Plate Position closes it and opens the
        /// plate mapping section. The assay names found are then checked against the rule file.
        /// </summary>
        private bool ReadInputCSVFile(string inputFilename)
        {
            // Processors keep per-inlet data between calls, so they are emptied before new rows
            // arrive; the processors must already exist.
            ClearCtsAndCallsBySampleInletKey();

            illegalAssayNameList = new List<String>();
            inputFileAssayNameList = new List<String>();
            inputFileSampleNameList = new List<String>();

            using (StreamReader streamReader = new StreamReader(inputFilename))
            {
                bool valid = true;
                int indexDataHeader = -1;
                int indexSampleInletPlate = -1;

                string line;
                int count = 0;

                while ((line = streamReader.ReadLine()) != null) // read each line
                {
                    // Find the import header section to start processing data
                    if (count == 0 && !line.StartsWith("Chip Run Info"))
                    {
                        this.inputFileDataError = "The input file is incorrect.";
                        System.Console.WriteLine(this.inputFileDataError);
                        if (this.reportError)
                            System.Windows.Forms.MessageBox.Show(this.inputFileDataError, softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    // Split with the culture-chosen delimiter, the same one the report uses.
                    string[] fields = line.Split(new char[] { delimiter });
                    bool blankLine = false;
                    if (fields.Length < 1 || string.IsNullOrEmpty(fields[0]))
                        blankLine = true;

                    // valid turns false at the first line with an empty first cell and never turns
                    // back, so header checks stop there.
                    if (valid && blankLine)
                        valid = false;

                    if (fields.Length > 4 && fields[0] == "ID" && fields[1] == "Name" && fields[2] == "Type" && fields[3] == "rConc")
                    {
                        // Data rows start on the line after this header row; count is the
                        // zero-based line index.
                        indexDataHeader = count + 1;
                    }

                    if (fields.Length >= 4 && fields[0] == "Sample Inlet" && fields[1] == "Plate Name" && fields[2] == "Plate Barcode" && fields[3] == "Plate Position")
                    {
                        // Closing the data section here keeps the mapping header and its rows from
                        // being read as data.
                        indexDataHeader = -1;
                        indexSampleInletPlate = count + 1;
                    }

                    if (valid)
                    {
                        bool status = ProcessHeaders(fields, count);
                        if (!status)
                            return false;
                    }

                    // fields.Length > 1 keeps empty lines inside the sections from being
                    // processed.
                    if (fields.Length > 1 && indexDataHeader != -1 && count >= indexDataHeader)//skip ahead to the data section
                    {
                        ProcessDataRows(fields);
                    }

                    if (fields.Length > 1 && indexSampleInletPlate != -1 && count >= indexSampleInletPlate)//skip ahead to the data section
                    {
                        ProcessSampleInletToPlateMappingRows(fields);
                    }

                    count++;
                }
            }

            // Returns false when a configured assay is missing or an unknown assay name appears;
            // the error text stays in inputFileDataError for the report.
            return CheckAssaysConsistency();
        }

        private bool ProcessHeaders(string[] fields, int count)
        {
            if (count == 0)
            {
              //  ID: IFC-110275-P - 03201003
                IFC_barcode = fields[2];
              //  Date / Time : 10 / 1 / 2015 7:30:39 PM
                BiomarkScanDateTime = fields[7];
              // C: \BioMark HD\BM-C19I-0011 V1.0.2.5
                BiomarkSystemID = fields[9];
            }
            else if (count == 1)
            {
                RealTimePCRAnalysisSoftwareVersion = fields[1];
                // ruleHeaders must already exist, so ReadRuleFile has to run before the input is
                // read.
                this.ruleHeaders.RealTimeAnalysisVersion = RealTimePCRAnalysisSoftwareVersion;

                // Splitting on '.' and ' ' turns '4.7.1 build 12' into 4, 7, 1, build, 12; only
                // the first three parts are converted.
                string[] versionParts = this.ruleHeaders.RealTimeAnalysisVersion.Split(new char[] { '.', ' ' });
                int[] requiredParsedOTMSoftwareVersion = new int[] { 4, 7, 1 };
                int[] parsedOTMSVersion = new int[NUMBER_OF_LEVEL];
                bool stringToInt = true;

                // A part that is not a number, or fewer than three parts (where versionParts[i]
                // throws), sets stringToInt to false, so a two-part version such as '5.0' is
                // rejected as unsupported instead of compared.
                try
                {
                    for (int i = 0; i < NUMBER_OF_LEVEL; i++)
                        parsedOTMSVersion[i] = System.Convert.ToInt32(versionParts[i]);
                }
                catch
                {
                    stringToInt = false;
                }

                if (versionParts.Length < NUMBER_OF_LEVEL || !stringToInt ) // At least three subversions are needed to begin the comparison
                {
                    this.inputFileDataError = this.ruleHeaders.RealTimeAnalysisVersion + " is not supported.\n";
                    string message = this.inputFileDataError;
                    System.Console.WriteLine(message);
                    if (this.reportError)
                        System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // For example, 4.6.9 fails at the second part because 6 < 7, while 4.7.1 and 5.0.0
                // pass.
                if (!this.SubVersionEqualOrGreater(parsedOTMSVersion, requiredParsedOTMSoftwareVersion))
                {
                    this.inputFileDataError = "Real-Time PCR Analysis Software v." + requiredParsedOTMSoftwareVersion[0].ToString() + "." +
                        requiredParsedOTMSoftwareVersion[1].ToString() + "." + requiredParsedOTMSoftwareVersion[2].ToString() + " or later is required.\n";
                    string message = this.inputFileDataError;
                    System.Console.WriteLine(message);
                    if (this.reportError)
                        System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else if (count == 3)
            {
                // Only the Table Results export layout is accepted.
                if (fields[1] != "Table Results")
                {
                    this.inputFileDataError = "Export type " + fields[1] + " is not supported.\n";
                    string message = this.inputFileDataError;
                    System.Console.WriteLine(message);
                    if (this.reportError)
                        System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else if (count == 4)
            {
                QualityThreshold = fields[1];
            }
            else if (count == 5)
            {
                BaselineCorrectionMethod = fields[1];
            }
            else if (count == 6)
            {
                CtThresholdMethod = fields[1];
            }

            return true;
        }

        /// <summary>
        /// Compares component by component from level onward and stops at the first difference.
        /// [4,8,0] against [4,7,1] is decided true at level 1 because 8 &gt; 7, and equal arrays
        /// reach the last level and return true. Both arrays need NUMBER_OF_LEVEL entries.
        /// </summary>
        private bool SubVersionEqualOrGreater(int[] version, int[] requiredVersion, int level = 0)
        {
            if (version[level] > requiredVersion[level])
            {
                return true;
            }
            else if (version[level] == requiredVersion[level])
            {
                if (level == NUMBER_OF_LEVEL - 1)
                {
                    return true;
                }
                else
                {
                    level++;
                    return this.SubVersionEqualOrGreater(version, requiredVersion, level);
                }
            }
            else
            {
                return false;
            }
        }

        private void ClearCtsAndCallsBySampleInletKey()
        {
            // Covers the control processor and every general processor, so ReadRuleFile must have
            // built them first.
            controlRuleProcessor.ClearCtsAndCallsBySampleInletKey();

            foreach (var kp in ruleProcessors)
                kp.Value.ClearCtsAndCallsBySampleInletKey();
        }

        /// <summary>
        /// Reads cells 1, 2, 4 and 5 as sample name, sample type, assay name and assay type. Rows
        /// naming the empty assay, an Empty sample or a Blank type are flagged and dropped. Other
        /// rows update the assay name lists and are passed whole to the control processor and to
        /// every general processor.
        /// </summary>
        private void ProcessDataRows(string[] fields)
        {
            // process Sample or Assay name
            string sampleName = fields[1];
            string sampleType = fields[2];
            string assayName = fields[4];
            string assayType = fields[5];

            if (!string.IsNullOrEmpty(assayName) && IsEmptyOrBlankAssay(assayName, assayType) ||
                !string.IsNullOrEmpty(sampleName) && IsEmptyOrBlankSample(sampleName, sampleType)) // Must skip this row
            {
                if (!string.IsNullOrEmpty(assayName) && IsEmptyOrBlankAssay(assayName, assayType))
                    this.emptyAssayNameExists = true;
                if (!string.IsNullOrEmpty(sampleName) && IsEmptyOrBlankSample(sampleName, sampleType))
                    this.emptySampleNameExists = true;
            }
            else
            {
                // In multiplex mode names carry a tag such as FluA<2>. The checks below use the
                // untagged part, while the lists keep the tagged name for
                // MoreSamplesRuleProcessor.Validate.
                if (IsMoreSamples())
                {
                    string assayNameWithoutTag = GetNameWithoutTag(assayName);
                    string sampleNameWithoutTag = GetNameWithoutTag(sampleName);

                    // A name without a tag gives an empty untagged part and skips these checks,
                    // but the row still reaches the processors.
                    if (!string.IsNullOrEmpty(assayNameWithoutTag) && IsEmptyOrBlankAssay(assayNameWithoutTag) ||
                        !string.IsNullOrEmpty(sampleNameWithoutTag) && IsEmptyOrBlankSample(sampleNameWithoutTag)) // Must skip this row
                    {
                        if (!string.IsNullOrEmpty(assayNameWithoutTag) && IsEmptyOrBlankAssay(assayNameWithoutTag))
                            this.emptyAssayNameExists = true;
                        if (!string.IsNullOrEmpty(sampleNameWithoutTag) && IsEmptyOrBlankSample(sampleNameWithoutTag))
                            this.emptySampleNameExists = true;
                        return;
                    }

                    // process the sample and assay names with incompatible characters
                    if (!string.IsNullOrEmpty(assayNameWithoutTag))
                    {
                        if (!this.interpretiveAssays.Contains(assayNameWithoutTag))
                        {
                            // Unknown assays are recorded once each and reported by
                            // CheckAssaysConsistency.
                            if (!this.illegalAssayNameList.Contains(assayNameWithoutTag))
                                this.illegalAssayNameList.Add(assayNameWithoutTag);
                        }
                        else
                        {
                            if (!this.inputFileAssayNameList.Contains(assayName))
                                this.inputFileAssayNameList.Add(assayName);
                        }
                    }

                    if (!string.IsNullOrEmpty(sampleNameWithoutTag))
                    {
                        if (!this.inputFileSampleNameList.Contains(sampleName))
                            this.inputFileSampleNameList.Add(sampleName);
                    }
                }
                else // No sample-assay naming convention on input names
                {
                    if (!string.IsNullOrEmpty(assayName))
                    {
                        if (!this.interpretiveAssays.Contains(assayName))
                        {
                            if (!this.illegalAssayNameList.Contains(assayName))
                                this.illegalAssayNameList.Add(assayName);
                        }
                        else
                        {
                            if (!this.inputFileAssayNameList.Contains(assayName))
                                this.inputFileAssayNameList.Add(assayName);
                        }
                    }
                }

                // Every kept row reaches the control processor and then each general processor, as
                // the same field array.
                controlRuleProcessor.SetCtsAndCallsBySampleInletKey(fields);

                foreach (var kp in ruleProcessors)
                    kp.Value.SetCtsAndCallsBySampleInletKey(fields);
            }
        }

        private bool IsEmptyOrBlankAssay(string assayName, string assayType = null)
        {
            // True when the name equals the rule file's empty-assay name or the type is Blank; the
            // type is left out for the tag-stripped checks.
            return assayName == this.ruleHeaders.EmptyAssayName || ((!string.IsNullOrEmpty(assayType) && assayType == "Blank"));
        }

        private bool IsEmptyOrBlankSample(string sampleName, string sampleType = null)
        {
            // Samples use the fixed name Empty rather than a rule-file setting.
            return (sampleName == "Empty" || (!string.IsNullOrEmpty(sampleType) && sampleType == "Blank"));
        }

        /// <summary>
        /// Returns the text before the first '&lt;' when a '&gt;' appears more than one character
        /// after it, and an empty string otherwise. FluA&lt;2&gt; gives FluA, while FluA&lt;&gt;,
        /// FluA and a '&gt;' placed before the '&lt;' all give an empty string.
        /// </summary>
        private string GetNameWithoutTag(string name)
        {
            int first = name.IndexOf("<");
            int second = name.IndexOf(">");
            if (first != -1 && second != -1 && (second - first) > 1)
            {
                return name.Substring(0, first);
            }
            else
            {
                return string.Empty;
            }
        }

        private bool IsMoreSamples()
        {
            // Multiplex mode comes from the rule file header.
            if (this.ruleHeaders != null && this.ruleHeaders.Multiplex)
                return true;

            return false;
        }

        // Each specified assay must be found in input file
        private bool CheckAssaysConsistency()
        {
            // Output assay list in file order
            List<string> filteredAssayNameList = null;
            // Tagged names are reduced to their untagged form and deduplicated, so FluA<1> and
            // FluA<2> count once as FluA.
            if (IsMoreSamples())
            {
                filteredAssayNameList = new List<string>();
                foreach (var name in this.inputFileAssayNameList)
                {
                    var tmpName = GetNameWithoutTag(name);
                    if (!filteredAssayNameList.Contains(tmpName))
                        filteredAssayNameList.Add(tmpName);
                }
            }
            else
                filteredAssayNameList = this.inputFileAssayNameList.ToList();

            // Only names the rule file knows were collected, so a count that differs from the
            // configured count points to assays that never appeared. Each missing name is appended
            // with a trailing comma.
            if (filteredAssayNameList.Count != this.interpretiveAssays.Count)
            {
                this.inputFileDataError = "The input data file doesn't contain the following interpretive assays,";
                for (int i = 0; i < this.interpretiveAssays.Count; i++)
                {
                    if (!filteredAssayNameList.Contains(this.interpretiveAssays[i].Name))
                        this.inputFileDataError += this.interpretiveAssays[i].Name + ",";
                }
                System.Console.WriteLine(this.inputFileDataError);
                if (this.reportError)
                    System.Windows.Forms.MessageBox.Show(this.inputFileDataError, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else if (this.illegalAssayNameList.Count > 0)
            {
                this.inputFileDataError = "The input data file contains incompatible assay names,";
                foreach (string name in illegalAssayNameList)
                    this.inputFileDataError += name + ",";
                System.Console.WriteLine(this.inputFileDataError);
                if (this.reportError)
                    System.Windows.Forms.MessageBox.Show(this.inputFileDataError, this.ruleHeaders.OutputFormat, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        private void ProcessSampleInletToPlateMappingRows(string[] fields)
        {
            // Rows with fewer than four cells are ignored. Each kept row maps its inlet to plate
            // name, barcode and position, and Dictionary.Add throws on a repeated inlet.
            if (fields.Length < 4)
                return;
            // process Sample or Assay name
            string sampleInlet = fields[0];
            string plateName = fields[1];
            string plateBarcode = fields[2];
            string platePosition = fields[3];

            this.sampleInletToPlateMapping.Add(sampleInlet, (plateName, plateBarcode, platePosition));
        }
        #region MoreSamples Demultiplexing
        private bool MoreSampleDemultiplexing()
        {
            // ElementAt(0) relies on the single processor that ReadGeneralRules creates in
            // multiplex mode.
            this.moreSamplesRuleProcessor = this.ruleProcessors.ElementAt(0).Value as MoreSamplesRuleProcessor;
            // Validation uses the tagged names, and a failure copies the processor's error into
            // inputFileDataError so that the report shows it.
            bool valid = this.moreSamplesRuleProcessor.Validate(this.inputFileAssayNameList, this.inputFileSampleNameList);
            if (!valid)
                this.inputFileDataError = this.moreSamplesRuleProcessor.LastError;

            if (valid)
                valid = this.moreSamplesRuleProcessor.DemultiplexingTags();

            if (valid && this.moreSamplesRuleProcessor != null)
            {
                // The minimum Ct gaps are computed from the configured assays and the multiplex
                // processor's per-inlet Ct data, then handed back to that processor.
                OptimalMinimumCtGapAlgorithm minimalCalculator =
                    new OptimalMinimumCtGapAlgorithm(this.interpretiveAssays, this.moreSamplesRuleProcessor.CtsAndCallsBySampleInletKey);
                minimalCalculator.Run();
                this.moreSamplesRuleProcessor.MinimumCtGaps = minimalCalculator.MinimumCtGaps;
            }

            return valid;
        }
        #endregion // MoreSamples Demultiplexing

        private void ApplyRules()
        {
            // First() is a MoreSamplesRuleProcessor only in multiplex mode; otherwise the as-cast
            // gives null and the control processor applies its own rule. Controls are evaluated
            // before the general rules, whose processors were constructed with the control
            // processor.
            MoreSamplesRuleProcessor moreSampleRuleProcessor = this.ruleProcessors.First().Value as MoreSamplesRuleProcessor;
            if (moreSampleRuleProcessor != null)
                moreSampleRuleProcessor.ApplyControlRule(this.controlRuleProcessor);
            else
                controlRuleProcessor.ApplyRule();

            foreach (var kp in ruleProcessors)
                kp.Value.ApplyRule();
        }

        /// <summary>
        /// Checks that a given output directory exists, deletes any existing file, and writes the
        /// report. Any exception while writing becomes 'Export failed.' with a false result.
        /// </summary>
        private bool ExportOutputCSVFile(string outputFilename, ref string message)
        {
            bool result = true;

            if (!String.IsNullOrEmpty(outputFilename))
            {
                string directoryName = Path.GetDirectoryName(outputFilename);
                // A bare file name has no directory part and is written to the current directory.
                if (!String.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                {
                    message = "The output directory " + directoryName + " doesn't exist.";
                    System.Console.WriteLine(message);
                    if (this.reportError)
                        System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            System.Console.WriteLine("Exporting report....");

            try
            {
                // An existing report, or the input file itself when no output argument was given,
                // is removed and rewritten.
                if (File.Exists(outputFilename))
                {
                    File.Delete(outputFilename);
                }
                using (StreamWriter streamWriter = new StreamWriter(outputFilename))
                {
                    result = Writer(streamWriter);
                }
            }
            catch (Exception)
            {
                result = false;
            }

            if (result)
            {
                System.Console.WriteLine("Export successful.");
            }
            else
            {
                message = "Export failed.";
                System.Console.WriteLine(message);
                if (this.reportError)
                    System.Windows.Forms.MessageBox.Show(message, this.softwareName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return result;
        }

        private bool Writer(StreamWriter streamWriter)
        {
            // Tables follow only when WriteHeaders reports success, that is, when no Errors
            // section was written.
            bool result = WriteHeaders(streamWriter);
            if (result)
            {
                WriteTables(streamWriter);
            }

            return result;
        }

        /// <summary>
        /// The Rev A and Rev B writers return true when they wrote an Errors section, and this
        /// method turns that into false so that Writer stops after the headers. An output format
        /// naming neither layout writes no header block and returns true.
        /// </summary>
        private bool WriteHeaders(StreamWriter streamWriter)
        {

            if (this.ruleHeaders.OutputFormat.Contains("Rev A"))
            {
                bool result = WriteRevAHeaders(streamWriter);
                if (result)
                    return false;

            }
            else if (this.ruleHeaders.OutputFormat.Contains("Rev B"))
            {
                bool result = WriteRevBHeaders(streamWriter);
                if (result)
                    return false;

            }

            return true;
        }

        /// <summary>
        /// Writes the eleven Rev A header rows, each a label and a value joined by the delimiter.
        /// Rev A holds one maximum positive Ct and one positive count, taken from the first
        /// configured assay. With a recorded input error it adds a blank line, 'Errors' and the
        /// message, and returns true; otherwise it ends the block with a blank line and returns
        /// false.
        /// </summary>
        private bool WriteRevAHeaders(StreamWriter streamWriter)
        {

            bool returnValue = false;

            streamWriter.WriteLine(ExportHeaders.RevAHeaders[0]);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[1] + delimiter + this.IFC_barcode);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[2] + delimiter + this.BiomarkScanDateTime);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[3] + delimiter + this.BiomarkSystemID);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[4] + delimiter + this.RealTimePCRAnalysisSoftwareVersion);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[5] + delimiter + GetSoftwareVersion());

            // F2 formats with the current culture, whose decimal separator differs from the chosen
            // delimiter.
            string value = this.interpretiveAssays[0].MaximumPostiveCt.ToString("F2");
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[6] + delimiter + value);

            value = this.interpretiveAssays[0].NumberOfPositives.ToString();
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[7] + delimiter + value);

            streamWriter.WriteLine(ExportHeaders.RevAHeaders[8] + delimiter + this.QualityThreshold);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[9] + delimiter + this.BaselineCorrectionMethod);
            streamWriter.WriteLine(ExportHeaders.RevAHeaders[10] + delimiter + this.CtThresholdMethod);

            if (!string.IsNullOrEmpty(this.inputFileDataError))
            {
                streamWriter.WriteLine(string.Empty);
                streamWriter.WriteLine("Errors");
                streamWriter.WriteLine(this.inputFileDataError);
                returnValue = true;
                return returnValue;
            }
            else
            {
                streamWriter.WriteLine();
            }
            return returnValue;
        }

        /// <summary>
        /// Writes the Rev B header rows in order: labels 0 to 8 with the run values and software
        /// version, then the per-assay parameter rows (labels 9 to 13), the detection rules (label
        /// 14), and the threshold rows (label 15) when the rule file has any. Error handling and
        /// return value follow WriteRevAHeaders.
        /// </summary>
        private bool WriteRevBHeaders(StreamWriter streamWriter)
        {

            bool returnValue = false;

            streamWriter.WriteLine(ExportHeaders.RevBHeaders[0]);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[1] + delimiter + this.IFC_barcode);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[2] + delimiter + this.BiomarkScanDateTime);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[3] + delimiter + this.BiomarkSystemID);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[4] + delimiter + this.RealTimePCRAnalysisSoftwareVersion);

            streamWriter.WriteLine(ExportHeaders.RevBHeaders[5] + delimiter + this.QualityThreshold);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[6] + delimiter + this.BaselineCorrectionMethod);
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[7] + delimiter + this.CtThresholdMethod);

            streamWriter.WriteLine(ExportHeaders.RevBHeaders[8] + delimiter + (this.GetSoftwareVersion()));
            WriteRevBAssayParameters(streamWriter);

            // The positive rule and then the negative rule, in report wording.
            streamWriter.WriteLine(ExportHeaders.RevBHeaders[14] + delimiter +
                TranslateDetectionRuleForReport(this.ruleHeaders.PositiveRule) + delimiter +
                TranslateDetectionRuleForReport(this.ruleHeaders.NegativeRule));

            if (dCtThrsholdRuleParameters != null && dCtThrsholdRuleParameters.Count > 0)
                WriteRevBRuleParameters(streamWriter);

            if (!string.IsNullOrEmpty(this.inputFileDataError))
            {
                streamWriter.WriteLine(string.Empty);
                streamWriter.WriteLine("Errors");
                streamWriter.WriteLine(this.inputFileDataError);

                returnValue = true;
                return returnValue;
            }
            else
            {
                streamWriter.WriteLine();
            }
            return returnValue;
        }

        /// <summary>
        /// Maps the rule file's Positive and Negative wording to Detected and Not Detected for the
        /// report; any other text is written unchanged.
        /// </summary>
        private string TranslateDetectionRuleForReport(string val)
        {
            string toRport = val;
            if (val == "All Positives")
                toRport = "All Detected";
            else if (val == "All Negatives")
                toRport = "All Not Detected";
            else if (val == "Defined Positives")
                toRport = "Defined Detected";
            else if (val == "Any Negative")
                toRport = "Any Not Detected";

            return toRport;
        }

        /// <summary>
        /// Each row holds a label and one value per configured assay in rule-file order, with no
        /// trailing delimiter; for assays A and B the name row reads label, A, B. The minimum Ct
        /// gap and uncertain zone rows appear only when IsValid finds that the first assay's gap is
        /// not the 999 marker.
        /// </summary>
        private void WriteRevBAssayParameters(StreamWriter streamWriter)
        {
            string result = ExportHeaders.RevBHeaders[9] + delimiter;
            for (int i = 0; i < interpretiveAssays.Count; i++)
            {
                result = result + interpretiveAssays[i].Name;
                if (i != interpretiveAssays.Count - 1)
                    result = result + delimiter;
            }
            streamWriter.WriteLine(result);

            result = ExportHeaders.RevBHeaders[10] + delimiter;
            for (int i = 0; i < interpretiveAssays.Count; i++)
            {
                result = result + interpretiveAssays[i].MaximumPostiveCt.ToString("F2");
                if (i != interpretiveAssays.Count - 1)
                    result = result + delimiter;
            }
            streamWriter.WriteLine(result);

            result = ExportHeaders.RevBHeaders[11] + delimiter;
            for (int i = 0; i < interpretiveAssays.Count; i++)
            {
                result = result + interpretiveAssays[i].NumberOfPositives;
                if (i != interpretiveAssays.Count - 1)
                    result = result + delimiter;
            }
            streamWriter.WriteLine(result);

            if (IsValid(interpretiveAssays[0].MinimumCtGap))
            {
                result = ExportHeaders.RevBHeaders[12] + delimiter;
                for (int i = 0; i < interpretiveAssays.Count; i++)
                {
                    result = result + interpretiveAssays[i].MinimumCtGap.ToString("F2");
                    if (i != interpretiveAssays.Count - 1)
                        result = result + delimiter;
                }
                streamWriter.WriteLine(result);

                result = ExportHeaders.RevBHeaders[13] + delimiter;
                for (int i = 0; i < interpretiveAssays.Count; i++)
                {
                    result = result + interpretiveAssays[i].UncertainZone;
                    if (i != interpretiveAssays.Count - 1)
                        result = result + delimiter;
                }
                streamWriter.WriteLine(result);
            }
        }

        /// <summary>
        /// Writes two rows that line up column by column: the label followed by each threshold's
        /// export column name, then the type name followed by each threshold value. With ',' as
        /// delimiter, type T and thresholds dCt1 = 2.5 and dCt2 = 3 give 'label,dCt1,dCt2' and
        /// 'T,2.5,3'.
        /// </summary>
        private void WriteRevBRuleParameters(StreamWriter streamWriter)
        {

            string headerName = ExportHeaders.RevBHeaders[15] + delimiter;
            for (int i = 0; i < dCtThrsholdRuleParameters.Count; i++)
            {
                string columnName = dCtThrsholdRuleParameters[i].ExportColumnName;
                headerName += columnName;
                if (i != dCtThrsholdRuleParameters.Count - 1)
                    headerName = headerName + delimiter;
            }
            streamWriter.WriteLine(headerName);


            string valuesOfHeaders = this.parametersTypeName + delimiter;
            for (int i = 0; i < dCtThrsholdRuleParameters.Count; i++)
            {
                string thresholdValue = dCtThrsholdRuleParameters[i].DeltaCtThresholdValue.ToString();
                valuesOfHeaders += thresholdValue;
                if (i != dCtThrsholdRuleParameters.Count - 1)
                    valuesOfHeaders = valuesOfHeaders + delimiter;
            }
            streamWriter.WriteLine(valuesOfHeaders);

        }

        private bool IsValid(double ctValue)
        {
            // False only for a value within 1e-12 of 999. A NaN makes the comparison false as
            // well, so NaN also counts as invalid.
            return (Math.Abs(ctValue - INVALID_CT_VALUE) > EPSILON);
        }

        #region DATA

        private void WriteTables(StreamWriter streamWriter)
        {
            // noControls is set here, before ValidatePlateQC reads it.
            if (this.controlRuleProcessor.InterpretationsBySampleInletKey.Count == 0)
                this.noControls = true;
            // The control table, written only for Rev B, also fills the plate QC values that the
            // sample rows read, so it must come first; Rev A reports get only the sample table.
            if (this.ruleHeaders.OutputFormat.Contains("Rev B"))
                WriteControlTable(streamWriter);

            WriteSampleTable(streamWriter);
        }

        #region Controls

        /// <summary>
        /// ValidatePlateQC sets each plate's starting QC value before the rows are written, and the
        /// rows can then lower a plate to Fail. The closing blank line separates the control table
        /// from the sample table.
        /// </summary>
        private void WriteControlTable(StreamWriter streamWriter)
        {
            streamWriter.WriteLine(ExportHeaders.ControlHeader);
            WriteControlTableColumnNames(streamWriter);
            if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
                this.ValidatePlateQC();

            WriteControlInterpretationDataRows(streamWriter);

            streamWriter.WriteLine();
        }

        /// <summary>
        /// Builds the header row to match WriteControlInterpretationDataRows: name and inlet, the
        /// multiplex column when tagged, three plate columns, one column per active assay,
        /// reporting formula headers outside Rev A, then the interpretation column. With -ct it
        /// adds detected-replicate columns and then average-Ct columns, for the active assays
        /// followed by the reference assays.
        /// </summary>
        private void WriteControlTableColumnNames(StreamWriter streamWriter)
        {
            string data = ExportHeaders.ControlColumns[0] + delimiter + ExportHeaders.ControlColumns[1] + delimiter;
            if (this.IsMoreSamples())
                data += ExportHeaders.ControlColumns[2] + delimiter;
            data += ExportHeaders.ControlColumns[3] + delimiter +
                ExportHeaders.ControlColumns[4] + delimiter +
                ExportHeaders.ControlColumns[5] + delimiter;

            // There may be more controls; report only the active ones.
            for (int i = 0; i < this.controlRuleProcessor.ActiveRuleInterpretiveAssays.Count; i++)
            {
                data += controlRuleProcessor.ActiveRuleInterpretiveAssays[i].Name + delimiter;
            }

            if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
            {
                Formula[] formulae = controlRuleProcessor.Formulae;
                if (formulae != null)
                {
                    foreach (Formula formula in formulae)
                    {
                        if (formula.IsReporting)
                        {
                            string columnTitle = formula.ReportColumnHeader;
                            data += columnTitle + delimiter;
                        }
                    }
                }
            }

            data += ExportHeaders.ControlColumns[6];
            if (reportCt)
            {
                data += delimiter;
                int numReferenceRuleAssays = this.controlRuleProcessor.ReferenceRuleActiveInterpretiveAssayNames.Count;
                int numActiveRuleAssays = this.controlRuleProcessor.ActiveRuleInterpretiveAssays.Count;

                for (int i = 0; i < numActiveRuleAssays; i++)
                    data = data + controlRuleProcessor.ActiveRuleInterpretiveAssays[i].Name + " # of Detected Assay Replicates" + delimiter;
                for (int i = 0; i < numReferenceRuleAssays; i++)
                    data = data + this.controlRuleProcessor.ReferenceRuleActiveInterpretiveAssayNames[i] + " # of Detected Assay Replicates" + delimiter;

                for (int i = 0; i < numActiveRuleAssays; i++)
                {
                    data += controlRuleProcessor.ActiveRuleInterpretiveAssays[i].Name + " Average Detected Ct";
                    // A delimiter follows each active average column except the last one when no
                    // reference columns follow; with 2 active assays and 1 reference assay the row
                    // ends 'A Average, B Average, R Average' with no trailing delimiter.
                    if (numReferenceRuleAssays > 0)
                        data += delimiter;
                    else if (i < numActiveRuleAssays - 1)
                        data += delimiter;
                }

                if (numReferenceRuleAssays > 0)
                {
                    for (int i = 0; i < numReferenceRuleAssays; i++)
                    {
                        data += this.controlRuleProcessor.ReferenceRuleActiveInterpretiveAssayNames[i] + " Average Detected Ct";
                        if (i < numReferenceRuleAssays - 1)
                            data += delimiter;
                    }
                }
            }

            streamWriter.WriteLine(data);
        }


        /// <summary>
        /// Groups control names by a plate key made of plate name, $$ and barcode, using only
        /// controls whose inlet is in the plate map. A plate whose names match the expected
        /// ControlNames gets Pass, any other plate gets NA. With PC and NTC expected, plate P1
        /// holding both gets Pass and plate P2 holding only PC gets NA. A plate with no mapped
        /// control gets no entry here.
        /// </summary>
        private void ValidatePlateQC()
        {
            this.plateQCDictionary.Clear();
            Dictionary<string, List<string>> controlsByPlate = new Dictionary<string, List<string>>();
            bool hasSampleInletMapping = this.sampleInletToPlateMapping.Count > 0;

            foreach (var kpControl in this.controlRuleProcessor.InterpretationsBySampleInletKey)
            {
                string key = kpControl.Key;
                (string name, _, _, _, _, _) = kpControl.Value;
                string plateKey = "$$";
                // In multiplex mode the key is cut at '<' to get the plain inlet used by the plate
                // map.
                if (this.IsMoreSamples())
                    key = key.Substring(0, key.IndexOf("<"));

                if (hasSampleInletMapping && !this.noControls)
                {
                    if (this.sampleInletToPlateMapping.ContainsKey(key))
                    {
                        (string plate_name, string plate_barcode, string plate_position) = this.sampleInletToPlateMapping[key];
                        plateKey = plate_name + "$$" + plate_barcode;
                        if (!controlsByPlate.ContainsKey(plateKey))
                        {
                            List<string> names = new List<string>();
                            names.Add(name);
                            controlsByPlate.Add(plateKey, names);
                        }
                        else
                        {
                            List<String> names = controlsByPlate[plateKey];
                            if (!names.Contains(name))
                                names.Add(name);
                        }
                    }
                }
            }

            foreach (var kp in controlsByPlate)
            {
                string key = kp.Key;
                List<String> names = kp.Value;
                bool passed = true;
                // Counts are compared first, and equal counts then need every expected name
                // present, so PC plus an unexpected X does not pass where PC and NTC are expected.
                if (names.Count != controlRuleProcessor.ControlNames.Count)
                {
                    this.SetPlateQCDictionaryValue(key, "NA"); // Set to Not valid if not all expected controls are present
                    passed = false;
                }
                else
                {
                    foreach (var cname in controlRuleProcessor.ControlNames)
                    {
                        if (!names.Contains(cname))
                        {
                            this.SetPlateQCDictionaryValue(key, "NA");// Set to Not valid if not all expected controls are present
                            passed = false;
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    if (passed)
                        this.SetPlateQCDictionaryValue(key, "Pass");
                }
            }
        }


        /// <summary>
        /// Maps a plate key to Pass, Fail or NA. It is cleared and seeded by ValidatePlateQC,
        /// updated by control rows and read by sample rows; rows without a plate mapping share the
        /// key $$.
        /// </summary>
        Dictionary<string, string> plateQCDictionary = new Dictionary<string, string>();

        private void SetPlateQCDictionaryValue(string plateKey, string value)
        {
            // Adds the key or overwrites it, so a later value replaces an earlier one.
            if (!this.plateQCDictionary.ContainsKey(plateKey))
                this.plateQCDictionary.Add(plateKey, value);
            else
                this.plateQCDictionary[plateKey] = value;
        }

        /// <summary>
        /// Writes one row per control inlet key, or None when there are no controls. The cells
        /// follow WriteControlTableColumnNames, and each row also updates plate QC.
        /// </summary>
        private void WriteControlInterpretationDataRows(StreamWriter streamWriter)
        {
            if (controlRuleProcessor.InterpretationsBySampleInletKey.Count < 1)
            {
                streamWriter.WriteLine("None");
            }
            else
            {
                bool hasSampleInletMapping = this.sampleInletToPlateMapping.Count > 0;
                foreach (var kp in controlRuleProcessor.InterpretationsBySampleInletKey)
                {
                    string key = kp.Key;
                    (string name, Sign[] signsPerAssay,
                     string interpretation,
                     double[] averageMeanCt,
                     int[] detectedCounts, object[] formulaResults
                    ) = kp.Value;
                    string data = name + delimiter + key + delimiter;

                    // Without filtering <sampleinlet>, no match could be found.
                    if (this.IsMoreSamples())
                    {
                        // A key A01<3> splits into inlet A01 and multiplex value 3; the plain
                        // inlet is needed to find the plate mapping.
                        int start = key.IndexOf("<");
                        int end = key.IndexOf(">");
                        int length = end - start - 1;
                        string multiplex = key.Substring(start + 1, length);

                        key = key.Substring(0, start);

                        data = name + delimiter + key + delimiter + multiplex + delimiter;
                    }

                    string plateKey = "$$";
                    // NA cells are written when the input has no mapping for this inlet, so that
                    // later columns stay aligned.
                    if (hasSampleInletMapping && this.sampleInletToPlateMapping.ContainsKey(key))
                    {
                        (string plate_name, string plate_barcode, string plate_position) = this.sampleInletToPlateMapping[key];
                        plateKey = plate_name + "$$" + plate_barcode;
                        data += plate_name + delimiter + plate_barcode + delimiter + plate_position + delimiter;
                    }
                    else
                        data += "NA" + delimiter + "NA" + delimiter + "NA" + delimiter;

                    // output assay signs.
                    if (signsPerAssay != null)
                    {
                        // Each sign becomes one cell: + for positive, - for negative, ? for
                        // indeterminate and ! for retest.
                        for (int i = 0; i < signsPerAssay.Length; i++)
                        {
                            if (signsPerAssay[i] == Sign.Positive)
                                data += "+" + delimiter;
                            else if (signsPerAssay[i] == Sign.Negative)
                                data += "-" + delimiter;
                            else if (signsPerAssay[i] == Sign.Indetermined)
                                data += "?" + delimiter;
                            else if (signsPerAssay[i] == Sign.Retest)
                                data += "!" + delimiter;
                        }
                    }
                    else
                    {
                        // Without signs the row still gets one empty cell per active assay, which
                        // keeps the following cells in place.
                        for (int i = controlRuleProcessor.ActiveRuleInterpretiveAssays.Count, j = 0; j < i; j++)
                            data += delimiter;
                    }

                    if (!this.ruleHeaders.OutputFormat.Contains("Rev A") && formulaResults != null && formulaResults.Length > 0)
                    {
                        Formula[] formulae = this.controlRuleProcessor.Formulae;
                        if (formulae == null || formulae.Length < 1)
                        {
                            continue;
                        }

                        // index advances for every formula, reporting or not, so it stays that
                        // formula's position in formulaResults. Only reporting Interpretation
                        // formulas write a cell, cast to string.
                        int index = 0;
                        foreach (var formula in formulae)
                        {
                            if (formula.IsReporting)
                            {
                                if (formula.Operator == "Interpretation" && formulaResults != null && formulaResults.Length > 0)
                                {
                                    string res = (string)formulaResults[index];
                                    data += res + delimiter;
                                }
                            }
                            index++;
                        }

                    }

                    data += interpretation;

                    // Update plate QC value
                    if (this.plateQCDictionary.ContainsKey(plateKey) && this.plateQCDictionary[plateKey] == "NA")
                    {
                        // If any control is missing then data will be not processed.
                    }
                    else
                    {
                        // A plate already marked NA stays NA. Otherwise it starts at Pass when
                        // absent and turns Fail for any control whose interpretation is not
                        // exactly Pass, and later passing controls do not restore it. Controls
                        // without a plate mapping all update the shared $$ entry.
                        if (!this.plateQCDictionary.ContainsKey(plateKey))
                            this.plateQCDictionary.Add(plateKey, "Pass");
                        if (interpretation != "Pass")
                            this.plateQCDictionary[plateKey] = "Fail";
                    }

                    if (reportCt)
                    {
                        data += delimiter;
                        // Each count is followed by a delimiter; then come the average Cts with
                        // two decimals, NaN shown as NA, and no trailing delimiter.
                        for (int i = 0; i < detectedCounts.Length; i++)
                            data += detectedCounts[i].ToString() + delimiter;
                        for (int i = 0; i < averageMeanCt.Length; i++)
                        {
                            data += double.IsNaN(averageMeanCt[i]) ? "NA" : averageMeanCt[i].ToString("F2");
                            if (i < averageMeanCt.Length - 1)
                                data += delimiter;
                        }
                    }
                    streamWriter.WriteLine(data);
                }
            }
        }
        #endregion // Controls

        #region Samples

        private void WriteSampleTable(StreamWriter streamWriter)
        {
            streamWriter.WriteLine(ExportHeaders.SampleHeader);
            WriteSampleTableColumnNames(streamWriter);
            WriteSampleInterpretationDataRows(streamWriter);
        }

        /// <summary>
        /// Header cells match OutputSampleRows: name and inlet, the multiplex column (taken from
        /// the control columns), plate columns outside Rev A, one column per configured assay, and
        /// the reporting formula headers of every general processor in dictionary order. These are
        /// followed by either the single Rev A interpretation column or one column per processor
        /// Name plus the plate QC column.
        /// </summary>
        private void WriteSampleTableColumnNames(StreamWriter streamWriter)
        {
            string data = ExportHeaders.SampleColumns[0] + delimiter + ExportHeaders.SampleColumns[1] + delimiter;
            if (this.IsMoreSamples())
                data += ExportHeaders.ControlColumns[2] + delimiter;

            if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
                data += ExportHeaders.ControlColumns[3] + delimiter +
                        ExportHeaders.ControlColumns[4] + delimiter +
                        ExportHeaders.ControlColumns[5] + delimiter;
            // Output assay name but not the signs
            for (int i = 0; i < interpretiveAssays.Count; i++)
            {
                data += interpretiveAssays[i].Name + delimiter;
            }

            if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
            {
                foreach (var kpair in this.ruleProcessors)
                {
                    IRuleProcessor ruleProcessor = kpair.Value;
                    Formula[] formulae = ruleProcessor.Formulae;
                    if (formulae == null)
                        continue;
                    foreach (Formula formula in formulae)
                    {
                        if (formula.IsReporting)
                        {
                            string columnTitle = formula.ReportColumnHeader;
                            data += columnTitle + delimiter;
                        }
                    }
                }
            }

            string lastRuleTitleName = string.Empty;
            if (this.ruleHeaders.OutputFormat.Contains("Rev A"))
                lastRuleTitleName += ExportHeaders.SampleColumns[6];
            else
            {
                foreach (var kpair in this.ruleProcessors)
                {
                    string key = kpair.Value.Name;
                    // In Rev B each processor name carries a trailing delimiter, which separates
                    // the last one from the plate QC column.
                    lastRuleTitleName += key + delimiter;
                }
            }

            data += lastRuleTitleName;

            if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
                data += ExportHeaders.SampleColumns[7];

            // With -ct the replicate-count and average-Ct columns cover every configured assay,
            // not only the active ones.
            if (reportCt)
            {
                data += delimiter;
                for (int i = 0; i < interpretiveAssays.Count; i++)
                    data = data + interpretiveAssays[i].Name + " # of Detected Assay Replicates" + delimiter;
                for (int i = 0; i < interpretiveAssays.Count; i++)
                {
                    data = data + interpretiveAssays[i].Name + " Average Detected Ct";
                    if (i < interpretiveAssays.Count - 1)
                        data += delimiter;
                }

            }

            streamWriter.WriteLine(data);
        }

        private void WriteSampleInterpretationDataRows(StreamWriter streamWriter)
        {
            // Get the rule key from one ruleprocessor

            int sampleCount = this.ruleProcessors.ElementAt(0).Value.InterpretationsBySampleInletKey.Count;
            // All per-sample arrays are sized from the first processor's sample count.
            // CollectSampleRowData matches samples across processors by position, so every general
            // processor must hold the same inlet keys in the same order.
            string[] sampleInletKeys = new string[sampleCount];
            string[] sampleNames = new string[sampleCount];
            Sign[][] signsPerAssayPerSample = new Sign[sampleCount][];
            double[][] meanCtsPerAssayPerSample = new double[sampleCount][];
            int[][] detectedCountsPerAssayPerSample = new int[sampleCount][];
            string[][] interpretationPerRulePerSample = new string[sampleCount][];
            object[][] formulaResults = new object[sampleCount][];

            CollectSampleRowData(sampleInletKeys, sampleNames, signsPerAssayPerSample, meanCtsPerAssayPerSample,
                                 detectedCountsPerAssayPerSample, interpretationPerRulePerSample, formulaResults);

            OutputSampleRows(streamWriter, sampleInletKeys, sampleNames, signsPerAssayPerSample, meanCtsPerAssayPerSample,
                             detectedCountsPerAssayPerSample, interpretationPerRulePerSample, formulaResults);
        }

        /// <summary>
        /// Merges the results of all general processors into one row per sample. The first
        /// processor allocates each sample's arrays, sized to the full assay list and to the
        /// processor count. Each processor's active-assay results land at the matching full-list
        /// position by name: with assays A, B and C and a rule whose active assays are A and C,
        /// signs + and - go to positions 0 and 2, and position 1 keeps the array default unless
        /// another rule fills it. A later processor overwrites an assay that an earlier one also
        /// set.
        /// </summary>
        private void CollectSampleRowData(string[] sampleInletKeys, string[] sampleNames, Sign[][] signsPerAssayPerSample,
                                          double[][] meanCtsPerAssayPerSample, int[][] detectedCountsPerAssayPerSample,
                                          string[][] interpretationPerRulePerSample, object[][] formulaResults)
        {
            int interpretiveAssayCount = this.interpretiveAssays.Count;
            int ruleCount = this.ruleProcessors.Count;

            List<Object>[] lists = new List<Object>[sampleInletKeys.Length];

            int ruleIndex = 0;
            foreach (var kpRule in this.ruleProcessors)
            {
                int sampleIndex = 0;
                foreach (var kpSample in kpRule.Value.InterpretationsBySampleInletKey)
                {
                    string ruleKey = kpSample.Key;
                    (string name, Sign[] signsPerAssay, string interpretation,
                     double[] averageMeanCtsPerAssay, int[] detectedCountsPerAssay,
                     object[] formulaResultObjects
                    ) = kpSample.Value;

                    if (ruleIndex == 0)
                    {
                        sampleInletKeys[sampleIndex] = ruleKey;
                        sampleNames[sampleIndex] = name;
                        signsPerAssayPerSample[sampleIndex] = new Sign[interpretiveAssayCount]; // Sign by assay per sample
                        meanCtsPerAssayPerSample[sampleIndex] = new double[interpretiveAssayCount];
                        detectedCountsPerAssayPerSample[sampleIndex] = new int[interpretiveAssayCount];
                        interpretationPerRulePerSample[sampleIndex] = new string[ruleCount];
                        lists[sampleIndex] = new List<Object>();
                    }

                    // Formula results are appended in processor order, the order in which
                    // OutputSampleRows walks the formulas.
                    if (formulaResultObjects != null)
                    {
                        foreach (var fResult in formulaResultObjects)
                            lists[sampleIndex].Add(fResult);
                    }
                    else if (kpRule.Value.Formulae != null)
                        lists[sampleIndex].AddRange(new object[kpRule.Value.Formulae.Length]);

                    InterpretiveAssays activeAssays = kpRule.Value.ActiveRuleInterpretiveAssays;
                    for (int i = 0; i < signsPerAssay.Length; i++) // Using active assay to get <= interpretiveAssayCount
                    {
                        string assayName = activeAssays[i].Name;
                        int idx = this.GetAssayIndexFromActiveAssayName(assayName);
                        signsPerAssayPerSample[sampleIndex][idx] = signsPerAssay[i];
                        // A missing Ct array gives NaN, written as NA, and a missing count array
                        // gives 0.
                        if (averageMeanCtsPerAssay != null)
                            meanCtsPerAssayPerSample[sampleIndex][idx] = averageMeanCtsPerAssay[i];
                        else
                            meanCtsPerAssayPerSample[sampleIndex][idx] = double.NaN;

                        if (detectedCountsPerAssay != null)
                            detectedCountsPerAssayPerSample[sampleIndex][idx] = detectedCountsPerAssay[i];
                        else
                            detectedCountsPerAssayPerSample[sampleIndex][idx] = 0;
                    }

                    // The interpretation column for ruleIndex follows the dictionary order used
                    // for the processor names in the header.
                    interpretationPerRulePerSample[sampleIndex][ruleIndex] = interpretation;
                    sampleIndex++;
                }

                ruleIndex++;
            }

            // A rule that produced no formula results for a sample adds one null per formula, which
            // the writer shows as NA. Only a sample whose rules have no formulas at all gets null.
            for (int i = 0; i < sampleInletKeys.Length; i++)
            {
                var list = lists[i];
                formulaResults[i] = list.Count > 0 ? list.ToArray() : null;
            }
        }

        /// <summary>
        /// Linear search of the configured assays by exact name; returns -1 when none matches.
        /// </summary>
        private int GetAssayIndexFromActiveAssayName(string activeAssayName)
        {
            for (int i = 0; i < this.interpretiveAssays.Count; i++)
            {
                InterpretiveAssay assay = this.interpretiveAssays[i];
                if (assay.Name == activeAssayName)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Writes one row per collected sample, skipping rows with a negative first mean Ct and
        /// rows whose name the control processor recognises as a control. Cell order matches
        /// WriteSampleTableColumnNames.
        /// </summary>
        private void OutputSampleRows(StreamWriter streamWriter, string[] sampleInletKeys, string[] sampleNames, Sign[][] signsPerAssayPerSample,
                                      double[][] meanCtsPerAssayPerSample, int[][] detectedCountsPerAssayPerSample,
                                      string[][] interpretationPerRulePerSample, object[][] formulaResults)
        {
            string plateKey = "$$";
            bool hasSampleInletMapping = this.sampleInletToPlateMapping.Count > 0;

            int length = sampleInletKeys.Length;
            for (int j = 0; j < length; j++)
            {
                if (meanCtsPerAssayPerSample[j].Length > 0 && !double.IsNaN(meanCtsPerAssayPerSample[j][0]) && meanCtsPerAssayPerSample[j][0] < 0)
                {
                    continue; // Skip assay names
                }

                if (this.controlRuleProcessor != null && this.controlRuleProcessor.IsControl(sampleNames[j]))
                    continue;// skip controls

                // Reset for each row, so a sample without a plate mapping falls back to the shared
                // $$ QC entry.
                plateKey = "$$";
                string sampleInletKey = sampleInletKeys[j];
                string multiplex = string.Empty;
                if (this.IsMoreSamples())
                {
                    int start = sampleInletKey.IndexOf("<");
                    int end = sampleInletKey.IndexOf(">");
                    // A key S05<2> gives inlet S05 and multiplex value 2.
                    multiplex = sampleInletKey.Substring(start + 1, end - start - 1);
                    sampleInletKey = sampleInletKey.Substring(0, start);
                }

                string data = sampleNames[j] + delimiter + sampleInletKey + delimiter;

                if (this.IsMoreSamples())
                    data += multiplex + delimiter;

                if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
                {
                    if (hasSampleInletMapping && this.sampleInletToPlateMapping.ContainsKey(sampleInletKey))
                    {
                        (string plate_name, string plate_barcode, string plate_position) = this.sampleInletToPlateMapping[sampleInletKey];
                        plateKey = plate_name + "$$" + plate_barcode;
                        data += plate_name + delimiter + plate_barcode + delimiter + plate_position + delimiter;
                    }
                    else
                        data += "NA" + delimiter + "NA" + delimiter + "NA" + delimiter;
                }

                // output assay signs.
                if (signsPerAssayPerSample[j] != null)
                {
                    for (int i = 0; i < signsPerAssayPerSample[j].Length; i++)
                    {
                        // Any other sign value gives an empty cell, which keeps the columns
                        // aligned.
                        if (signsPerAssayPerSample[j][i] == Sign.Positive)
                            data += "+" + delimiter;
                        else if (signsPerAssayPerSample[j][i] == Sign.Negative)
                            data += "-" + delimiter;
                        else if (signsPerAssayPerSample[j][i] == Sign.Indetermined)
                            data += "?" + delimiter;
                        else if (signsPerAssayPerSample[j][i] == Sign.Retest)
                            data += "!" + delimiter;
                        else
                            data += delimiter;
                    }
                }

                // Formula results are kept as objects. Count and CountG results are unboxed as int
                // and Minus results as double, with null (and NaN) written as NA.
                if (!this.ruleHeaders.OutputFormat.Contains("Rev A") && formulaResults != null && formulaResults[j] != null)
                {
                    // index runs over every formula of every processor in the same order in which
                    // CollectSampleRowData appended their results, so formulaResults[j][index]
                    // belongs to this formula. Only reporting Count, CountG and Minus formulas
                    // write cells here.
                    int index = 0;
                    foreach (var kpair in this.ruleProcessors)
                    {
                        IRuleProcessor ruleProcessor = kpair.Value;
                        Formula[] formulae = ruleProcessor.Formulae;
                        if (formulae == null || formulae.Length < 1)
                            continue;

                        foreach (var formula in formulae)
                        {
                            if (formula.IsReporting)
                            {
                                if ((formula.Operator == "Count" || formula.Operator == "CountG") && formulaResults[j] != null && formulaResults[j].Length > 0)
                                {
                                    int? res = (int?)formulaResults[j][index];
                                    data += (res.HasValue ? res.Value.ToString() : "NA") + delimiter;
                                }
                                else if (formula.Operator == "Minus" && formulaResults[j] != null && formulaResults[j].Length > 0)
                                {
                                    string temp = "NA" + delimiter;
                                    if (formulaResults[j][index] != null)
                                    {
                                        double res = (double)formulaResults[j][index];
                                        if (!double.IsNaN(res))
                                            temp = res.ToString("F2") + delimiter;
                                    }
                                    data += temp;
                                }
                            }
                            index++;
                        }
                    }
                }

                // Interpretations of all processors, joined with no trailing delimiter.
                for (int i = 0; i < interpretationPerRulePerSample[j].Length; i++)
                {
                    data += interpretationPerRulePerSample[j][i];
                    if (i < interpretationPerRulePerSample[j].Length - 1)
                        data += delimiter;
                }

                if (!this.ruleHeaders.OutputFormat.Contains("Rev A"))
                {
                    // Plate QC from the control table is Pass, Fail or NA, and a plate with no
                    // entry is written as NA.
                    if (this.plateQCDictionary.ContainsKey(plateKey))
                        data += delimiter + plateQCDictionary[plateKey];
                    else
                        data += delimiter + "NA";
                }

                if (reportCt)
                {
                    data += delimiter;
                    // Both loops use the mean Ct array's length, which equals the count array's
                    // because both are sized to the assay list.
                    int detectedCountLength = meanCtsPerAssayPerSample[j].Length;
                    for (int i = 0; i < detectedCountLength; i++)
                        data += detectedCountsPerAssayPerSample[j][i].ToString() + delimiter;

                    for (int i = 0; i < detectedCountLength; i++)
                    {
                        if (double.IsNaN(meanCtsPerAssayPerSample[j][i]))
                            data += "NA";
                        else
                            data += meanCtsPerAssayPerSample[j][i].ToString("F2"); // limit to two decimals
                        if (i < detectedCountLength - 1)
                            data += delimiter;
                    }
                }
                streamWriter.WriteLine(data);
            }
        }
        #endregion // Samples

        #endregion // DATA

        #region Version Info

        /// <summary>
        /// Takes the first three dot-separated parts of the application's product version, so
        /// a.b.c.d gives a.b.c; fewer than three parts makes the indexing throw.
        /// </summary>
        private string GetSoftwareVersion()
        {
            string productVersion = Application.ProductVersion;
            string[] subVersions = productVersion.Split(new char[] { '.' });
            return subVersions[0] + "." + subVersions[1] + "." + subVersions[2];
        }

        /// <summary>
        /// The fourth dot-separated part of the product version, printed by ShowBuildVersionNumbers
        /// as the build number.
        /// </summary>
        private string GetSoftwareBuildNumber()
        {
            string productVersion = Application.ProductVersion;
            string[] subVersions = productVersion.Split(new char[] { '.' });
            return subVersions[3];
        }

        #endregion Version Info

        #region show commands

        /// <summary>
        /// This function shows build and version numbers and then exits.
        /// </summary>
        public void ShowBuildVersionNumbers()
        {
            // Prints the name, the three-part version and the build number on separate lines.
            System.Console.WriteLine(this.softwareName + "\nVersion:\t" + this.GetSoftwareVersion() + "\nBuild number:\t" + this.GetSoftwareBuildNumber());
        }

        /// <summary>
        /// Displays usage information.
        /// </summary>
        public void ShowHelp()
        {
            System.Console.WriteLine("");
            System.Console.WriteLine("BiomarkPA -nvb");
            System.Console.WriteLine("    Display application name, version number and build number.");
            System.Console.WriteLine("");
            System.Console.WriteLine("BiomarkPA [input csv filename] [output csv filename] [-re]");
            System.Console.WriteLine("    Option -re displays an error messagebox when file processing encounters an error.");
            System.Console.WriteLine("    If [output csv file] is not provided, the [input csv file] will be overwritten with the in interpretive results.");
            System.Console.WriteLine("");
        }

        /// <summary>
        /// Displays syntax specific error.
        /// </summary>
        public void ShowSyntaxError()
        {
            System.Console.WriteLine("The command is invalid.  Use -? for valid commands and arguments.");
            System.Console.WriteLine("");
        }

        #endregion show commands
    }
}
