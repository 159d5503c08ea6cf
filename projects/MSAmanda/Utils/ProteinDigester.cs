using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace MSAmanda.Utils
{
    /// <summary>
    /// Digests a block of proteins and writes the peptides as a gzip text file PathToSave/SaveName, one line per
    /// peptide: "mass TAB proteinIndex,start,length,missedCleavages,changedAAs". The mass is the neutral unmodified
    /// mass (residues plus water); proteinIndex is the position of the protein in Proteins (the block the search
    /// loads again); B, Z and X are expanded into one line per replacement, the replacements listed in changedAAs.
    /// </summary>
    public class ProteinDigester
    {
        /// <summary>Longest peptide written.</summary>
        public const int MaxPeptideLength = 60;
        /// <summary>Peptides with more ambiguous residues (B, Z, X) than this are not written.</summary>
        public const int MaxAmbiguousResidues = 2;

        private static readonly Dictionary<char, string> Replacements = new Dictionary<char, string>
        {
            { 'B', "ND" }, { 'Z', "QE" }, { 'X', "ACDEFGHIKLMNPQRSTVWY" },
        };

        public Enzyme Enzyme { get; set; }
        public Protein[] Proteins { get; set; }
        public string SaveName { get; set; }
        public string PathToSave { get; set; }
        /// <summary>Position of this block in the whole FASTA file.</summary>
        public int Offset { get; set; }
        public int MissedCleavages { get; set; }
        public bool Mono { get; set; }

        public void DigestProteins()
        {
            Directory.CreateDirectory(PathToSave);
            using (var file = new FileStream(Path.Combine(PathToSave, SaveName), FileMode.Create, FileAccess.Write))
            using (var gzip = new GZipStream(file, CompressionMode.Compress))
            using (var writer = new StreamWriter(gzip))
            {
                for (int p = 0; p < Proteins.Length; p++)
                {
                    foreach (var peptide in Digest(Proteins[p].Sequence))
                        WriteLines(writer, p, Proteins[p].Sequence, peptide.Item1, peptide.Item2, peptide.Item3);
                }
            }
        }

        /// <summary>The peptides of one protein sequence: (start, length, missed cleavages).</summary>
        public List<Tuple<int, int, int>> Digest(string sequence)
        {
            var result = new List<Tuple<int, int, int>>();
            int n = sequence.Length;
            bool unspecific = string.IsNullOrEmpty(Enzyme.CleavageSites) || Enzyme.CleavageSites == "X";
            // cut[i]: the enzyme may cut between residue i-1 and i (0 and n are the protein ends).
            var cut = new bool[n + 1];
            cut[0] = cut[n] = true;
            for (int i = 1; i < n; i++)
                cut[i] = unspecific || IsCleavageSite(sequence, i);
            // A leading methionine may be removed: the peptide after it counts as starting at a protein end.
            var start = (bool[])cut.Clone();
            if (n > 1 && sequence[0] == 'M')
                start[1] = true;
            bool semi = Enzyme.Specificity == Enzyme.CLEAVAGE_SPECIFICITY.SEMI || Enzyme.Specificity == Enzyme.CLEAVAGE_SPECIFICITY.SEMI_CLEAVAGE_SITE;

            for (int s = 0; s < n; s++)
            {
                int missed = 0;
                for (int e = s + 1; e <= n && e - s <= MaxPeptideLength; e++)
                {
                    if (e > s + 1 && cut[e - 1] && !unspecific)
                        missed++;
                    if (missed > MissedCleavages)
                        break;
                    bool specificStart = start[s], specificEnd = cut[e];
                    if (unspecific || (specificStart && specificEnd) || (semi && (specificStart || specificEnd)))
                        result.Add(Tuple.Create(s, e - s, missed));
                }
            }
            return result;
        }

        /// <summary>Whether the enzyme cuts between residue i-1 and i.</summary>
        private bool IsCleavageSite(string sequence, int i)
        {
            string inhibitors = Enzyme.CleavageInhibitors ?? "";
            if (Enzyme.Offset == 1)
                return Enzyme.CleavageSites.IndexOf(sequence[i - 1]) >= 0 && inhibitors.IndexOf(sequence[i]) < 0;
            return Enzyme.CleavageSites.IndexOf(sequence[i]) >= 0 && inhibitors.IndexOf(sequence[i - 1]) < 0;
        }

        private void WriteLines(StreamWriter writer, int proteinIndex, string protein, int start, int length, int missed)
        {
            string peptide = protein.Substring(start, length);
            int ambiguous = peptide.Count(c => Replacements.ContainsKey(c));
            if (ambiguous > MaxAmbiguousResidues)
                return;
            foreach (string variant in Expand(peptide, 0, ""))
            {
                double mass;
                if (!TryCalculateMass(peptide, variant, out mass))
                    return;
                writer.Write(mass.ToString("R", CultureInfo.InvariantCulture));
                writer.Write('\t');
                writer.Write(proteinIndex + "," + start + "," + length + "," + missed + "," + variant);
                writer.Write('\n');
            }
        }

        /// <summary>All replacement strings for the ambiguous residues of the peptide from position i on.</summary>
        private static IEnumerable<string> Expand(string peptide, int i, string prefix)
        {
            int next = peptide.IndexOfAny(new[] { 'B', 'Z', 'X' }, i);
            if (next < 0)
            {
                yield return prefix;
                yield break;
            }
            foreach (char r in Replacements[peptide[next]])
                foreach (string rest in Expand(peptide, next + 1, prefix + r))
                    yield return rest;
        }

        /// <summary>Residues plus water; false for a residue without a mass.</summary>
        private bool TryCalculateMass(string peptide, string replacements, out double mass)
        {
            mass = 2 * (Mono ? ChemicalUtils.Chemicals["H"].MonoMass : ChemicalUtils.Chemicals["H"].AvgMass)
                   + (Mono ? ChemicalUtils.Chemicals["O"].MonoMass : ChemicalUtils.Chemicals["O"].AvgMass);
            int r = 0;
            foreach (char c in peptide)
            {
                char residue = Replacements.ContainsKey(c) ? replacements[r++] : c;
                AminoAcid aa;
                if (!ChemicalUtils.AminoAcids.TryGetValue(residue, out aa))
                    return false;
                mass += Mono ? aa.MonoisotopicMass : aa.AverageMass;
            }
            return true;
        }
    }
}
