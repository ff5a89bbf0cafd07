/*
 * Holds per-assay interpretation settings as plain properties with defaults, and it does no
 * validation or calculation, so callers get back exactly what they assign.
 */
using System;
using Pelmemex.BioMark;

namespace Pelmemex.BioMark.BiomarkC19I
{
    /// <summary>
    /// Assay-based interpretation settings
    /// </summary>
    public class InterpretiveAssay
    {
        /// <summary>
        /// Sentinel used only as the starting value of MinimumCtGap.
        /// </summary>
        private const double INVALID_CT_VALUE = 999.0;
        #region Properties
        private string name = String.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Defaults to 32.0, and the setter accepts any double without a range check.
        /// </summary>
        private double maximumPostiveCt = 32.0; 
        public double MaximumPostiveCt
        {
            get { return maximumPostiveCt; }
            set { maximumPostiveCt = value; }
        }
        /// <summary>
        /// Defaults to 2, and zero or negative values are accepted unchanged.
        /// </summary>
        private int numberOfPositives = 2; 
        public int NumberOfPositives
        {
            get { return numberOfPositives; }
            set { numberOfPositives = value; }
        }
        /// <summary>
        /// Starts at the 999.0 sentinel instead of a real gap until a caller assigns one.
        /// </summary>
        private double minimumCtGap = INVALID_CT_VALUE;
        public double MinimumCtGap
        {
            get { return minimumCtGap; }
            set { minimumCtGap = value; }
        }
        private string uncertainZone = "!";
        public string UncertainZone
        {
            get { return uncertainZone; }
            set { uncertainZone = value; }
        }
        private string positiveRule = "Defined Positives";
        public string PositiveRule
        {
            get { return positiveRule; }
            set { positiveRule = value; }
        }
        private string negativeRule = "All Negatives";
        public string NegativeRule
        {
            get { return negativeRule; }
            set { negativeRule = value; }
        }

        #endregion

    }
}
