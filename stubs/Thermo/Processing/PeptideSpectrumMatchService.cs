// Stand-in of the host SDK (not the host's code): the PSM service: creates peptide matches, ranks them, and keeps
// what search nodes persist (target and decoy PSMs, their protein links) in memory for the later steps.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;

namespace Thermo.Magellan.BL.Processing
{
    /// <summary>A persisted PSM: one peptide match of one spectrum, from one node.</summary>
    public partial class PersistedPsm
    {
        public int WorkflowID { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public int SpectrumID { get; set; }
        public int NumberOfPeptideCandidates { get; set; }
        public bool IsDecoy { get; set; }
        public PeptideMatch Match { get; set; }
        /// <summary>Proteins linked by TransferAndPersistProteinIdsTargetPsmIds.</summary>
        public List<PersistedProtein> Proteins { get; } = new List<PersistedProtein>();
    }

    /// <summary>A protein of a FASTA file (decoy: of its reversed file) that PSMs were linked to.</summary>
    public partial class PersistedProtein
    {
        public int ProteinID { get; set; }
        public bool IsDecoy { get; set; }
        public FastaFile FastaFile { get; set; }
        public FastaEntry Entry { get; set; }
    }

    public partial class PeptideSpectrumMatchService
    {
        private int m_nextPeptideId = 1;
        private readonly Dictionary<string, List<FastaEntry>> m_fastaCache = new Dictionary<string, List<FastaEntry>>();

        public List<PersistedPsm> TargetPsms { get; } = new List<PersistedPsm>();
        public List<PersistedPsm> DecoyPsms { get; } = new List<PersistedPsm>();
        public IEnumerable<PersistedPsm> AllPsms => TargetPsms.Concat(DecoyPsms);

        /// <summary>Highest DeltaCn a non-first match may have to be kept by ApplyDeltaCnFilter (1 keeps all).</summary>
        public double MaximumDeltaCn { get; set; } = 1.0;

        public PeptideMatch CreatePeptideMatch(string sequence, short numberOfIons, short numberOfMatchedIons, short missedCleavages)
        {
            lock (this)
                return new PeptideMatch
                {
                    PeptideID = m_nextPeptideId++, Sequence = sequence, NumberOfIons = numberOfIons,
                    NumberOfMatchedIons = numberOfMatchedIons, MissedCleavages = missedCleavages,
                };
        }

        private static double MainValue(PeptideMatch m, ProcessingNodeScores.ProcessingNodeScoreInfoBase mainScore)
        {
            double v;
            return m.Scores.TryGetValue(mainScore.ScoreID, out v) ? v : double.NaN;
        }

        /// <summary>Rank by the main score (equal scores share a rank), DeltaScore = (best − score)/best, DeltaCn the same
        /// against the next better score value.</summary>
        public void CalculateAndAssignRanksAndDeltaScores(ProcessingNodeScores.ProcessingNodeScoreInfoBase mainScore, PeptideSpectrumMatches psms)
        {
            bool higherIsBetter = mainScore.Category != ProcessingNodeScores.ScoreCategoryType.LowerIsBetter;
            var values = psms.PeptideMatches.Select(m => MainValue(m, mainScore)).Where(v => !double.IsNaN(v)).Distinct()
                .OrderBy(v => higherIsBetter ? -v : v).ToList();
            if (values.Count == 0) return;
            double best = values[0];
            foreach (var m in psms.PeptideMatches)
            {
                double v = MainValue(m, mainScore);
                int i = values.IndexOf(v);
                m.Rank = i + 1;
                m.DeltaScore = best == 0 ? 0 : Math.Abs(best - v) / Math.Abs(best);
                m.DeltaCn = i == 0 || values[i - 1] == 0 ? 0 : Math.Abs(values[i - 1] - v) / Math.Abs(values[i - 1]);
            }
        }

        /// <summary>Drops matches whose DeltaScore against the best exceeds MaximumDeltaCn.</summary>
        public PeptideSpectrumMatches ApplyDeltaCnFilter(ProcessingNode node, PeptideSpectrumMatches psms)
        {
            return new PeptideSpectrumMatches(psms.SpectrumID, psms.NumberOfPeptideCandidates,
                psms.PeptideMatches.Where(m => m.DeltaScore <= MaximumDeltaCn).ToList());
        }

        /// <summary>Keeps the node's PSMs. As the host does, each match gets the node's static residue modifications
        /// (parameters of purpose FixedModification; the first one set for a residue) on every such residue, kind Fixed.</summary>
        public void Persist(ProcessingNode node, PeptideSpectrumMatchesCollection psms, bool isDecoy)
        {
            var statics = (node.ProcessingNodeInfo?.GetParametersForPurpose(ParameterPurpose.FixedModification) ?? Enumerable.Empty<Parameter>())
                .OfType<ModificationParameter>().Where(p => p.Modification != null && p.Modification.ID != -1)
                .SelectMany(p => p.Acids.Select(a => Tuple.Create(a.OneLetterCode, p.Modification.ID)))
                .GroupBy(t => t.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
            var list = isDecoy ? DecoyPsms : TargetPsms;
            lock (list)
                foreach (var group in psms)
                    foreach (var m in group.PeptideMatches)
                    {
                        for (int i = 0; i < m.Sequence.Length; i++)
                            if (statics.ContainsKey(m.Sequence[i]))
                                m.AddModification(new PeptideModification(statics[m.Sequence[i]], i) { Kind = ModificationKind.Fixed });
                        list.Add(new PersistedPsm
                        {
                            WorkflowID = node.WorkflowID, ProcessingNodeNumber = node.ProcessingNodeNumber, SpectrumID = group.SpectrumID,
                            NumberOfPeptideCandidates = group.NumberOfPeptideCandidates, IsDecoy = isDecoy, Match = m,
                        });
                    }
        }

        /// <summary>Links proteins (by their numeric FASTA identifier) to the PSMs of the given peptide IDs.</summary>
        public void TransferAndPersistProteinIdsTargetPsmIds(ProcessingNode node, IEnumerable<Tuple<int, IEnumerable<int>>> proteinToPeptideIds,
            FastaFile fastaFile, bool isDecoy)
        {
            var psms = (isDecoy ? DecoyPsms : TargetPsms).Where(p => p.ProcessingNodeNumber == node.ProcessingNodeNumber)
                .GroupBy(p => p.Match.PeptideID).ToDictionary(g => g.Key, g => g.ToList());
            var path = isDecoy ? FastaFileReverser.CreateReverseDatabase(fastaFile.FullPhysicalFileName, false) : fastaFile.FullPhysicalFileName;
            List<FastaEntry> entries;
            lock (m_fastaCache)
                if (!m_fastaCache.TryGetValue(path, out entries))
                    m_fastaCache[path] = entries = FastaReader.Read(path);
            foreach (var t in proteinToPeptideIds)
            {
                var protein = new PersistedProtein
                {
                    ProteinID = t.Item1, IsDecoy = isDecoy, FastaFile = fastaFile,
                    Entry = entries.FirstOrDefault(e => e.NumericID == t.Item1),
                };
                foreach (var peptideId in t.Item2.Distinct())
                {
                    List<PersistedPsm> found;
                    if (psms.TryGetValue(peptideId, out found))
                        foreach (var p in found)
                            if (p.Proteins.All(x => x.ProteinID != protein.ProteinID || x.FastaFile != fastaFile))
                                p.Proteins.Add(protein);
                }
            }
        }

        /// <summary>What the host's fixed-threshold PSM validation does: confidence High at or above the strict score
        /// threshold, Medium at or above the relaxed one, else Low (main score of the node's PSMs).</summary>
        public void ValidateByScoreThresholds(ProcessingNode node, ProcessingNodeScores.ProcessingNodeScoreInfoBase mainScore, double strict, double relaxed)
        {
            foreach (var p in AllPsms.Where(p => p.ProcessingNodeNumber == node.ProcessingNodeNumber))
            {
                double v = MainValue(p.Match, mainScore);
                p.Match.Confidence = v >= strict ? MatchConfidence.High : v >= relaxed ? MatchConfidence.Medium : MatchConfidence.Low;
            }
        }
    }
}
