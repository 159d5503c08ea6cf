/*
 * Defines the rows exchanged with Percolator as tab-separated text. InputItem holds eight numeric
 * columns that are mapped through Column attributes. OutputItem holds one row with a variable set
 * of feature columns and can render its own header and data line.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GARSANO.Tools.Csv;
using GARSANO.Tools.Csv.Attributes;

namespace GARSANO.Peakjuggler.Core.Percolator
{
    public class InputItem
    {
        [Column("DeltaT1")]
        public double DeltaT1 { get; set; }

        [Column("DeltaT2")]
        public double DeltaT2 { get; set; }

        [Column("DeltaM1")]
        public double DeltaM1 { get; set; }

        [Column("DeltaM2")]
        public double DeltaM2 { get; set; }

        [Column("F1")]
        public double F1 { get; set; }

        [Column("F2")]
        public double F2 { get; set; }

        [Column("F3")]
        public double F3 { get; set; }

        [Column("Score")]
        public double Score { get; set; }
    }

    public class OutputItem
    {
        [Column("PSMid")]
        public string Id { get; set; }

        [Column("Label")]
        public int Label { get; set; }

        [Column("ScanNr")]
        public int ScanNr { get; set; }

        /// <summary>
        /// Columns matched by the "feature" range are gathered here, keyed by their Column; their
        /// count and order fill the middle of both the header and each data line.
        /// </summary>
        [ColumnRange("feature")]
        public Dictionary<Column, double> Features { get; set; } = new Dictionary<Column, double>();

        [Column("Score")]
        public double Score { get; set; }

        [Column("Peptide")]
        public string Peptide { get; set; }

        [Column("Proteins")]
        public string Proteins { get; set; }

        /// <summary>
        /// Rows that are never given a confidence are written as Low.
        /// </summary>
        [Column("Confidence")]
        public string Confidence { get; set; } = "Low";

        [Column("Spectrum.File")]
        public string RawFile { get; set; }

        [Column("Search.Name")]
        public string SearchName { get; set; }

        /// <summary>
        /// Header order matches GetLine field for field, because both enumerate the same Features
        /// dictionary and its Keys and Values come out in matching order. The header must therefore
        /// come from a row with the same feature keys as the rows written under it.
        /// </summary>
        public string GetTitleLine()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("PSMid\tLabel\tScanNr\t");
            sb.Append(string.Join("\t", Features.Keys.Select(q => q.Name)));
            sb.Append("\tScore\tPeptide\tProteins\tConfidence\tSpectrum.File\tSearch.Name");

            return sb.ToString();
        }

        public string GetLine()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{Id}\t{Label}\t{ScanNr}\t");
            // Values are formatted with the invariant culture, so the decimal separator is always a
            // period regardless of the machine's culture.
            sb.Append(string.Join("\t", Features.Values.Select(v => v.ToString(CultureInfo.InvariantCulture))));
            // Text fields are written as they are, with no quoting or tab escaping; a null string
            // leaves an empty field.
            sb.Append($"\t{Score.ToString(CultureInfo.InvariantCulture)}\t{Peptide}\t{Proteins}\t{Confidence}\t{RawFile}\t{SearchName}");

            return sb.ToString();
        }
    }
}
