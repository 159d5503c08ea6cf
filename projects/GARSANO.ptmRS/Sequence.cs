/*
 * Models a peptide for scoring. Residues carry a monoisotopic mass from a fixed table and at most
 * one modification, and each terminus carries a modification with a repeat count. Modifications
 * hold their target residues and neutral losses keyed by residue and position. PTMScorer reads
 * residue masses, termini deltas and modifications from these types to build isoforms and fragment
 * masses. It passes per-isoform site arrays instead of changing the residues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSANO.ptmRS
{
    /// <summary>A residue of a peptide with at most one modification.</summary>
    public class AminoAcid
    {
        /// <summary>Monoisotopic residue masses.</summary>
        private static readonly Dictionary<char, double> ResidueMasses = new Dictionary<char, double>
        {
            { 'G', 57.021464 }, { 'A', 71.037114 }, { 'S', 87.032028 }, { 'P', 97.052764 }, { 'V', 99.068414 },
            { 'T', 101.047679 }, { 'C', 103.009185 }, { 'L', 113.084064 }, { 'I', 113.084064 }, { 'N', 114.042927 },
            { 'D', 115.026943 }, { 'Q', 128.058578 }, { 'K', 128.094963 }, { 'E', 129.042593 }, { 'M', 131.040485 },
            { 'H', 137.058912 }, { 'F', 147.068414 }, { 'R', 156.101111 }, { 'Y', 163.063329 }, { 'W', 186.079313 },
            { 'U', 150.953636 }, { 'O', 237.147727 }
        };

        public AminoAcid(char oneLetterCode)
        {
            // Letters are upper-cased first, so lower-case input is accepted; a letter missing
            // from the table throws from the dictionary lookup, which is why ParseAASequence
            // checks IsAminoAcid before constructing.
            OneLetterCode = char.ToUpperInvariant(oneLetterCode);
            // The mass does not include the modification; PTMScorer adds the modification's
            // MassDelta itself.
            MonoisotopicMass = ResidueMasses[OneLetterCode];
        }

        public static bool IsAminoAcid(char oneLetterCode)
        {
            return ResidueMasses.ContainsKey(char.ToUpperInvariant(oneLetterCode));
        }

        public char OneLetterCode { get; private set; }
        public double MonoisotopicMass { get; private set; }
        public AminoAcidModification Modification { get; private set; }

        /// <summary>
        /// Replaces any earlier modification; null removes it.
        /// </summary>
        public void setModification(AminoAcidModification modification)
        {
            Modification = modification;
        }
    }

    /// <summary>The N- or C-terminus of a peptide with its modification (count times).</summary>
    public class Terminus
    {
        public Terminus(FragmentIonTerminalType type)
        {
            Type = type;
        }

        public FragmentIonTerminalType Type { get; private set; }
        public AminoAcidModification Modification { get; private set; }
        public int Count { get; private set; }

        public double MassDelta
        {
            // Delta times count, e.g. delta 1.5 with Count 2 gives 3.0; a terminus without
            // modification adds 0.
            get { return Modification == null ? 0 : Modification.MassDelta * Count; }
        }

        public void setModification(AminoAcidModification modification, int count)
        {
            Modification = modification;
            Count = count;
        }
    }

    /// <summary>A modified peptide. Positions: 0 = N-terminus, 1..Length = residues, Length + 1 = C-terminus.</summary>
    public class AminoAcidSequence
    {
        public AminoAcidSequence(int id, int rank, List<AminoAcid> aminoAcids, Terminus nTerminus, Terminus cTerminus)
        {
            ID = id;
            Rank = rank;
            AminoAcids = aminoAcids;
            // Missing termini become unmodified ones, so NTerminus and CTerminus are never null
            // after construction and their MassDelta can be read directly.
            NTerminus = nTerminus ?? new Terminus(FragmentIonTerminalType.N_Terminal);
            CTerminus = cTerminus ?? new Terminus(FragmentIonTerminalType.C_Terminal);
        }

        public int ID { get; private set; }
        public int Rank { get; private set; }
        public List<AminoAcid> AminoAcids { get; private set; }
        public Terminus NTerminus { get; private set; }
        public Terminus CTerminus { get; private set; }

        public string UnmodifiedSequence
        {
            // Residue letters only, without modifications or termini.
            get { return new string(AminoAcids.Select(w => w.OneLetterCode).ToArray()); }
        }

        /// <summary>Residues from one-letter codes; null when a letter is no amino acid or none is given.</summary>
        public static List<AminoAcid> ParseAASequence(IEnumerable<char> sequence)
        {
            // Returns null for a null input, for any character not in the mass table (spaces or
            // modification marks included) and for an empty sequence.
            if (sequence == null)
                return null;
            List<AminoAcid> result = new List<AminoAcid>();
            foreach (char c in sequence)
            {
                if (!AminoAcid.IsAminoAcid(c))
                    return null;
                result.Add(new AminoAcid(c));
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>(position, modification) of all modifications; with onlyNeutralLossPTMs only those that can lose a neutral at their residue.</summary>
        public List<Tuple<int, AminoAcidModification>> GetModificationAASeqPosPairs(bool onlyNeutralLossPTMs)
        {
            // Residue positions are shifted by 1 to leave 0 for the N-terminus, unlike the 0-based
            // site arrays used by PTMScorer.
            List<Tuple<int, AminoAcidModification>> result = new List<Tuple<int, AminoAcidModification>>();
            // Terminal modifications are left out when only neutral loss modifications are wanted.
            if (NTerminus.Modification != null && !onlyNeutralLossPTMs)
                result.Add(Tuple.Create(0, NTerminus.Modification));
            for (int i = 0; i < AminoAcids.Count; i++)
            {
                AminoAcidModification modification = AminoAcids[i].Modification;
                if (modification == null)
                    continue;
                // Neutral losses are checked for the residue the modification sits on, so the same
                // modification may be kept on one residue and dropped on another.
                if (onlyNeutralLossPTMs && modification.NeutralLosses(AminoAcids[i].OneLetterCode).Count == 0)
                    continue;
                result.Add(Tuple.Create(i + 1, modification));
            }
            if (CTerminus.Modification != null && !onlyNeutralLossPTMs)
                result.Add(Tuple.Create(AminoAcids.Count + 1, CTerminus.Modification));
            return result;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (AminoAcid aminoAcid in AminoAcids)
            {
                // e.g. SAT with a modification named M on S gives S(M)AT.
                builder.Append(aminoAcid.OneLetterCode);
                if (aminoAcid.Modification != null)
                    builder.Append('(').Append(aminoAcid.Modification.Name).Append(')');
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// A modification definition with mass delta, target residues and neutral losses keyed by
    /// residue and position; PTMScorer groups instances by ID.
    /// </summary>
    public class AminoAcidModification
    {
        /// <summary>Residue (and position, -1 = any) at which a neutral loss can happen.</summary>
        public struct TargetInformation
        {
            /// <summary>
            /// The residue is upper-cased so keys built from either case compare equal under the
            /// dictionary's default struct field equality.
            /// </summary>
            public TargetInformation(int position, char aminoAcid)
            {
                Position = position;
                AminoAcid = char.ToUpperInvariant(aminoAcid);
            }

            public int Position;
            public char AminoAcid;
        }

        public class NeutralLoss
        {
            public NeutralLoss(string name, double deltaMass)
            {
                Name = name;
                DeltaMass = deltaMass;
            }

            public string Name { get; private set; }
            public double DeltaMass { get; private set; }

            public override string ToString()
            {
                // Invariant culture keeps the decimal point independent of the current locale.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1})", Name, DeltaMass);
            }
        }

        private readonly Dictionary<TargetInformation, List<NeutralLoss>> neutralLosses;

        public AminoAcidModification(int id, string name, string abbreviation, double massDelta, List<AminoAcid> targets,
                                     Dictionary<TargetInformation, List<NeutralLoss>> neutralLosses)
        {
            ID = id;
            Name = name;
            Abbreviation = abbreviation;
            MassDelta = massDelta;
            // Null targets and losses become empty collections, so IsTarget returns false and
            // NeutralLosses(char) returns an empty list instead of failing.
            TargetAminoAcids = targets ?? new List<AminoAcid>();
            this.neutralLosses = neutralLosses ?? new Dictionary<TargetInformation, List<NeutralLoss>>();
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string Abbreviation { get; private set; }
        public double MassDelta { get; private set; }
        public long UnimodAccession { get; set; }
        public IEnumerable<AminoAcid> TargetAminoAcids { get; private set; }

        public bool IsTarget(char oneLetterCode)
        {
            // Case-insensitive on the queried letter; targets are already upper-case from the
            // AminoAcid constructor.
            return TargetAminoAcids.Any(w => w.OneLetterCode == char.ToUpperInvariant(oneLetterCode));
        }

        /// <summary>All neutral losses of the modification (null when it has none).</summary>
        public List<NeutralLoss> NeutralLosses()
        {
            // Unlike the per-residue overload, this returns null rather than an empty list when
            // there are no losses.
            List<NeutralLoss> result = neutralLosses.Values.SelectMany(w => w).ToList();
            return result.Count > 0 ? result : null;
        }

        /// <summary>Neutral losses possible when the modification sits on this residue.</summary>
        public List<NeutralLoss> NeutralLosses(char oneLetterCode)
        {
            char aminoAcid = char.ToUpperInvariant(oneLetterCode);
            // The position in the key is ignored: every loss registered for this residue, at any
            // position, is returned.
            return neutralLosses.Where(w => w.Key.AminoAcid == aminoAcid).SelectMany(w => w.Value).ToList();
        }

        public void ClearNeutralLosses()
        {
            neutralLosses.Clear();
        }

        public void AddNeutralLosses(TargetInformation target, NeutralLoss neutralLoss)
        {
            List<NeutralLoss> losses;
            // Creates the list for a new target on first use, so repeated calls for one target
            // accumulate losses, duplicates included.
            if (!neutralLosses.TryGetValue(target, out losses))
                neutralLosses.Add(target, losses = new List<NeutralLoss>());
            losses.Add(neutralLoss);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
