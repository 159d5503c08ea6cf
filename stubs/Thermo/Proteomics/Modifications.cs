// Stand-in of the host SDK (not the host's code): modification types and the host's modification list.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;

namespace Thermo.Magellan.Proteomics
{
    public enum ModificationType { Static, Dynamic }

    public enum AminoAcidModificationPositionType
    {
        Any = 0, PeptideNTerminus = 1, PeptideCTerminus = 2, ProteinNTerminus = 3, ProteinCTerminus = 4,
        Anywhere = Any, AnyN = PeptideNTerminus, AnyC = PeptideCTerminus, ProteinN = ProteinNTerminus, ProteinC = ProteinCTerminus,
    }

    /// <summary>Confidence of a match, ordered from worst to best.</summary>
    public enum MatchConfidence { Unknown = 0, Tentative = 0, Low = 1, Medium = 2, High = 3 }

    /// <summary>One residue a modification can sit on, with the neutral losses it shows there.</summary>
    public partial class AminoAcidModificationTarget
    {
        public AminoAcidModificationTarget(AminoAcidDO aminoAcid, params NeutralLoss[] neutralLosses)
        {
            AminoAcid = aminoAcid;
            NeutralLosses = neutralLosses ?? new NeutralLoss[0];
        }
        public AminoAcidDO AminoAcid { get; }
        public IEnumerable<NeutralLoss> NeutralLosses { get; }
    }

    /// <summary>A modification at a residue position (0-based) of a peptide match.</summary>
    public partial class PeptideModification
    {
        public PeptideModification(int modificationId, int location, bool isSubstitution = false)
        {
            ModificationID = modificationId; Location = location; IsSubstitution = isSubstitution;
        }
        public int ModificationID { get; }
        public int Location { get; }
        public bool IsSubstitution { get; }
        /// <summary>Fixed for a static modification of the search's parameters (added by the PSM service).</summary>
        public ModificationKind Kind { get; set; }
    }

    public partial class PeptideTerminalModification
    {
        public PeptideTerminalModification(int modificationId, AminoAcidModificationPositionType location)
        {
            ModificationID = modificationId; Location = location;
        }
        public int ModificationID { get; }
        public AminoAcidModificationPositionType Location { get; }
    }

    /// <summary>The host's list of modifications (a few common ones; others can be added with Modifications.Add).</summary>
    public static partial class Modifications
    {
        private static readonly NeutralLoss H3PO4 = new NeutralLoss { Name = "H3PO4", Description = "Phosphoric acid", MonoisotopicMass = 97.976896, AvgMass = 97.9952 };

        public static readonly List<AminoAcidModificationDO> All = new List<AminoAcidModificationDO>
        {
            Create(1, "Phospho", "Phosphorylation", 79.966331, 79.9799, 21, "HO3P",
                new AminoAcidModificationTarget(AminoAcids.Get('S'), H3PO4), new AminoAcidModificationTarget(AminoAcids.Get('T'), H3PO4),
                new AminoAcidModificationTarget(AminoAcids.Get('Y'))),
            Create(2, "Oxidation", "Oxidation or Hydroxylation", 15.994915, 15.9994, 35, "O", new AminoAcidModificationTarget(AminoAcids.Get('M'))),
            Create(3, "Carbamidomethyl", "Iodoacetamide derivative", 57.021464, 57.0513, 4, "C2H3NO", new AminoAcidModificationTarget(AminoAcids.Get('C'))),
            Create(4, "Deamidated", "Deamidation", 0.984016, 0.9848, 7, "H(-1)N(-1)O",
                new AminoAcidModificationTarget(AminoAcids.Get('N')), new AminoAcidModificationTarget(AminoAcids.Get('Q'))),
        };

        private static AminoAcidModificationDO Create(int id, string name, string description, double mono, double avg, long unimod, string formula,
            params AminoAcidModificationTarget[] targets)
        {
            return new AminoAcidModificationDO(name, mono, avg, formula, description, targets, name, AminoAcidModificationPositionType.Any, false, unimod, false) { ID = id };
        }

        public static AminoAcidModificationDO Find(string name)
        {
            var m = All.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(x.Abbreviation, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (m == null)
                throw new ArgumentException("Unknown modification '" + name + "'; known: " + string.Join(", ", All.Select(x => x.Name)));
            return m;
        }

        /// <summary>Returns the entry with the same name and targets, or adds the given one with a new ID.</summary>
        public static AminoAcidModificationDO MapOrInsert(AminoAcidModificationDO modification)
        {
            lock (All)
            {
                var key = string.Join(",", modification.ModificationTargets.Select(t => t.AminoAcid.OneLetterCode));
                var found = All.FirstOrDefault(x => x.Name == modification.Name &&
                                                    string.Join(",", x.ModificationTargets.Select(t => t.AminoAcid.OneLetterCode)) == key);
                if (found != null)
                    return found;
                modification.ID = All.Max(x => x.ID) + 1;
                All.Add(modification);
                return modification;
            }
        }

        public static AminoAcidModificationDO GetById(int id) => All.FirstOrDefault(x => x.ID == id);

        private static readonly Dictionary<int, AminoAcidModificationDO> FixedById = new Dictionary<int, AminoAcidModificationDO>();

        /// <summary>The entry as the given kind: a Fixed one is a copy with ModificationKind.Fixed, one per ID.</summary>
        public static AminoAcidModificationDO GetById(int id, ModificationKind kind)
        {
            var m = GetById(id);
            if (m == null || kind != ModificationKind.Fixed)
                return m;
            lock (FixedById)
            {
                AminoAcidModificationDO copy;
                if (!FixedById.TryGetValue(id, out copy))
                    FixedById[id] = copy = new AminoAcidModificationDO(m.Name, m.DeltaMonoisotopicMass, m.DeltaAverageMass, m.Composition,
                        m.Description, m.ModificationTargets.ToArray(), m.Abbreviation, m.PositionType, m.IsSubstitution, m.UnimodAccession, false)
                        { ID = id, ModificationKind = ModificationKind.Fixed };
                return copy;
            }
        }
    }
}
