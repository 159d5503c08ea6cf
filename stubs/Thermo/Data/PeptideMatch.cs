// Stand-in of the host SDK (not the host's code): peptide matches of a search node and their per-spectrum groups.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Data
{
    /// <summary>One candidate peptide of a spectrum; PeptideID is unique over the run.</summary>
    public partial class PeptideMatch
    {
        public int PeptideID { get; set; }
        public string Sequence { get; set; }
        public short NumberOfIons { get; set; }
        public short NumberOfMatchedIons { get; set; }
        public short MissedCleavages { get; set; }
        /// <summary>Score values by ScoreID.</summary>
        public Dictionary<int, double> Scores { get; } = new Dictionary<int, double>();
        public List<PeptideModification> Modifications { get; } = new List<PeptideModification>();
        public List<PeptideTerminalModification> TerminalModifications { get; } = new List<PeptideTerminalModification>();
        public List<int> ProteinIDs { get; } = new List<int>();
        public int SearchEngineRank { get; set; }
        /// <summary>Rank by the main score (set by CalculateAndAssignRanksAndDeltaScores).</summary>
        public int Rank { get; set; }
        public double DeltaScore { get; set; }
        public double DeltaCn { get; set; }
        public MatchConfidence Confidence { get; set; }

        public void AddProteinID(int id) => ProteinIDs.Add(id);
        public void AddModification(PeptideModification modification) => Modifications.Add(modification);
        public void AddTerminalModification(PeptideTerminalModification modification) => TerminalModifications.Add(modification);
        public void AddScore(int scoreId, double value) => Scores[scoreId] = value;
    }

    /// <summary>The matches of one spectrum.</summary>
    public partial class PeptideSpectrumMatches
    {
        public PeptideSpectrumMatches(int spectrumId, int numberOfPeptideCandidates, List<PeptideMatch> peptideMatches)
        {
            SpectrumID = spectrumId;
            NumberOfPeptideCandidates = numberOfPeptideCandidates;
            PeptideMatches = peptideMatches ?? new List<PeptideMatch>();
        }
        public int SpectrumID { get; }
        public int NumberOfPeptideCandidates { get; }
        public List<PeptideMatch> PeptideMatches { get; }
    }

    public partial class PeptideSpectrumMatchesCollection : List<PeptideSpectrumMatches>
    {
    }
}
