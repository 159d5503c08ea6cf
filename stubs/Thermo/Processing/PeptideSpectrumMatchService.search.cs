// Stand-in of the host SDK (not the host's code): the host's step after a search has persisted its PSMs: the
// target PSMs become TargetPeptideSpectrumMatch items of the entity store (typed columns from the match and its
// spectrum; the node's scores and its PSM custom data fields as dynamic columns, by display name).
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;

namespace Thermo.Magellan.BL.Processing
{
    public partial class PeptideSpectrumMatchService
    {
        /// <summary>Modifications in the host's text form, e.g. "N-Term(Acetyl); S6(Phospho); M9(Oxidation)" (positions 1-based).</summary>
        public static string ModificationsText(PeptideMatch match)
        {
            var parts = new List<string>();
            foreach (var t in match.TerminalModifications)
            {
                bool cTerminal = t.Location == AminoAcidModificationPositionType.PeptideCTerminus || t.Location == AminoAcidModificationPositionType.ProteinCTerminus;
                parts.Add((cTerminal ? "C-Term(" : "N-Term(") + Modifications.GetById(t.ModificationID)?.Name + ")");
            }
            foreach (var m in match.Modifications.OrderBy(m => m.Location))
                parts.Add(match.Sequence[m.Location] + (m.Location + 1).ToString() + "(" + Modifications.GetById(m.ModificationID)?.Name + ")");
            return string.Join("; ", parts);
        }

        /// <summary>Theoretical MH+ of the match (monoisotopic residues, modifications, water and a proton).</summary>
        public static double TheoreticalMH(PeptideMatch match)
        {
            double mass = 18.0105646837 + 1.007276466812 + match.Sequence.Sum(c => AminoAcids.Get(c).MonoisotopicMass);
            foreach (var m in match.Modifications)
            {
                var mod = Modifications.GetById(m.ModificationID);
                if (mod == null) continue;
                // A substitution modification maps the residue to its target residue.
                mass += mod.IsSubstitution
                    ? mod.ModificationTargets.First().AminoAcid.MonoisotopicMass - AminoAcids.Get(match.Sequence[m.Location]).MonoisotopicMass
                    : mod.DeltaMonoisotopicMass;
            }
            foreach (var t in match.TerminalModifications)
                mass += Modifications.GetById(t.ModificationID)?.DeltaMonoisotopicMass ?? 0;
            return mass;
        }

        /// <summary>Writes the node's target PSMs into the entity store as TargetPeptideSpectrumMatch items.</summary>
        public List<TargetPeptideSpectrumMatch> WriteTargetPsmEntities(IEntityDataService store, ProcessingNode node, SpectrumProcessingService spectra,
            CustomDataService customData)
        {
            var items = new List<TargetPeptideSpectrumMatch>();
            var fields = customData.Fields.Where(f => f.Target == CustomDataTarget.PeptideSpectrumMatch && f.WorkflowID == node.WorkflowID).ToList();
            foreach (var psm in TargetPsms.Where(p => p.ProcessingNodeNumber == node.ProcessingNodeNumber))
            {
                MassSpectrum spectrum;
                spectra.Spectra.TryGetValue(psm.SpectrumID, out spectrum);
                var precursor = spectrum?.Precursor.MonoisotopicPeakCentroids.FirstOrDefault();
                var item = new TargetPeptideSpectrumMatch
                {
                    WorkflowID = psm.WorkflowID,
                    PeptideID = psm.Match.PeptideID,
                    Sequence = psm.Match.Sequence,
                    Modifications = ModificationsText(psm.Match),
                    FirstScan = spectrum?.Header.ScanNumbers.FirstOrDefault() ?? 0,
                    LastScan = spectrum?.Header.ScanNumbers.LastOrDefault() ?? 0,
                    RetentionTime = spectrum?.Header.RetentionTimes.FirstOrDefault() ?? 0,
                    Charge = spectrum?.Precursor.Charge ?? 0,
                    MassOverCharge = precursor?.Position ?? 0,
                    Intensity = precursor?.Intensity ?? 0,
                    TheoreticalMass = TheoreticalMH(psm.Match),
                    SpectrumFileId = spectrum?.Header.FileID ?? 0,
                    IdentifyingNodeNumber = psm.ProcessingNodeNumber,
                    MatchConfidence = psm.Match.Confidence,
                    SearchEngineRank = psm.Match.SearchEngineRank,
                };
                foreach (var score in node.Scores.Values)
                {
                    double v;
                    if (psm.Match.Scores.TryGetValue(score.ScoreID, out v))
                        item.SetValue(score.DisplayName, v);
                }
                foreach (var field in fields)
                {
                    object v;
                    if (field.Values.TryGetValue(psm.Match.PeptideID, out v))
                        item.SetValue(field.Name, v);
                }
                items.Add(item);
            }
            store.InsertItems(items);
            return items;
        }
    }
}
