// Stand-in of the host SDK (not the host's code): amino acids and modifications as the host's data objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data
{
    public partial class AminoAcidDO
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public char OneLetterCode { get; set; }
        /// <summary>Residue masses.</summary>
        public double MonoisotopicMass { get; set; }
        public double AverageMass { get; set; }
        public string SumFormula { get; set; }
        public override string ToString() => OneLetterCode.ToString();
    }

    /// <summary>The host's amino-acid table (residue masses).</summary>
    public static partial class AminoAcids
    {
        public static readonly Dictionary<char, AminoAcidDO> ByCode = new[]
        {
            A('G', "Glycine", 57.021464, 57.0519, "C2H3NO"), A('A', "Alanine", 71.037114, 71.0788, "C3H5NO"),
            A('S', "Serine", 87.032028, 87.0782, "C3H5NO2"), A('P', "Proline", 97.052764, 97.1167, "C5H7NO"),
            A('V', "Valine", 99.068414, 99.1326, "C5H9NO"), A('T', "Threonine", 101.047679, 101.1051, "C4H7NO2"),
            A('C', "Cysteine", 103.009185, 103.1388, "C3H5NOS"), A('L', "Leucine", 113.084064, 113.1594, "C6H11NO"),
            A('I', "Isoleucine", 113.084064, 113.1594, "C6H11NO"), A('N', "Asparagine", 114.042927, 114.1038, "C4H6N2O2"),
            A('D', "Aspartic acid", 115.026943, 115.0886, "C4H5NO3"), A('Q', "Glutamine", 128.058578, 128.1307, "C5H8N2O2"),
            A('K', "Lysine", 128.094963, 128.1741, "C6H12N2O"), A('E', "Glutamic acid", 129.042593, 129.1155, "C5H7NO3"),
            A('M', "Methionine", 131.040485, 131.1926, "C5H9NOS"), A('H', "Histidine", 137.058912, 137.1411, "C6H7N3O"),
            A('F', "Phenylalanine", 147.068414, 147.1766, "C9H9NO"), A('R', "Arginine", 156.101111, 156.1875, "C6H12N4O"),
            A('Y', "Tyrosine", 163.063329, 163.1760, "C9H9NO2"), A('W', "Tryptophan", 186.079313, 186.2132, "C11H10N2O"),
            A('U', "Selenocysteine", 150.953636, 150.0388, "C3H5NOSe"), A('O', "Pyrrolysine", 237.147727, 237.2982, "C12H19N3O2"),
            A('J', "Leucine or Isoleucine", 113.084064, 113.1594, "C6H11NO"), A('B', "Asparagine or Aspartic acid", 114.534935, 114.5962, ""),
            A('Z', "Glutamine or Glutamic acid", 128.550585, 128.6231, ""), A('X', "Unknown", 0, 0, ""),
        }.Select((a, i) => { a.ID = i + 1; return a; }).ToDictionary(a => a.OneLetterCode);

        private static AminoAcidDO A(char code, string name, double mono, double avg, string formula) =>
            new AminoAcidDO { OneLetterCode = code, Name = name, MonoisotopicMass = mono, AverageMass = avg, SumFormula = formula };

        public static AminoAcidDO Get(char code)
        {
            AminoAcidDO a;
            if (!ByCode.TryGetValue(char.ToUpperInvariant(code), out a))
                throw new ArgumentException("Unknown amino acid '" + code + "'");
            return a;
        }
    }

    public partial class NeutralLoss
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double MonoisotopicMass { get; set; }
        public double AvgMass { get; set; }
    }

    public enum ModificationKind { Dynamic, Fixed }

    /// <summary>A modification of the host's list: mass shift, target residues (with neutral losses), position.</summary>
    public partial class AminoAcidModificationDO
    {
        public AminoAcidModificationDO(string name, double deltaMonoisotopicMass, double deltaAverageMass, string composition, string description,
            AminoAcidModificationTarget[] targets, string abbreviation, AminoAcidModificationPositionType positionType, bool isSubstitution,
            long unimodAccession, bool isCustom)
        {
            Name = name;
            DeltaMonoisotopicMass = deltaMonoisotopicMass;
            DeltaAverageMass = deltaAverageMass;
            Composition = composition;
            Description = description;
            ModificationTargets = targets ?? new AminoAcidModificationTarget[0];
            Abbreviation = string.IsNullOrEmpty(abbreviation) ? name : abbreviation;
            PositionType = positionType;
            IsSubstitution = isSubstitution;
            UnimodAccession = unimodAccession;
            ID = -1;
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public string ModificationName => Name;
        public string Abbreviation { get; set; }
        public string Description { get; set; }
        public string Composition { get; set; }
        public double DeltaMonoisotopicMass { get; set; }
        public double DeltaAverageMass { get; set; }
        public IEnumerable<AminoAcidModificationTarget> ModificationTargets { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
        public bool IsSubstitution { get; set; }
        public long UnimodAccession { get; set; }
        public ModificationKind ModificationKind { get; set; }
        public override string ToString() => Name;
    }
}
