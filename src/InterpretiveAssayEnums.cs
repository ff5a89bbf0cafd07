/*
 * Sign holds each assay's outcome and the pattern values that subrules match against; Any and the
 * two either-or patterns lie below -1.
 */
namespace Pelmemex.BioMark.BiomarkC19I
{
    public enum IntervalType
    {
        Open,
        Closed
    }

    public enum Sign
    {
        MethodFail = -6,
        Pass = -5,
        IndeterminedOrPositive = -4,
        IndeterminedOrNegative = -3,
        Any = -2,
        Negative = -1,
        Indetermined = 0,
        Positive = 1,
        Retest = 2
    }
}
