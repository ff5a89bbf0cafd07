/*
 * Checks the annotations of a multi-sample run before use. Validate runs three checks in a fixed
 * order and stops at the first that fails, leaving its message in lastError. The assay check
 * compares the interpretive assays' names with AssayNames and the "Name<Tag>" assay inlet labels
 * with Tags. The replicate check counts each tagged name in the tags of the first sample inlet,
 * which a caller must assign through FirstSampleInletTaggedCtsAndCallsBySampleInletKey beforehand.
 * The sample check parses the ';'-separated sample inlet labels and checks their tags against
 * Tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class MoreSamplesValidator
    {
        private string lastError = string.Empty;
        private bool valid = false;

        private InterpretiveAssays interpretiveAssays;
        private List<string> assayNameTagPerInletList;
        private List<string> sampleNameTagPerInletList;

        public List<string> AssayNames { get; set; }
        public List<string> Tags { get; set; }

        /// <summary>
        /// Assigned from outside through the property; ValidateAssayReplicates enumerates its
        /// Value.tags list directly, so it has to be set before Validate reaches that step.
        /// </summary>
        KeyValuePair<string, (string taggedSampleName, List<string> tags, List<double> cts, List<bool> calls)> firstSampleInletTaggedCtsAndCallsBySampleInletKey;

        /// <summary>
        /// Stays false once any check has failed on this instance, since lastError is written only
        /// on failure and never cleared.
        /// </summary>
        public bool Valid => string.IsNullOrEmpty(lastError);

        public string LastError => lastError;
        public KeyValuePair<string, (string taggedSampleName, List<string> tags, List<double> cts, List<bool> calls)> FirstSampleInletTaggedCtsAndCallsBySampleInletKey { get => firstSampleInletTaggedCtsAndCallsBySampleInletKey; set => firstSampleInletTaggedCtsAndCallsBySampleInletKey = value; }

        public MoreSamplesValidator(InterpretiveAssays interpretiveAssays, List<string> assayNameTagPerInletList, List<string> sampleNameTagPerInletList, List<string> assayNames, List<string> tags)
        {
            this.interpretiveAssays = interpretiveAssays;
            this.assayNameTagPerInletList = assayNameTagPerInletList;
            this.sampleNameTagPerInletList = sampleNameTagPerInletList;
            AssayNames = assayNames;
            Tags = tags;
        }

        /// <summary>
        /// Short-circuits: a later check runs only if the earlier ones passed, so lastError holds
        /// the message of the first failure.
        /// </summary>
        public bool Validate()
        {
            bool good = ValidateAssayInletAnnotations();

            if (good)
                good = ValidateAssayReplicates();

            if (good)
               good = ValidateAssaySampleAnnotationsConsistency();

            return good;
        }

        public bool ValidateAssayReplicates()
        {
            // Counts how often each tagged name such as "A<T1>" occurs in the first sample inlet's
            // tags.
            Dictionary<string, int> histogram = new Dictionary<string, int>();
            List<string> tags = firstSampleInletTaggedCtsAndCallsBySampleInletKey.Value.tags;

            foreach (string tag in tags)
            {
                if (!histogram.ContainsKey(tag))
                    histogram.Add(tag, 1);
                else
                    histogram[tag]++;
            }

            // -1 marks that no entry has been seen yet; an empty tags list skips both loops and
            // passes.
            int count = -1;
            string firstAssay = string.Empty;
            string firstTag = string.Empty;
            // Every tagged name must occur as often as the first one enumerated. A<T1>, A<T2>,
            // A<T1>, A<T2> gives counts 2 and 2 and passes; A<T1>, A<T1>, A<T2> gives 2 and 1 and
            // fails.
            foreach (KeyValuePair<string, int> pair in histogram)
            {
                string nameTagPair = pair.Key;
                (string name, string tag) = ParseNameTagPair(nameTagPair);
                int pairCount = pair.Value;

                if (count == -1)
                {
                    count = pairCount;
                    firstAssay = name;
                    firstTag = tag;
                }
                else if (pairCount != count)
                {
                    lastError = "Number of assay-replicates mismatch: (assay = " + name + " tag = " + tag + " count = " + pairCount 
                        + ") and (assay = " + firstAssay + " tag = " + firstTag + " count = " + count + ")";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits at the first '&lt;' and the first '&gt;'. "Sample&lt;PF3&gt;" has '&lt;' at 6 and
        /// '&gt;' at 10, so name is "Sample" and tag is Substring(7, 3) = "PF3". A label without
        /// '&lt;' gives Substring(0, -1), which throws ArgumentOutOfRangeException.
        /// </summary>
        private (string, string) ParseNameTagPair(string nameTagPair)
        {
            //ex format: Sample<PF3>, Sample<TA42>
            int left = nameTagPair.IndexOf('<');
            int right = nameTagPair.IndexOf('>');

            string name = nameTagPair.Substring(0, left);
            string tag = nameTagPair.Substring(left + 1, right - left - 1);
            return (name, tag);
        }

        private bool ValidateAssayInletAnnotations()
        {
            IEnumerable<string> assayNameList = interpretiveAssays.InterpretiveAssayList.Select(e => e.Name);
            // Sorted sequences are compared, so order is ignored but duplicates count: {A, B}
            // matches {B, A} but not {A, A, B}.
            bool equal = assayNameList.OrderBy(e => e).SequenceEqual(AssayNames.OrderBy(e => e));
            if (!equal)
            {
                lastError = "Assays don't contain same number of tags.";
                return false;
            }

            // -1 means no assay has been counted yet; the first assay's entry count becomes the
            // reference that every later assay must match.
            int tagsInLastAssay = -1;
            foreach (string name in AssayNames)
            {
                int tagsInThisAssay = 0;
                List<string> tagsFromAssay = new List<string>();

                // The ordinal prefix test with '<' appended keeps assay "A" from picking up the
                // entries of assay "AB".
                foreach (string assayNameTag in assayNameTagPerInletList)
                {
                    //assayNameTag is string(format: "Assay<Tag>") name for each specific inlet(eg. TARGET1)

                    if(!assayNameTag.StartsWith(name + "<", StringComparison.Ordinal))
                        continue;

                    int left = assayNameTag.IndexOf('<');
                    int right = assayNameTag.IndexOf('>');
                    // Without a '>' the length is negative and Substring throws. "A<>" gives an
                    // empty tag and is rejected below.
                    string tag = assayNameTag.Substring(left + 1, right - left - 1);

                    if (string.IsNullOrEmpty(tag))
                    {
                        lastError = "Assays don't contain same number of tags.";
                        return false;
                    }

                    // Tags are kept distinct here while tagsInThisAssay counts every entry, so
                    // N1<T1>, N1<T2>, N1<T1> gives tags {T1, T2} and a count of 3.
                    if (!tagsFromAssay.Contains(tag))
                        tagsFromAssay.Add(tag);

                    tagsInThisAssay++;
                }

                // Tags is compared with the distinct list, so a Tags list that repeats a tag can
                // never match.
                equal = Tags.OrderBy(e => e).SequenceEqual(tagsFromAssay.OrderBy(e => e));

                if (!equal)
                {
                    lastError = "Assay: " + name + " doesn't contain all tags.";
                    return false;
                }

                if (tagsInLastAssay == -1)
                    tagsInLastAssay = tagsInThisAssay;
                else if (tagsInLastAssay != tagsInThisAssay)
                {
                    lastError = "Assays don't contain the same number of tags.";
                    return false;
                }
            }

            return true;
        }

        private bool ValidateAssaySampleAnnotationsConsistency()
        {
            List<string> foundTags = new List<string>();
            // Each inlet string is a ';'-separated list of "Sample<Tag>" labels; an empty string
            // or a trailing ';' yields an empty label, which fails the bracket check.
            foreach(string allTaggedSampleNamesInTheSampleInlet in sampleNameTagPerInletList)
            {
                List<string> samplesFromSampleTag = new List<string>();
                string[] tags = allTaggedSampleNamesInTheSampleInlet.Split(';');

                foreach(string tag in tags)
                {

                    int left = tag.IndexOf('<');
                    int right = tag.IndexOf('>');

                    // This rejects a missing bracket, an empty "<>" and a '>' that comes before '<'.
                    if (left == -1 || right == -1 || left + 1 >= right)
                    {
                        lastError = "Sample inlet annotation: " + tag + " doesn't contain a proper tag.";
                        return false;
                    }

                    string value = tag.Substring(left + 1, right - left - 1);

                    // foundTags gathers distinct tags across all inlets for the final check, while
                    // samplesFromSampleTag is reset for each inlet. A tag may therefore repeat
                    // across inlets but not within one: "S1<T1>;S2<T1>" fails.
                    if(!foundTags.Contains(value))
                        foundTags.Add(value);

                    if (!samplesFromSampleTag.Contains(value))
                        samplesFromSampleTag.Add(value);
                    else
                    {
                        lastError = "Sample inlet annotation: " + allTaggedSampleNamesInTheSampleInlet + " contains none unique tag " + value + ".";
                        return false;
                    }
                }
            }

            bool good = true;
            // Every tag found in the sample inlets must appear in Tags, though Tags may hold more.
            foreach(string tag in foundTags)
            {
                if(!Tags.Contains(tag))
                {
                    lastError = "Samples contain tags not in the Assays'.";
                    good = false;
                    break;
                }
            }

            return good;
        }

    }
}
