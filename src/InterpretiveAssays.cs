/*
 * Holds an ordered list of assay definitions, either added one at a time or parsed from
 * comma-separated text. Parsing ignores lines until a row whose first cell is "Assay". It then
 * turns each following row into an assay until it reaches a row with an empty first cell or the
 * end of the stream. Other classes here use positions in this list as assay indices, through the
 * indexer and Count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class InterpretiveAssays
    {
        // Public Properties.
        public List<InterpretiveAssay> InterpretiveAssayList { get { return interpretiveAssays; } }
        public InterpretiveAssay this[int index]
        {
            get
            {
                return interpretiveAssays[index];
            }

            set
            {
                interpretiveAssays[index] = value;
            }
        }

        public int Count { get { return interpretiveAssays.Count; } }

        // Private Members.
        private List<InterpretiveAssay> interpretiveAssays = new List<InterpretiveAssay>();

        // Constructor.
        public InterpretiveAssays() { }

        public InterpretiveAssays(StreamReader streamReader)
        {
            ReadInterpretiveAssays(streamReader);
        }

        // Private Methods.
        /// <summary>
        /// Reads from StreamReader to assemble InterpretiveAssay objects.
        /// </summary>
        /// <param name="streamReader"></param>
        private void ReadInterpretiveAssays(StreamReader streamReader)
        {
            var foundInterpretiveAssayStartLine = false;
            string line; 
            while ((line = streamReader.ReadLine()) != null)
            {
                // Cells are split on every comma, with no handling of quotes.
                var cells = line.Split(',');
                // The "Assay" header row itself is never read as data.
                if (cells[0] == "Assay")
                    foundInterpretiveAssayStartLine = true;
                else if (foundInterpretiveAssayStartLine)
                {
                    // Stops at the first row after the header whose first cell is blank, leaving
                    // the reader just past that row.
                    if (string.IsNullOrEmpty(cells[0]))
                        return;

                    InterpretiveAssay interpretiveAssay = new InterpretiveAssay();
                    interpretiveAssay.Name = cells[0];
                    // Columns are name, maximum positive Ct and number of positives. Numbers
                    // take a '.' decimal point whatever the culture, and bad text throws.
                    interpretiveAssay.MaximumPostiveCt = Convert.ToDouble(cells[1], CultureInfo.InvariantCulture);
                    // A row with fewer than three cells throws. The count is parsed with the
                    // current culture, unlike the Ct.
                    interpretiveAssay.NumberOfPositives = Convert.ToInt32(cells[2]);
                    // Requires at least five cells and a non-empty fourth cell: "N1,38.5,2,3.0,Z"
                    // sets a gap of 3.0 and zone "Z", while a four-cell row sets neither.
                    if (cells.Length > 4 && !string.IsNullOrEmpty(cells[3]))
                    {
                        interpretiveAssay.MinimumCtGap = Convert.ToDouble(cells[3], CultureInfo.InvariantCulture);
                        interpretiveAssay.UncertainZone =cells[4];
                    }

                    interpretiveAssays.Add(interpretiveAssay);
                }
            }
        }


        public void Clear()
        {
            interpretiveAssays.Clear();
        }

        public void Add(InterpretiveAssay interpretiveAssay)
        {
            interpretiveAssays.Add(interpretiveAssay);
        }

        /// <summary>
        /// Compares names exactly and case-sensitively, and returns false for an empty list.
        /// </summary>
        public bool Contains(string name)
        {
            var found = false;
            foreach(var interpretiveAssay in interpretiveAssays)
            {
                if( interpretiveAssay.Name == name )
                {
                    found = true;
                    break;
                }
            }

            return found;
        }
    }

}
