using GARSANO.Tools.Csv.Attributes;

namespace GARSANO.apQuant.Core.Percolator
{
    /// <summary>
    /// Percolator input item
    /// https://github.com/percolator/percolator/wiki/1.-Tutorial Example
    /// </summary>
    public class InputItem
    {
        /// <summary>
        /// Difference in retention time between match and closest peptide in list
        /// </summary>
        [ColumnAttribute("DeltaT1")]
        public double DeltaT1 { get; set; }

        /// <summary>
        /// Second retention-time difference feature, the companion to DeltaT1.
        /// </summary>
        [ColumnAttribute("DeltaT2")]
        public double DeltaT2 { get; set; }

        /// <summary>
        /// Difference in precursor mass to the matching peptide
        /// </summary>
        [ColumnAttribute("DeltaM1")]
        public double DeltaM1 { get; set; }
        /// <summary>
        /// Second precursor-mass difference feature, the companion to DeltaM1.
        /// </summary>
        [ColumnAttribute("DeltaM2")]
        public double DeltaM2 { get; set; }

        /// <summary>
        /// Hyperscore like measure with higher values = better 
        /// </summary>
        [ColumnAttribute("F1")]
        public double F1 { get; set; }
        /// <summary>
        /// Second hyperscore-like feature, the companion to F1.
        /// </summary>
        [ColumnAttribute("F2")]
        public double F2 { get; set; }

        /// <summary>
        /// Very simple metric that reflect the percentage of different amino acids within the peptide (normalized). Less linear peptides when score is higher.
        /// </summary>
        [ColumnAttribute("F3")]
        public double F3 { get; set; }

        /// <summary>
        /// Score column written alongside the features.
        /// </summary>
        [ColumnAttribute("Score")]
        public double Score { get; set; }
    }
}
