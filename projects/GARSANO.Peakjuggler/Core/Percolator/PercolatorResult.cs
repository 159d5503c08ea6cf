/*
 * One Percolator result row mapped by its PSMId, score and q-value columns; Fdr and Target have no
 * Column attribute, and Target starts false.
 */
using GARSANO.Tools.Csv.Attributes;

namespace GARSANO.Peakjuggler.Core.Percolator
{
    public class PercolatorResult
    {
        [Column("PSMId")]
        public string PsmId { get; set; }

        [Column("score")]
        public double Score { get; set; }

        [Column("q-value")]
        public double QValue { get; set; }

        public double Fdr { get; set; }

        public bool Target { get; set; } = false;
    }
}
