/*
 * Loads the control part of a comma-separated rule file into a list of control subrules, then
 * interprets control samples against them. The constructor reads the stream once: a row whose
 * first cell is Controls names the active assays and the formula columns, the rows after it each
 * become a ControlSubrule, and rows starting with Value # fill in settings of formulas already
 * created. At run time SetCtsAndCallsBySampleInletKey takes one result row at a time and groups Ct
 * values and pass calls by sample key and active assay. ApplyRule then interprets each grouped
 * sample through the subrule whose name equals the sample name, and appends the reference-rule
 * means and counts collected from that subrule to the stored result.
 */
namespace Pelmemex.BioMark.BiomarkC19I
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// State builds up in stages: rule data at construction, then Ct data row by row, then
    /// interpretations from ApplyRule. Each stage keeps its results until it is cleared or rebuilt.
    /// </summary>
    public class ControlRuleProcessor : IRuleProcessor
    {
        #region - Constants -        // Constants   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

        private const double INVALID_CT_VALUE = 999;
        private const double EPSILON          = 1E-12;

        #endregion

        #region - Properties -       // Properties  -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

        public InterpretiveAssays ActiveRuleInterpretiveAssays
        {
            get
            {
                return this.activeRuleInterpretiveAssays;
            }
        }

        /// <summary>
        /// Keyed by sample inlet key; the tuple holds sample name, signs, interpretation text, mean
        /// Cts, detected counts and formula values, as declared on the backing field below.
        /// ApplyRule clears and refills it on every call.
        /// </summary>
        public Dictionary<string, (string, Sign[], string, double[], int[], object[])> InterpretationsBySampleInletKey
        {
            get
            {
                return this.interpretationsBySampleInletKey;
            }
        }

        public Formula[] Formulae
        {
            get
            {
                return this.formulae; 
            }
        }

        /// <summary>
        /// Builds a new list on every call, in subrule order, leaving out any subrule whose name is
        /// None.
        /// </summary>
        public List<string> ControlNames
        {
            get
            {
                var names = new List<string>();
                foreach (var subrule in this.controlSubrules)
                {
                    if (subrule.Name != "None") names.Add(subrule.Name);
                }
                return names;
            }
        }

        /// <summary>
        /// Read by CalculateFromCtSigns at interpretation time. It is also copied into each subrule
        /// while its row is read, and that happens inside the constructor, so subrules get whatever
        /// value the property holds while the constructor runs.
        /// </summary>
        public string PositiveRule { get; set; }

        public string NegativeRule { get; set; }

        /// <summary>
        /// True only when ReadRuleFile met a row whose first cell is Controls.
        /// </summary>
        public bool HasControlSection { get; set; }

        /// <summary>
        /// The setter replaces the whole dictionary, so ApplyRule can be run on data that
        /// SetCtsAndCallsBySampleInletKey did not build, for example the output of
        /// FilterByControlName.
        /// </summary>
        public Dictionary<string, (string, List<double>[], List<bool>[])> CtsAndCallsBySampleInletKey
        {
            get
            {
                return this.ctsAndCallsBySampleInletKey; 
            }
            set
            {
                this.ctsAndCallsBySampleInletKey = value;
            }
        }

        public List<ControlSubrule> ControlSubrules
        {
            get
            {
                return this.controlSubrules;
            }
        }

        public IRuleProcessor[] GeneralRuleProcessors { get; set; }

        /// <summary>
        /// These three lists run in parallel: index i in each describes the same assay.
        /// CollectControlSubruleData refills them after each sample is interpreted.
        /// </summary>
        public List<double> ReferenceRuleMeanCts { get; set; }

        public List<int> ReferenceRuleDetectedCounts { get; set; }

        public List<string> ReferenceRuleActiveInterpretiveAssayNames { get; set; }
        #endregion

        #region - Data Members -     // Data Members    -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

        /// <summary>
        /// Full catalogue of assays passed in by the caller. Header names in the Controls row are
        /// resolved against it by exact name.
        /// </summary>
        private InterpretiveAssays interpretiveAssays = null;

        // The following set of Interpretive Assays are shared with all Control Subrules
        protected InterpretiveAssays activeRuleInterpretiveAssays = null;

        // The following list of Control Subrules share the same set of assays, IDs, Interpretive Assays, formulae
        private List<ControlSubrule> controlSubrules = new List<ControlSubrule>();

        // The following dictionary holds CT values and Calls by Sample and its name. This is needed in order to invoke ARC algorithm
        private Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> ctsAndCallsBySampleInletKey = new Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)>();

        // This following dictionary holds interpretations by sample's inlet key, 
        // since 2.0.2
        private Dictionary<string, (string sampleName, Sign[] signs, string interpretation, double[] ctMeans, int[] detectedCounts, object[] formulaValues)> interpretationsBySampleInletKey = new Dictionary<string, (string sampleName, Sign[] signs, string interpretation, double[] ctMeans, int[] detectedCounts, object[] formulaValues)>();

        // The following numbers are shared with all Control Subrules
        protected Formula[] formulae = null;

        /// <summary>
        /// Returned by the Name property until a caller sets it.
        /// </summary>
        private string name = "Controls";
        #endregion

        #region - Constructors -     // Constructors    -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

        /// <summary>
        /// Reads the whole rule file before the reference lists exist. This works because
        /// ReadRuleFile does not touch those lists. The stream is read to its end or to the row
        /// that stops parsing, and it is not closed here.
        /// </summary>
        public ControlRuleProcessor ( InterpretiveAssays interpretiveAssays, StreamReader streamReader )
        {
            this.interpretiveAssays = interpretiveAssays;
            // Stores whether a Controls header row was found, not whether every subrule row
            // parsed.
            HasControlSection = ReadRuleFile( streamReader );
            ReferenceRuleMeanCts = new List<double>();
            ReferenceRuleDetectedCounts = new List<int>();
            ReferenceRuleActiveInterpretiveAssayNames = new List<string>();
        }

        #endregion

        #region - Metholds -          // Metholds   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

        /// <summary>
        /// Rows before the Controls row are ignored, Value # rows included. After it, rows may mix
        /// subrule rows and Value # rows in any order. Parsing stops at the first row with an empty
        /// first cell or None, or at a subrule row with the wrong number of cells. The return value
        /// is whether a Controls row was seen.
        /// </summary>
        private bool ReadRuleFile( StreamReader streamReader )
        {
            bool result = true;
            this.controlSubrules.Clear();

            bool controlSection = false;
            string line = string.Empty;
            while ( ( line = streamReader.ReadLine() ) != null )
            {
                // Trailing commas are stripped before splitting. Empty trailing cells therefore
                // disappear, and a subrule row whose last cells are empty then has too few fields.
                // Split always returns at least one element, so fields[0] is always present.
                line = line.TrimEnd( new char[] { ',' } );
                var fields = line.Split( new char[] { ',' } );
                int fieldsLength = fields.Length;

                // Controls section starts                
                if ( fields[ 0 ] == "Controls" )
                {
                    controlSection = true;
                    // Set up the active rule active rule interpretive assays
                    int activeAssaysCount = this.SetupActiveRuleInterpretiveAssays( fields );
                    // Instantiate the formulae
                    this.InstantiateFormulae( fields, activeAssaysCount );
                }
                // Controls subrules section with following three sections, the values of values 
                // Maybe either numbers or strings.
                // i.e.
                // Formula
                // Peli-K,Values,4.35,Standard b,A1/B1,B1    
                else if ( controlSection && !fields[ 0 ].StartsWith( "Value #" ) )
                {
                    // An empty first cell or None ends all reading, so rows after it are never
                    // parsed.
                    if ( string.IsNullOrEmpty( fields[ 0 ] ) || fields[ 0 ] == "None" )
                    {
                        break;
                    }

                    // Get the active rule interpretive assays count                   
                    int activeRuleInterpretiveAssaysCount = this.activeRuleInterpretiveAssays.Count;
                    // Get the formula count                 
                    int formulaeCount = 0;
                    if ( this.formulae != null ) formulaeCount = this.formulae.Length;

                    // A subrule row holds the name, one sign per active assay, one value per
                    // formula, then the meet and not-meet strings. With 3 assays and 2 formulas it
                    // needs 8 cells: name at 0, signs at 1 to 3, formula values at 4 to 5, meet
                    // text at 6, not-meet text at 7.
                    int requiredFieldsLength = activeRuleInterpretiveAssaysCount + formulaeCount + 3;
                    if ( fieldsLength != requiredFieldsLength )
                    {
                        result = false;
                        break;
                    }

                    // True for the subrules part
                    // Set Control Subrule Name
                    var subrule = new ControlSubrule( this.activeRuleInterpretiveAssays );
                    // Rule names are copied once, now, into each subrule. Later changes to these
                    // properties are not pushed into subrules that already exist.
                    subrule.PositiveRule = this.PositiveRule;
                    subrule.NegativeRule = this.NegativeRule;
                    subrule.Name = fields[ 0 ];

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    // Set Control Subrule Signs
                    subrule.Signs = new Sign[ activeRuleInterpretiveAssaysCount ];
                    // Only +, ? and - are recognised. Any other text leaves that slot at the
                    // default value of Sign.
                    for ( int i = 0; i < activeRuleInterpretiveAssaysCount; i++ )
                    {
                        string field = fields[ i + 1 ];
                        if ( field == "+" )
                            subrule.Signs[ i ] = Sign.Positive;
                        else if ( field == "?" )
                            subrule.Signs[ i ] = Sign.Indetermined;
                        else if ( field == "-" )
                            subrule.Signs[ i ] = Sign.Negative;
                    }

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    // Set Control Subrule Formulae values 
                    if ( formulaeCount > 0 ) subrule.FormulaValues = this.GetSubruleFormulaeValues( fields, activeRuleInterpretiveAssaysCount, formulaeCount );

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    // Set Control Subrule Meet String and Not Meet String
                    subrule.MeetString = fields[ activeRuleInterpretiveAssaysCount + formulaeCount + 1 ];
                    // The offsets follow the layout checked above: the meet text sits just after
                    // the last formula value, and the not-meet text is the final cell.
                    subrule.NotMeetString = fields[ activeRuleInterpretiveAssaysCount + formulaeCount + 2 ];
                    // Add to control subrules list
                    this.controlSubrules.Add( subrule );
                }
                // Formula section
                else if ( controlSection && fields[ 0 ].StartsWith( "Value #" ) )
                {
                    // Get the name of the current formula
                    string name = fields[ 1 ];
                    // Find the formula with the same name, in case the name has been changed elsewhere
                    Formula formula = this.GetFormulaByName( name );
                    // Formula names come from the Controls header, so a Value # row naming a
                    // formula that is not in the header stops construction with an exception.
                    if ( formula == null ) throw new System.Exception( "The specified fromula names are inconsistent." );

                    // Set if reporting
                    formula.IsReporting = !fields[ 2 ].Contains( "Not" );

                    // Set report culumn header
                    formula.ReportColumnHeader = fields[ 3 ];

                    // Set operator
                    formula.Operator = fields[ 4 ];

                    // Determine 
                    formula.ResultSelector = this.ParseRuleName( fields[ 5 ] );

                    // Set operands
                    formula.Operands = null;
                }
            }

            // Any earlier false result from a field-count mismatch is replaced here by whether the
            // Controls row was found.
            result = controlSection;
            return result;
        }


        /// <summary>
        /// Walks the header from index 1 until the first cell containing Meet. Every cell before it
        /// that names a known assay is added in header order, and unknown names are skipped. The
        /// new collection is the same instance each subrule built later receives.
        /// </summary>
        private int SetupActiveRuleInterpretiveAssays( string [] fields )
        {
            this.activeRuleInterpretiveAssays = new InterpretiveAssays();
            for ( var i = 1; i < fields.Length; i++ )
            {
                string name = fields[ i ];
                if ( fields[ i ].Contains( "Meet" ) )
                {
                    break;
                }

                // Linear search by exact name; the first match wins if the catalogue holds
                // duplicates.
                for ( int j = 0; j < this.interpretiveAssays.Count; j++ )
                {
                    if ( this.interpretiveAssays[ j ].Name == name )
                    {
                        this.activeRuleInterpretiveAssays.Add( this.interpretiveAssays[ j ] );
                        break;
                    }
                }
            }
            return this.activeRuleInterpretiveAssays.Count;
        }

        private void InstantiateFormulae( string [] fields, int activeAssaysCount )
        {
            // Count the Formulae
            var formulaeCount = 0;
            // Formula headers are taken to start right after the assay columns. This offset holds
            // only if every header name before them matched an assay.
            var startInd = activeAssaysCount + 1;
            for ( var i = startInd; i < fields.Length; i++ )
            {
                // The first column containing Meet starts the meet and not-meet columns, which are
                // not formulas.
                if ( fields[ i ].Contains( "Meet" ) )
                {
                    // Challenge Passed section do not count
                    break;
                }
                formulaeCount++;
            }

            // Instantiate the Formulae
            this.formulae = new Formula[ formulaeCount ];
            for ( var i = 0; i < formulaeCount; i++ )
            {
                Formula f = new Formula();

                string str = fields[ startInd + i ];
                // The first six characters of each formula header, plus an opening quote if
                // present, are skipped, and a closing quote is dropped. A 12-character quoted
                // header gives startIndex 7 and length 12 - 7 - 1 = 4. A header shorter than the
                // skipped prefix makes Substring throw.
                int startIndex = 6;
                if ( str.StartsWith( "\"" ) ) startIndex++;

                int length = str.Length - startIndex;
                if ( str.EndsWith( "\"" ) ) length = length - 1;

                f.Name = str.Substring( startIndex, length );
                this.formulae[ i ] = f;
            }
        }

        /// <summary>
        /// Values are kept as strings in an object array. Surrounding quotes are removed only when
        /// the value both starts and ends with one.
        /// </summary>
        private object[] GetSubruleFormulaeValues( string [] fields, int activeRuleInterpretiveAssayNumbers, int formulaeNumber )
        {
            object[] values = new object[ formulaeNumber ];
            var startInd = activeRuleInterpretiveAssayNumbers + 1;
            for ( var i = 0; i < formulaeNumber; i++ )
            {
                string str = fields[ startInd + i ];

                // Make sure the value is determined value 

                if ( str.StartsWith( "\"" ) && str.EndsWith( "\"" ) ) str = str.Substring( 1, str.Length - 2 );

                values[ i ] = str;
            }

            return values;
        }

        private Formula GetFormulaByName( string name )
        {
            // Linear search; returns the first formula with this exact name, or null if none
            // matches.
            foreach ( var formula in this.formulae ) if ( formula.Name == name ) return formula;
            return null;
        }

        /// <summary>
        /// Cuts the text before Interpretation, or failing that before Rule, and also drops the one
        /// character just before the word. For example, Flu Rule becomes Flu. Text containing
        /// neither word is returned unchanged.
        /// </summary>
        private string ParseRuleName( string ruleName )
        {
            var index = ruleName.IndexOf( "Interpretation" );
            if ( index != -1 )
                return ruleName.Substring( 0, index - 1 );
            else
            {
                index = ruleName.IndexOf( "Rule" );
                if ( index != -1 )
                    return ruleName.Substring( 0, index - 1 );
                else
                    return ruleName;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        //-    -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -
        // File processing methods


        public void ClearCtsAndCallsBySampleInletKey()
        {
            // Call before feeding a new set of rows. Otherwise new Ct values are appended to the
            // lists of any key already present.
            this.ctsAndCallsBySampleInletKey.Clear();
        }

        /// <summary>
        /// Takes one result row split into cells: 0 holds the inlet key, 1 the sample name, 4 the
        /// assay name, 6 the Ct value and 8 the call. Rows from samples that are not controls, or
        /// for assays outside the active set, are dropped.
        /// </summary>
        public void SetCtsAndCallsBySampleInletKey( string [] fields )
        {
            // Need Sample Name, Sample Type, and Control Result
            var sampleName = fields[ 1 ];
            if ( !this.IsControl( sampleName ) ) return;

            // Need to exclude some iterpretive assays like Human
            var interpretiveAssayName = fields[ 4 ];
            var activeRuleInterpretiveAssaysIndex = this.GetActiveRuleInterpretiveAssayIndex( interpretiveAssayName );
            if ( activeRuleInterpretiveAssaysIndex == -1 ) return;

            // Need cts and calls for each Target, here use Detection target as key of cts and calls 
            var endIndex = fields[ 0 ].IndexOf( '-' );
            // The key is the text before the first hyphen, so X12-Y3 groups under X12. A first
            // cell with no hyphen makes IndexOf return -1 and Substring throw.
            var key = fields[ 0 ].Substring( 0, endIndex );
            if ( this.ctsAndCallsBySampleInletKey.ContainsKey( key ) )
            {
                var (name, cts, calls) = this.ctsAndCallsBySampleInletKey[ key ];
                cts[ activeRuleInterpretiveAssaysIndex ].Add( System.Convert.ToDouble( fields[ 6 ] ) );
                calls[ activeRuleInterpretiveAssaysIndex ].Add( fields[ 8 ] == "Pass" || fields[ 8 ] == "mPass" );
            }
            else
            {
                // Crearte space of interpretive assays count
                var count = this.activeRuleInterpretiveAssays.Count;
                // One Ct list and one call list per active assay, indexed like
                // activeRuleInterpretiveAssays. The sample name kept is the one from the first row
                // seen for this key.
                var cts = new List<double>[ count ];
                var calls = new List<bool>[ count ];
                for ( var i = 0; i < count; i++ )
                {
                    cts[ i ] = new List<double>();
                    calls[ i ] = new List<bool>();
                }
                cts[ activeRuleInterpretiveAssaysIndex ].Add( System.Convert.ToDouble( fields[ 6 ] ) );
                calls[ activeRuleInterpretiveAssaysIndex ].Add( fields[ 8 ] == "Pass" || fields[ 8 ] == "mPass" );

                this.ctsAndCallsBySampleInletKey.Add( key, ( sampleName, cts, calls ) );
            }
        }

        // This method is used as preparation for gradually accumulated Cts and Calls by the sorted sample names, in case of Assurit mode
        private int GetActiveRuleInterpretiveAssayIndex( string assayName )
        {
            var result = -1;

            for ( int i = 0; i < this.activeRuleInterpretiveAssays.Count; i++ )
            {
                if ( assayName == this.activeRuleInterpretiveAssays[ i ].Name )
                {
                    result = i;
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds all interpretations from the current Ct data. The reference lists checked below
        /// are the ones CollectControlSubruleData filled during the interpretation of this same
        /// sample. When they are empty the means and counts are stored as they are; otherwise the
        /// reference values are appended to them.
        /// </summary>
        public void ApplyRule()
        {
            this.interpretationsBySampleInletKey.Clear();

            foreach ( var sampleCtsAndCallsBySampleInletKey in this.ctsAndCallsBySampleInletKey )
            {
                var (sampleInletKey, (sampleName, signs, interpretation, ctMeans, detectedCounts, formulaValues)) = this.ApplyRule( sampleCtsAndCallsBySampleInletKey );

                if ( this.ReferenceRuleMeanCts != null &&
                     this.ReferenceRuleMeanCts.Count == 0 &&
                     this.ReferenceRuleDetectedCounts != null &&
                     this.ReferenceRuleDetectedCounts.Count == 0 )
                {
                    if ( !this.interpretationsBySampleInletKey.ContainsKey( sampleInletKey ) )
                        this.interpretationsBySampleInletKey.Add( sampleInletKey, ( sampleName, signs, interpretation, ctMeans, detectedCounts, formulaValues ) );
                    else
                        this.interpretationsBySampleInletKey[ sampleInletKey ] = ( sampleName, signs, interpretation, ctMeans, detectedCounts, formulaValues );
                }
                else
                {
                    // Both merged arrays start with this sample's own values, followed by the
                    // reference values in the order the subrule supplied them.
                    var (ctMeans2, detectedCounts2) = this.MergeReferenceRulesData( ctMeans, detectedCounts );
                    if ( !this.interpretationsBySampleInletKey.ContainsKey( sampleInletKey ) )
                        this.interpretationsBySampleInletKey.Add( sampleInletKey, ( sampleName, signs, interpretation, ctMeans2, detectedCounts2, formulaValues ) );
                    else
                        this.interpretationsBySampleInletKey[ sampleInletKey ] = ( sampleName, signs, interpretation, ctMeans2, detectedCounts2, formulaValues );
                }
            }
        }

        /// <summary>
        /// Concatenates without matching by assay name. For example, means [20.1, 25.3] with
        /// reference [30.0] give [20.1, 25.3, 30.0], and the counts are joined the same way.
        /// </summary>
        private (double[] ctMeans, int [] detectecCounts) MergeReferenceRulesData( double [] meanCts, int [] detectedCounts )
        {
            var cts = new List<double>();
            for ( var i = 0; i < meanCts.Length; i++ ) cts.Add( meanCts[ i ] );
            if ( this.ReferenceRuleMeanCts.Count > 0 )
            {
                foreach ( var ct in this.ReferenceRuleMeanCts )
                    cts.Add( ct );
            }
            var counts = new List<int>();
            for ( var i = 0; i < detectedCounts.Length; i++ ) counts.Add( detectedCounts[ i ] );
            if ( this.ReferenceRuleDetectedCounts.Count > 0 )
            {
                foreach ( var count in this.ReferenceRuleDetectedCounts )
                    counts.Add( count );
            }
            return ( cts.ToArray(), counts.ToArray() );
        }

        /// <summary>
        /// This overload does no lookup here: it returns a key and tuple made entirely of nulls.
        /// </summary>
        public virtual (string, (string, Sign[], string, double[], int[], object[])) ApplyRule( string sampleInletKey )
        {
            return ( null, ( null, null, null, null, null, null ) );
        }

        /// <summary>
        /// Unpacks one dictionary entry, runs Interpret on it, and pairs the result with the
        /// entry's key.
        /// </summary>
        public (string sampleInletKey, (string sampleName, Sign[] signs, string interpretation, double[] ctMeans, int[] detectedCounts, object[] formulaValues)) ApplyRule( KeyValuePair<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> sampleCtsAndCalls )
        {
            string key = sampleCtsAndCalls.Key;

            var (sampleName, cts, calls) = sampleCtsAndCalls.Value;

            var (signs, interpretation, ctMeans, detectedCounts, formulaValues) = this.Interpret( key, sampleName, cts, calls );

            return ( key, ( sampleName, signs, interpretation, ctMeans, detectedCounts, formulaValues ) );
        }


        /// <summary>
        /// Returns null arrays and an empty interpretation when the number of Ct lists differs from
        /// the active assay count. Otherwise it computes two sets of means per assay and hands both
        /// to the first subrule whose name equals the sample name. The fifth element returned is
        /// the fourth item from that subrule's Interpret.
        /// </summary>
        public (Sign[] signs, string interpretation, double[] meanCts, int[] detectedCounts, object[] formulaValues) Interpret( string sampleInletKey, string sampleName, List<double>[] cts, List<bool>[] calls )
        {
            // Verify data
            if ( cts.Length != this.activeRuleInterpretiveAssays.Count )
                return ( null, string.Empty, null, null, null );

            (Sign[] signs, double[] meanCts, int[] detectedCounts, double[] meanCts2, int[] detectedCounts2) = this.CalculateFromCtSigns( cts, calls );
            Sign[] retSigns = null;
            string retInterp = string.Empty;
            object[] retFormulaValues = null;
            object[] retRefFormulaValues = null;
            // Formulae and general rule processors are pushed onto the matched subrule on every
            // call, so it always sees this object's current values.
            for ( var i = 0; i < this.controlSubrules.Count; i++ )
            {
                // Exact, case-sensitive comparison; only the first subrule with this name is used.
                if ( this.controlSubrules[ i ].Name == sampleName )
                {
                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    //Pass the formula information to the subrule
                    this.controlSubrules[ i ].Formulae = this.formulae;

                    //Pass the general rule processors to the subrule
                    this.controlSubrules[ i ].GeneralRuleProcessors = this.GeneralRuleProcessors;

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    (retSigns, retFormulaValues, retInterp, retRefFormulaValues) = this.controlSubrules[ i ].Interpret( sampleInletKey, cts, calls, meanCts, meanCts2 );

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    //Collect the data needed for implementing comparison formula
                    this.CollectControlSubruleData( this.controlSubrules[ i ] );

                    //-   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -   -

                    return ( retSigns, retInterp, meanCts, detectedCounts, retRefFormulaValues );
                }
            }

            // Reached when no subrule carries the sample name: the signs are null and the
            // interpretation is empty. In that case the reference lists keep the values from the
            // previous sample.
            return ( retSigns, retInterp, null, null, null );
        }

        /// <summary>
        /// Needs cts and calls to each have at least as many lists as there are active assays. Both
        /// mean-and-count pairs for an assay come from a single CalculateTwoMeans call on that
        /// assay's lists.
        /// </summary>
        private (Sign[] signs, double[] meanCts, int[] detectedCounts, double[] meanCts2, int[] detectedCounts2) CalculateFromCtSigns( List<double>[] cts, List<bool>[] calls )
        {
            var meanCts = new double[ this.activeRuleInterpretiveAssays.Count ];
            var detectedCounts = new int[ this.activeRuleInterpretiveAssays.Count ];
            var meanCts2 = new double[ this.activeRuleInterpretiveAssays.Count ];
            var detectedCounts2 = new int[ this.activeRuleInterpretiveAssays.Count ];
            var signs = new Sign[ this.activeRuleInterpretiveAssays.Count ];
            for ( int i = 0; i < this.activeRuleInterpretiveAssays.Count; i++ )
            {
                (meanCts[ i ], detectedCounts[ i ], meanCts2[ i ], detectedCounts2[ i ]) = DetectedMeanCtsAndCountsProcessor.CalculateTwoMeans( cts[ i ], calls[ i ] );

                // The sign uses the rule names held at this moment, not the copies stored in the
                // subrules.
                var sign = SignCaller.GetSignFromCtsAndCalls( this.activeRuleInterpretiveAssays[ i ], cts[ i ], calls[ i ], this.PositiveRule, this.NegativeRule );
                signs[ i ] = sign;
            }

            return ( signs, meanCts, detectedCounts, meanCts2, detectedCounts2 );
        }

        /// <summary>
        /// Builds a new dictionary holding only entries whose sample name is a control. The list
        /// arrays inside the tuples are shared with the input, not copied.
        /// </summary>
        public Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> FilterByControlName( Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)> moreSamplesCtsAndCallsBySampleInletKey )
        {
            var sampleCtsAndCallsBySampleInletKey = new Dictionary<string, (string sampleName, List<double>[] cts, List<bool>[] calls)>();
            foreach ( var ctsAndCallsBySampleInletKey in moreSamplesCtsAndCallsBySampleInletKey )
            {
                var key = ctsAndCallsBySampleInletKey.Key;
                var (sampleName, cts, calls) = ctsAndCallsBySampleInletKey.Value;
                if ( this.IsControl( sampleName ) ) sampleCtsAndCallsBySampleInletKey.Add( ctsAndCallsBySampleInletKey.Key, ctsAndCallsBySampleInletKey.Value );
            }
            return sampleCtsAndCallsBySampleInletKey;
        }

        /// <summary>
        /// False whenever no subrules were read. Otherwise it does an exact, case-sensitive match
        /// against subrule names.
        /// </summary>
        public bool IsControl( string sampleName )
        {
            var result = false;
            if ( this.controlSubrules.Count < 1 )
                return result;

            foreach ( var controlSubrule in this.controlSubrules )
            {
                if ( sampleName == controlSubrule.Name )
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces all three reference lists with the subrule's data. When an assay name appears
        /// more than once, the first occurrence is kept. The subrule's three lists must each hold
        /// at least as many items as its name list.
        /// </summary>
        private void CollectControlSubruleData( ControlSubrule controlSubrule )
        {
            this.ReferenceRuleActiveInterpretiveAssayNames.Clear();
            this.ReferenceRuleMeanCts.Clear();
            this.ReferenceRuleDetectedCounts.Clear();

            var n = controlSubrule.ReferenceRuleActiveInterpretiveAssayNames.Count;
            for ( var i = 0; i < n; i++ )
            {
                var name = controlSubrule.ReferenceRuleActiveInterpretiveAssayNames[ i ];
                // Names, means and counts are appended together so the three lists stay
                // index-aligned.
                if ( !this.ReferenceRuleActiveInterpretiveAssayNames.Contains( name ) )
                {
                    this.ReferenceRuleActiveInterpretiveAssayNames.Add( name );
                    this.ReferenceRuleMeanCts.Add( controlSubrule.ReferenceRuleMeanCts[ i ] );
                    this.ReferenceRuleDetectedCounts.Add( controlSubrule.ReferenceRuleDetectedCounts[ i ] );
                }
            }
        }
        #endregion
    }
}
