// Stand-in of the host SDK (not the host's code): the host's read views of a search node's PSMs: one query item per
// spectrum with PSMs (MassPeakQueryItem) and one PeptideItem per peptide match of it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;

namespace Thermo.Magellan.BL.Data
{
    public enum IdentificationTarget { PSM }

    public enum SequenceOrigin { Unique }

    /// <summary>A spectrum that has PSMs: its ID, activation, precursor charge and m/z.</summary>
    public partial class MassPeakQueryItem
    {
        public int SpectrumID { get; set; }
        public ActivationTypes ActivationTypes { get; set; }
        public short Charge { get; set; }
        public double MassOverCharge { get; set; }
    }

    /// <summary>A peptide match of a spectrum; the modification map holds (0-based residue position, modification).</summary>
    public partial class PeptideItem
    {
        public int PeptideID { get; set; }
        public int SpectrumID { get; set; }
        public int Rank { get; set; }
        public int SearchEngineRank { get; set; }
        public string Sequence { get; set; }
        public ActivationTypes ActivationTypes { get; set; }
        /// <summary>Value of the search node's main score (null when the match has none).</summary>
        public double? MainScore { get; set; }
        public List<Pair<int, AminoAcidModificationDO>> Modifications { get; } = new List<Pair<int, AminoAcidModificationDO>>();

        public ReadOnlyCollection<Pair<int, AminoAcidModificationDO>> GetModificationMap() => Modifications.AsReadOnly();
    }
}
