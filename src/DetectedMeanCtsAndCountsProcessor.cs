/*
 * Averages Ct values over replicates, pairing each Ct with the call flag at the same position.
 * Calculate returns the mean of the Cts whose call is true, together with how many there were.
 * CalculateTwoMeans also averages every Ct that is not the 999 value. When nothing qualifies, the
 * first method gives NaN and the second gives 999.
 */
using System;
using System.Collections.Generic;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public static class DetectedMeanCtsAndCountsProcessor
    {
        /// <summary>
        /// Tolerance for recognising the invalid value, so a parsed 999.0000000000001 still counts
        /// as invalid.
        /// </summary>
        private static double EPSILON = 1e-12;
        /// <summary>
        /// Ct value this class treats as invalid. CalculateTwoMeans also returns it as the mean
        /// when no entry qualifies.
        /// </summary>
        private static double INVALID_CT_VALUE = 999;

        public static (double, int) Calculate(List<double> cts, List<bool> calls)
        {
            // Cts and calls are paired by index, so their lengths must match before any work is
            // done.
            if (cts.Count != calls.Count)
                throw new Exception("Lists of cts and calls have different lengths.");

            var ctsArray = cts.ToArray();
            var callsArray = calls.ToArray();
            int len = ctsArray.Length;
            double detectedCtsSum = 0d;
            int detectedCount = 0;
            for (int i = 0; i < len; i++)
            {
                if (callsArray[i])
                {
                    // Example: cts [30, 32, 999] with calls [true, true, false] gives (31, 2).
                    detectedCtsSum += cts[i];
                    detectedCount++;

                }
            }

            // Stays NaN when no call is true, for example when every call is false or both lists
            // are empty.
            double meanDetectedCts = double.NaN;
            if (detectedCount > 0)
                meanDetectedCts = detectedCtsSum / detectedCount;

            return (meanDetectedCts, detectedCount);
        }

       

        public static (double, int, double, int) CalculateTwoMeans(List<double> cts, List<bool> calls)
        {
            if (cts.Count != calls.Count)
                throw new Exception("Lists of cts and calls have different lengths.");

            var ctsArray = cts.ToArray();
            var callsArray = calls.ToArray();
            int len = ctsArray.Length;
            // 2 means over the same list.
            double detectedCtsSum = 0d;
            int detectedCount = 0;
            double validCtsSum = 0d;
            int validCtsCount = 0;
            for (int i = 0; i < len; i++)
            {
                if (callsArray[i])
                {
                    detectedCtsSum += cts[i];
                    detectedCount++;
                    
                }
                // The valid mean ignores the calls. For cts [30, 999, 34] with calls [true, false,
                // false], the detected mean is 30 over 1 entry and the valid mean is 32 over 2
                // entries.
                if (!IsInvalidCtValue(cts[i]))
                {
                    validCtsSum += cts[i];
                    validCtsCount++;
                }
            }
            // Unlike Calculate, an empty selection here yields 999 rather than NaN.
            double meanDetectedCts = INVALID_CT_VALUE;
            if (detectedCount > 0)
                meanDetectedCts = detectedCtsSum / detectedCount;

            double meanCts = INVALID_CT_VALUE;
            if (validCtsCount > 0)
                meanCts = validCtsSum / validCtsCount;
            return (meanDetectedCts, detectedCount, meanCts, validCtsCount);
        }

        // Compare doubles within a tolerance.
        private static bool IsInvalidCtValue(double ct)
        {
            return Math.Abs(ct - INVALID_CT_VALUE) < EPSILON;
        }
    }
}
