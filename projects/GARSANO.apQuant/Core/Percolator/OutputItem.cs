/*
 * Holds one Percolator-format row and renders it as tab-separated text. GetTitleLine and GetLine
 * emit the same column order: PSMid, Label and ScanNr, then one column per Features entry, then
 * Score through Search.Name. The header names come from this item's own Features keys. Rows
 * therefore line up with a header only if every item has the same features added in the same
 * order.
 */
using GARSANO.Tools.Csv;
using GARSANO.Tools.Csv.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GARSANO.apQuant.Core.Percolator
{
    public class OutputItem
    {
        [ColumnAttribute("PSMid")]
        public string Id { get; set; }
        [ColumnAttribute("Label")]
        public int Label { get; set; }
        [ColumnAttribute("ScanNr")]
        public int ScanNr { get; set; }
        [ColumnAttribute("Score")]
        public double Score { get; set; }
        [ColumnAttribute("Peptide")]
        public string Peptide { get; set; }
        [ColumnAttribute("Proteins")]
        public string Proteins { get; set; }
        /// <summary>
        /// A row is marked "Low" unless Confidence is set.
        /// </summary>
        [ColumnAttribute("Confidence")]
        public string Confidence { get; set; } = "Low";
        [ColumnAttribute("Spectrum.File")]
        public string RawFile { get; set; }
        [ColumnAttribute("Search.Name")]
        public string SearchName { get; set; }
        [ColumnRangeAttribute("feature")]
        public Dictionary<Column, double> Features { get; set; } = new Dictionary<Column, double>();

        /// <summary>
        /// Get the header line for the OutputItems
        /// </summary>
        public string GetTitleLine()
        {
            StringBuilder result = new StringBuilder();
            result.Append("PSMid\tLabel\tScanNr\t");
            // Keys and Values of one Dictionary enumerate in the same order, which keeps header
            // names and row values in step. With no features this appends nothing, so both header
            // and row get an empty column between ScanNr and Score.
            result.Append(String.Join("\t", Features.Keys.Select(q => q.Name)));
            result.Append("\tScore\tPeptide\tProteins\tConfidence\tSpectrum.File\tSearch.Name");
            return result.ToString();
        }

        public string GetLine()
        {
            StringBuilder result = new StringBuilder();
            result.Append($"{ Id }\t{ Label }\t{ ScanNr }\t");
            // NaN is written as "NA"; the other values use the invariant culture's format.
            result.Append(String.Join("\t", Features.Values.Select(val => double.IsNaN(val) ? "NA" : val.ToString(CultureInfo.InvariantCulture))));
            // Score is also written with the invariant culture, but unlike the features a NaN
            // score is not replaced and comes out as "NaN" rather than "NA".
            result.Append($"\t{ Score.ToString(CultureInfo.InvariantCulture) }\t{ Peptide }\t{ Proteins }\t{ Confidence }\t{ RawFile }\t{ SearchName }");
            return result.ToString();
        }
    }
}
