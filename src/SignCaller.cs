namespace Pelmemex.BioMark.BiomarkC19I
{
    using System.Collections.Generic;

    public static class SignCaller
    {
        /// <summary>
        /// A replicate with Ct at or below MaximumPostiveCt counts as positive when it is called, and
        /// toward neither sign when it is not. Enough positives give Positive; else enough replicates
        /// above MaximumPostiveCt (indeterminateCount) give Negative; otherwise Indetermined.
        /// </summary>
        public static Sign GetSignFromCtsAndCalls(InterpretiveAssay interpretiveAssay, List<double> cts, List<bool> calls, string positiveRule, string negativeRule)
        {
            int detectCount = cts.Count;
            int positiveCount = 0;
            int indeterminateCount = 0;
            int negativeCount = 0;
            Sign sign = Sign.Indetermined;
            for (int index = 0; index < detectCount; index++)
            {
                double cT = cts[index];
                bool call = calls[index];
                // obtain number of positives and indeterminates
                if (cT <= interpretiveAssay.MaximumPostiveCt)
                {
                    if (call == true)
                    {
                        positiveCount++;
                    }
                    else
                    {
                        negativeCount++;
                    }
                }
                else
                {
                    indeterminateCount++;
                }
            }

            int minumumPositiveCount = interpretiveAssay.NumberOfPositives;
            // A single replicate needs one positive, whatever NumberOfPositives says.
            if (detectCount == 1)
            {
                minumumPositiveCount = 1;
            }
            // With "All Positives" every replicate must be positive, e.g. 3 replicates need 3.
            if (positiveRule == "All Positives")
            {
                minumumPositiveCount = detectCount;
            }

            int maximumWithoutNegativeCount = detectCount;
            // With "Any Negative" one above-threshold replicate is enough for Negative; otherwise
            // all must be. Zero replicates give Positive only if the minimum is zero or less, else
            // Negative.
            if(negativeRule == "Any Negative")
            {
                maximumWithoutNegativeCount = 1;
            }

            if (positiveCount >= minumumPositiveCount)
            {
                sign = Sign.Positive;
            }
            else if (indeterminateCount >= maximumWithoutNegativeCount)
            {
                sign = Sign.Negative;
            }
            else
            {
                sign = Sign.Indetermined;
            }
            return sign;
        }
    }
}
