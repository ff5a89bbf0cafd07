/*
 * Plain holder that ties a rule name, an export column and a variable name to one delta-Ct
 * threshold, which stays NaN until it is assigned.
 */
namespace Pelmemex.BioMark.BiomarkC19I
{
    public class DeltaCtThresholdParameters
    {
        public string RuleName = string.Empty;
        // E.g.: 'Detection_N1_Limit'
        public string ExportColumnName = string.Empty;
        // E.g.: 'N1_N2dCt'
        public string VariableName = string.Empty;
        public double DeltaCtThresholdValue = double.NaN;
        public DeltaCtThresholdParameters() { }

    }
}
