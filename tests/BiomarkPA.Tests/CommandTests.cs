/*
 * Drives the command-line program end to end through Exe. It feeds the program the shared Run.csv,
 * or edited copies of it and of MultiplexRun.csv, and checks lines of the CSV report or the
 * console text. Each report is written into a fresh folder, so tests do not read each other's
 * output. The panels under Rules/ are shared, and a test that needs an extra panel writes it there
 * under a name of its own. Most checks match a whole report line, so a change in column order or
 * number format breaks them.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Pelmemex.BioMark.BiomarkC19I.Tests
{
    /// <summary>
    /// One test for each job of the command line (../shared/JOBS.md), through the executable.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// This file is never edited in place; tests that alter the run go through Exe.Input, which
        /// works on a copy.
        /// </summary>
        private static string RunCsv => Path.Combine(Exe.Folder, "Run.csv");

        [Fact]
        public void DefaultPanelInterpretsRunWithControlsAndPlateQC()
        {
            string[] report = Exe.Report(RunCsv);

            Assert.Equal("Biomark Pathogen Detection Software Output (Rev B)", report[0]);
            Assert.Contains("IFC Barcode,1362100001", report);
            Assert.Contains("Assays,N1,N2,RP", report);
            // Control rows carry signs and the plate QC result but no interpretation column,
            // unlike the sample rows.
            Assert.Contains("NTC,S01,Plate1,PB001,A1,-,-,-,Pass", report);
            Assert.Contains("PTC,S02,Plate1,PB001,A2,+,+,+,Pass", report);
            Assert.Contains("Sample Name,IFC Inlet Location,Plate Name,Plate Barcode,Plate Position,N1,N2,RP,SARS-CoV-2 Interpretation,Plate QC Result", report);
            // Pat1 to Pat4 cover the four default interpretations: every assay positive, only RP
            // positive, N1 without N2, and no assay positive.
            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,Detected,Pass", report);
            Assert.Contains("Pat2,S04,Plate1,PB001,A4,-,-,+,Not Detected,Pass", report);
            Assert.Contains("Pat3,S05,Plate1,PB001,A5,+,-,+,Inconclusive,Pass", report);
            Assert.Contains("Pat4,S06,Plate1,PB001,A6,-,-,-,Invalid,Pass", report);
        }

        [Fact]
        public void CtOptionAddsDetectedCountsAndAverageCts()
        {
            string[] report = Exe.Report(RunCsv, "-ct");

            // After the QC column come the detected replicate counts of N1, N2 and RP, then their
            // average Cts with two decimals; for PTC that is 2,2,2 and then 24.20, 25.10, 22.20.
            Assert.Contains("PTC,S02,Plate1,PB001,A2,+,+,+,Pass,2,2,2,24.20,25.10,22.20", report);
            // No N2 replicate is detected for Pat3, so its N2 count is 0 and its N2 average is
            // written as 999.00.
            Assert.Contains("Pat3,S05,Plate1,PB001,A5,+,-,+,Inconclusive,Pass,2,0,2,28.50,999.00,25.00", report);
        }

        [Fact]
        public void PanelOptionTakesRulesCsvBeforeCsx()
        {
            // Both.csv and Both.csx hold different panels, so the revision in the header tells
            // which file was read; Rev A means the .csv.
            File.Copy(Path.Combine(Exe.Folder, "Rules", "RevA.csv"), Path.Combine(Exe.Folder, "Rules", "Both.csv"), true);
            Cipher.WriteEncodedFile(File.ReadAllText(Path.Combine(Exe.Folder, "Rules", "InterpretiveRules.csv")),
                Path.Combine(Exe.Folder, "Rules", "Both.csx"), Cipher.Scheme.BiomarkScheme);

            string[] report = Exe.Report(RunCsv, "-panel", "Both");

            Assert.EndsWith("(Rev A)", report[0]);
        }

        [Fact]
        public void PanelOnlyInCsxIsReadThroughCipher()
        {
            // Only the encoded form of this panel exists, so a Rev A header shows that .csx panels
            // written with this scheme are read.
            Cipher.WriteEncodedFile(File.ReadAllText(Path.Combine(Exe.Folder, "Rules", "RevA.csv")),
                Path.Combine(Exe.Folder, "Rules", "Encoded.csx"), Cipher.Scheme.BiomarkScheme);

            string[] report = Exe.Report(RunCsv, "-panel", "Encoded");

            Assert.EndsWith("(Rev A)", report[0]);
            Assert.Contains("Pat3,S05,-,-,+,Not Detected", report);
        }

        [Fact]
        public void RevAPanelWritesOneCutoffAndNoControlsTable()
        {
            string[] report = Exe.Report(RunCsv, "-panel", "RevA");

            Assert.EndsWith("(Rev A)", report[0]);
            Assert.Contains("Maximum Ct for Detected,25.00", report);
            Assert.DoesNotContain("Controls", report);
            Assert.Contains("Sample Name,IFC Inlet Location,N1,N2,RP,Interpretation", report);
            // The single Rev A cutoff of 25.00 is below Pat3's N1 average of 28.50, so its N1
            // turns negative and the Inconclusive of the default panel becomes Not Detected.
            Assert.Contains("Pat3,S05,-,-,+,Not Detected", report);
            Assert.Contains("Pat5,S07,-,+,?,Inconclusive", report);
        }

        [Fact]
        public void FormulaPanelChecksCountsCtDifferencesAndRuleOutcomes()
        {
            string[] report = Exe.Report(RunCsv, "-panel", "Formulas");

            Assert.Contains("Rule Parameters,N1-N2 dCt Limit", report);
            Assert.Contains("dCt,3", report);
            Assert.Contains("Control Name,IFC Inlet Location,Plate Name,Plate Barcode,Plate Position,N1,N2,RP,Rule Check,Result", report);
            // Controls get a Rule Check column; the NTC's check reads Invalid while its Result is
            // still Pass.
            Assert.Contains("NTC,S01,Plate1,PB001,A1,-,-,-,Invalid,Pass", report);
            Assert.Contains("PTC,S02,Plate1,PB001,A2,+,+,+,Detected,Pass", report);
            Assert.Contains("Sample Name,IFC Inlet Location,Plate Name,Plate Barcode,Plate Position,N1,N2,RP,N1 N2 Positives,Groups,N1-N2 dCt,N1_N2 Interpretation,Plate QC Result", report);
            // N1 N2 Positives counts the positive signs among N1 and N2: 2 for Pat1, 1 for Pat3, 0
            // for Pat2.
            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,2,2,-1.50,Detected,Pass", report);
            // With N2 undetected, the dCt is the -999.00 that the Minus formula gives when only
            // its second operand is missing.
            Assert.Contains("Pat3,S05,Plate1,PB001,A5,+,-,+,1,2,-999.00,Inconclusive,Pass", report);
            // A dCt of 6.10 lies past the limit of 3, and the row reads Review instead of
            // Detected.
            Assert.Contains("Pat5,S07,Plate1,PB001,A7,+,+,+,2,2,6.10,Review,Pass", report);
            // Rule #4 takes any N2 sign: N2 is one of the grouped operands of the CountG formula.
            Assert.Contains("Pat2,S04,Plate1,PB001,A4,-,-,+,0,1,NA,Not Detected,Pass", report);
        }

        [Fact]
        public void FormulaColumnsWithoutResultsAreNAAndEachControlInletKeepsItsReferenceCts()
        {
            // Each replacement swaps one run row. Pat2's N2 replicates A03 and A04 now pass at
            // 22.0 and 22.4, so its N2 average is (22.0 + 22.4) / 2 = 22.20. Pat4 gets one passing
            // N1 replicate at 30.0. The sample name Pat5 becomes PTC, which makes inlet S07 a
            // second positive control.
            string[] report = Exe.Report(Exe.Input("Run.csv",
                "S04-A03,Pat2,Unknown,1,N2,Test,999,0.9,Fail=>S04-A03,Pat2,Unknown,1,N2,Test,22.0,0.9,Pass",
                "S04-A04,Pat2,Unknown,1,N2,Test,999,0.9,Fail=>S04-A04,Pat2,Unknown,1,N2,Test,22.4,0.9,Pass",
                "S06-A01,Pat4,Unknown,1,N1,Test,999,0.9,Fail=>S06-A01,Pat4,Unknown,1,N1,Test,30.0,0.9,Pass",
                ",Pat5,=>,PTC,"), "-panel", "Formulas", "-ct");

            // Pat2 matches Rule #4's signs but fails its first formula; Pat4 matches no rule. The
            // second PTC fails its rule check, so the plate fails.
            Assert.Contains("Pat2,S04,Plate1,PB001,A4,-,+,+,1,NA,NA,Inconclusive,Fail,0,2,2,999.00,22.20,26.25", report);
            // Only one of Pat4's N1 replicates is detected, so its N1 shows ? with a count of 1
            // and an average of 30.00, the one detected Ct.
            Assert.Contains("Pat4,S06,Plate1,PB001,A6,?,-,-,NA,NA,NA,Inconclusive,Fail,1,0,0,30.00,999.00,999.00", report);
            // The second PTC row lists six counts and six average Cts where a single control row
            // lists three.
            Assert.Contains("PTC,S07,Plate1,PB001,A7,+,+,+,Review,Fail,2,2,2,2,2,2,30.20,24.10,25.10,30.20,24.10,25.10", report);
        }

        [Fact]
        public void CommaDecimalCultureReadsThePanelWithADecimalPoint()
        {
            // The Decimal panel is Formulas with 3.5 as the dCt limit and 32.5 as an N1 value,
            // both written with a decimal point.
            File.WriteAllText(Path.Combine(Exe.Folder, "Rules", "Decimal.csv"),
                File.ReadAllText(Path.Combine(Exe.Folder, "Rules", "Formulas.csv")).Replace("dCtLimit,3", "dCtLimit,3.5").Replace("N1,32,2", "N1,32.5,2"));
            string input = Path.Combine(Exe.NewFolder(), "Run.csv");
            // Commas become semicolons, and a decimal number followed by a field that starts with
            // 0 gets a decimal comma: ";24.1;0.9" becomes ";24,1;0.9", and the 0.9 keeps its
            // point.
            File.WriteAllText(input, Regex.Replace(File.ReadAllText(RunCsv).Replace(',', ';'), @"(;\d+)\.(\d+;0)", "$1,$2"));
            string output = Path.Combine(Exe.NewFolder(), "report.csv");

            // LC_ALL set to de_DE.UTF-8 gives a culture whose decimal separator is a comma; the
            // report then uses ';' between fields and ',' inside numbers.
            Exe.RunIn("de_DE.UTF-8", input, output, "-panel", "Decimal");

            string[] report = File.ReadAllLines(output);
            // The panel's 32.5 comes out as 32,50, so the panel was read with a decimal point even
            // though the culture expects a comma.
            Assert.Contains("Maximum Detected Ct;32,50;32,00;32,00", report);
            Assert.Contains("dCt;3,5", report);
            Assert.Contains("Pat5;S07;Plate1;PB001;A7;+;+;+;2;2;6,10;Review;Pass", report);
        }

        [Fact]
        public void MultiplexPanelInterpretsEachTagWithGapsFromTheRun()
        {
            // MultiplexRun.csv holds tagged samples that share an inlet, such as Pat1<A>; each tag
            // gets its own row, with the tag in the Barcode column.
            string[] report = Exe.Report(Path.Combine(Exe.Folder, "MultiplexRun.csv"), "-panel", "Multiplex");

            Assert.Contains("NTC,S01,B,Plate1,PB001,A1,-,-,Pass", report);
            Assert.Contains("PTC,S02,A,Plate1,PB001,A2,+,+,Pass", report);
            Assert.Contains("Sample Name,IFC Inlet Location,Barcode,Plate Name,Plate Barcode,Plate Position,N1,RP,Multiplex Interpretation,Plate QC Result", report);
            Assert.Contains("Pat1,S03,A,Plate1,PB001,A3,+,+,Detected,Pass", report);
            // Pat1 and Pat2 share inlet S03 and position A3, yet each gets its own interpretation.
            Assert.Contains("Pat2,S03,B,Plate1,PB001,A3,-,+,Not Detected,Pass", report);
            // Pat4 is 8.4 cycles behind Pat3 in inlet S04: within the panel's gap of 10, but past
            // the gap of about 7.6 that the late replicate cluster of the run gives.
            Assert.Contains("Pat4,S04,B,Plate1,PB001,A4,!,+,Retest,Pass", report);

            // A tag named like an assay: only "RP<tag>" annotations belong to the assay RP.
            string[] tagRP = Exe.Report(Exe.Input("MultiplexRun.csv", "<B>=><RP>"), "-panel", "Multiplex");
            Assert.Contains("Pat2,S03,RP,Plate1,PB001,A3,-,+,Not Detected,Pass", tagRP);
        }

        [Fact]
        public void NoOutputNameOverwritesTheInput()
        {
            // A copy is used because the run writes its report over this file.
            string input = Exe.Input("Run.csv");

            Exe.Run(input);

            string[] report = File.ReadAllLines(input);
            Assert.Equal("Biomark Pathogen Detection Software Output (Rev B)", report[0]);
            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,Detected,Pass", report);

            // A bare name is a file in the current directory.
            File.Copy(RunCsv, Path.Combine(Exe.Folder, "Bare.csv"), true);
            Exe.Run("Bare.csv");
            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,Detected,Pass", File.ReadAllLines(Path.Combine(Exe.Folder, "Bare.csv")));
        }

        [Theory]
        [InlineData("Run.csv", "Chip Run Info=>Chip Info", "The input file is incorrect.")]
        [InlineData("Run.csv", "Application Version,4.7.1=>Application Version,4.7.0", "Real-Time PCR Analysis Software v.4.7.1 or later is required.")]
        [InlineData("Run.csv", "Application Version,4.7.1=>Application Version,abc", "abc is not supported.")]
        [InlineData("Run.csv", "Export Type,Table Results=>Export Type,Detail Results", "Export type Detail Results is not supported.")]
        [InlineData("Run.csv", ",RP,=>,RNaseP,", "The input data file doesn't contain the following interpretive assays,RP,")]
        [InlineData("Run.csv", "S07-A06,Pat5,Unknown,1,RP=>S07-A06,Pat5,Unknown,1,HEX", "The input data file contains incompatible assay names,HEX,")]
        [InlineData("MultiplexRun.csv", "Pat1<A>;=>Pat1;", "Sample inlet annotation: Pat1 doesn't contain a proper tag.")]
        [InlineData("MultiplexRun.csv", "S01-A01,NTC<A>;NTC<B>,Unknown,1,N1<A>,Test,999,0.9,Fail,0.02\n=>", "Number of assay-replicates mismatch: (assay = N1 tag = B count = 2) and (assay = N1 tag = A count = 1)")]
        [InlineData("MultiplexRun.csv", "RP<B>=>RP<C>", "Assay: N1 doesn't contain all tags.")]
        public void InputErrorsAreWrittenToTheReport(string dataFile, string replacement, string error)
        {
            // Each data file is paired with the panel whose assays and tags it names.
            string panel = dataFile == "MultiplexRun.csv" ? "Multiplex" : "InterpretiveRules";

            string[] report = Exe.Report(Exe.Input(dataFile, replacement), "-panel", panel);

            // The error text is expected on the line right after "Errors"; an index above 0 also
            // shows that other lines come first.
            int errors = System.Array.IndexOf(report, "Errors");
            Assert.True(errors > 0, string.Join("\n", report));
            Assert.Equal(error, report[errors + 1]);
            // No Samples table is written once an error is reported.
            Assert.DoesNotContain("Samples", report);
        }

        [Fact]
        public void AnalysisVersionAboveTheMinimumIsTaken()
        {
            // 4.8.0 is above the 4.7.1 minimum named in the version error, so the run goes through
            // and echoes the version.
            string[] report = Exe.Report(Exe.Input("Run.csv", "Application Version,4.7.1=>Application Version,4.8.0"));

            Assert.DoesNotContain("Errors", report);
            Assert.Contains("Real-Time PCR Analysis Software Version,4.8.0", report);
        }

        [Theory]
        [InlineData("/no/such/run.csv /tmp/report.csv", "The specified input csv file: /no/such/run.csv does not exist.")]
        [InlineData("RUN /tmp/report.csv -panel NoSuchPanel", "The interpretive rule file does not exist.")]
        [InlineData("data/run.csv", "data is not a valid directory name.")]
        [InlineData("/tmp/COM1.csv", "COM1.csv is not a valid file name.")]
        public void FileErrorsArePrinted(string arguments, string message)
        {
            // The word RUN is replaced by the path of the shared Run.csv, and the whole string
            // goes into the command line, where spaces split it into arguments.
            string output = Exe.Run(arguments.Replace("RUN", RunCsv));

            Assert.Contains(message, output);
        }

        [Fact]
        public void PanelWithAShortRuleRowIsNotReported()
        {
            // Rule #2 loses its third sign, which leaves that rule row one field short.
            File.WriteAllText(Path.Combine(Exe.Folder, "Rules", "ShortRow.csv"),
                File.ReadAllText(Path.Combine(Exe.Folder, "Rules", "InterpretiveRules.csv")).Replace("Rule #2,+,-,*,", "Rule #2,+,-,"));
            string report = Path.Combine(Exe.NewFolder(), "report.csv");

            string output = Exe.Run(RunCsv, report, "-panel", "ShortRow");

            // Neither the success message nor a report file appears when the panel cannot be read.
            Assert.DoesNotContain("Export successful.", output);
            Assert.False(File.Exists(report));
        }

        [Fact]
        public void NvbPrintsNameVersionAndBuildNumber()
        {
            string output = Exe.Run("-nvb");

            // The output must be exactly three lines, each ended by \n: the name, then the version
            // and the build number, each after a tab.
            Assert.Matches(@"^Biomark Pathogen Detection Software\nVersion:\t\d+\.\d+\.\d+\nBuild number:\t\d+\n$", output);
        }

        [Fact]
        public void QuestionMarkPrintsUsage()
        {
            string output = Exe.Run("-?");

            Assert.Contains("BiomarkPA [input csv filename] [output csv filename] [-re]", output);
        }

        [Theory]
        [InlineData("")]
        [InlineData("-x")]
        public void NoArgumentsOrUnknownOptionPrintSyntaxError(string arguments)
        {
            // An empty string passes no arguments, and -x is an option the program does not
            // accept.
            Assert.StartsWith("The command is invalid.  Use -? for valid commands and arguments.", Exe.Run(arguments));
        }

        [Fact]
        public void PlateWithIncompleteControlsIsNAAndPlateWithFailedControlFails()
        {
            // S02, the PTC inlet, moves to Plate2, which leaves Plate1 without a positive control,
            // so its samples get NA for plate QC.
            string[] incomplete = Exe.Report(Exe.Input("Run.csv", "S02,Plate1,PB001=>S02,Plate2,PB002"));
            // Deleting S01's plate line leaves the NTC unmapped, so it shows NA in the plate
            // columns.
            string[] unmapped = Exe.Report(Exe.Input("Run.csv", "S01,Plate1,PB001,A1\n=>"));
            // One failing N1 replicate of the PTC makes its N1 sign ?, fails the control, and with
            // it fails samples on Plate1 such as Pat1.
            string[] failed = Exe.Report(Exe.Input("Run.csv", "S02-A01,PTC,Unknown,1,N1,Test,24.1,0.9,Pass=>S02-A01,PTC,Unknown,1,N1,Test,999,0.9,Fail"));

            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,Detected,NA", incomplete);
            Assert.Contains("NTC,S01,NA,NA,NA,-,-,-,Pass", unmapped);
            Assert.Contains("PTC,S02,Plate1,PB001,A2,?,+,+,Fail", failed);
            Assert.Contains("Pat1,S03,Plate1,PB001,A3,+,+,+,Detected,Fail", failed);
        }

        [Fact]
        public void MultiplexPlateWithIncompleteControlsIsNAAndFailedTaggedControlShowsItsSigns()
        {
            string[] incomplete = Exe.Report(Exe.Input("MultiplexRun.csv", "S01,Plate1,PB001=>S01,Plate2,PB002"), "-panel", "Multiplex");
            // Both N1<A> replicates of the PTC fail, so its A row shows N1 as - and the result
            // Fail.
            string[] failed = Exe.Report(Exe.Input("MultiplexRun.csv",
                "S02-A01,PTC<A>;PTC<B>,Unknown,1,N1<A>,Test,24.0,0.9,Pass=>S02-A01,PTC<A>;PTC<B>,Unknown,1,N1<A>,Test,999,0.9,Fail",
                "S02-A02,PTC<A>;PTC<B>,Unknown,1,N1<A>,Test,24.2,0.9,Pass=>S02-A02,PTC<A>;PTC<B>,Unknown,1,N1<A>,Test,999,0.9,Fail"), "-panel", "Multiplex");

            Assert.Contains("Pat1,S03,A,Plate1,PB001,A3,+,+,Detected,NA", incomplete);
            Assert.Contains("PTC,S02,A,Plate1,PB001,A2,-,+,Fail", failed);
        }
    }
}
