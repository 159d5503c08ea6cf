/*
 * One Percolator result row. PSMId, score and q-value are bound to columns by name, while Target
 * and Fdr carry no column attribute.
 */
using GARSANO.Tools.Csv.Attributes;

namespace GARSANO.apQuant.Core.Percolator
{
    public class PercolatorResult
    {
        [Column("PSMId")]
        public string PsmId { get; set; }
        [Column("score")]
        public double Score { get; set; }
        [Column("q-value")]
        public double QValue { get; set; }
        public bool Target { get; set; }
        public double Fdr { get; set; }
    }
}
