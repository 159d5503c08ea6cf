// Stand-in of the host SDK (not the host's code): readers of a search node's target PSMs as MassPeakQueryItems and
// PeptideItems, over the PSM service and the run's spectra.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IPeptideSpectrumMatchService
    {
        IPeptideItemReader GetPeptideItemReader(IWorkflow workflow, ProcessingNodeInfo searchNode);
    }

    public partial interface IPeptideItemReader : IDisposable
    {
        IEnumerable<PeptideItem> ReadPeptideItems(MassPeakQueryItem massPeakQueryItem);
        IEnumerable<PeptideItem> ReadPeptideItems();
    }

    public partial interface IMassPeakQueryItemReaderService
    {
        IEnumerable<MassPeakQueryItem> ReadMassPeakQueryItemsForSearchNodes(IWorkflow workflow, List<ProcessingNodeInfo> searchNodes,
            IdentificationTarget target, SequenceOrigin origin);
        int NumberOfMassPeakQueryItemsForSearchNodes(IWorkflow workflow, List<ProcessingNodeInfo> searchNodes);
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public partial class PeptideSpectrumMatchService : IPeptideSpectrumMatchService
    {
        /// <summary>Set by ProcessingServices: the run's spectra (activation type of each PSM).</summary>
        public SpectrumProcessingService Spectra { get; set; }

        public IPeptideItemReader GetPeptideItemReader(IWorkflow workflow, ProcessingNodeInfo searchNode) =>
            new PeptideItemReader(this, searchNode);

        internal IEnumerable<PersistedPsm> TargetPsmsOf(IEnumerable<ProcessingNodeInfo> searchNodes)
        {
            var numbers = new HashSet<int>(searchNodes.Select(n => n.ProcessingNodeNumber));
            lock (TargetPsms)
                return TargetPsms.Where(p => numbers.Contains(p.ProcessingNodeNumber)).ToList();
        }

        internal MassSpectrum SpectrumOf(int spectrumId)
        {
            MassSpectrum spectrum = null;
            Spectra?.Spectra.TryGetValue(spectrumId, out spectrum);
            return spectrum;
        }
    }

    public partial class PeptideItemReader : IPeptideItemReader
    {
        private readonly PeptideSpectrumMatchService m_service;
        private readonly ProcessingNodeInfo m_searchNode;
        private readonly int? m_mainScoreId;

        public PeptideItemReader(PeptideSpectrumMatchService service, ProcessingNodeInfo searchNode)
        {
            m_service = service;
            m_searchNode = searchNode;
            m_mainScoreId = searchNode.Scores.Where(s => s.IsMainScore).Select(s => (int?)s.ScoreID).FirstOrDefault();
        }

        public IEnumerable<PeptideItem> ReadPeptideItems(MassPeakQueryItem massPeakQueryItem) =>
            m_service.TargetPsmsOf(new[] { m_searchNode }).Where(p => p.SpectrumID == massPeakQueryItem.SpectrumID).Select(ToItem).ToList();

        public IEnumerable<PeptideItem> ReadPeptideItems() => m_service.TargetPsmsOf(new[] { m_searchNode }).Select(ToItem).ToList();

        private PeptideItem ToItem(PersistedPsm psm)
        {
            var match = psm.Match;
            double score;
            var item = new PeptideItem
            {
                PeptideID = match.PeptideID, SpectrumID = psm.SpectrumID, Rank = match.Rank, SearchEngineRank = match.SearchEngineRank,
                Sequence = match.Sequence, ActivationTypes = m_service.SpectrumOf(psm.SpectrumID)?.ScanEvent.ActivationTypes ?? ActivationTypes.None,
                MainScore = m_mainScoreId.HasValue && match.Scores.TryGetValue(m_mainScoreId.Value, out score) ? score : (double?)null,
            };
            foreach (var t in match.TerminalModifications)
            {
                var modification = Modifications.GetById(t.ModificationID);
                bool cTerminal = t.Location == AminoAcidModificationPositionType.AnyC || t.Location == AminoAcidModificationPositionType.ProteinC;
                item.Modifications.Add(new Pair<int, AminoAcidModificationDO>(cTerminal ? match.Sequence.Length - 1 : 0, modification));
            }
            foreach (var m in match.Modifications)
                item.Modifications.Add(new Pair<int, AminoAcidModificationDO>(m.Location, Modifications.GetById(m.ModificationID, m.Kind)));
            return item;
        }

        public void Dispose() { }
    }

    public partial class MassPeakQueryItemReaderService : IMassPeakQueryItemReaderService
    {
        private readonly PeptideSpectrumMatchService m_psms;

        public MassPeakQueryItemReaderService(PeptideSpectrumMatchService psms) { m_psms = psms; }

        /// <summary>One item per spectrum with target PSMs of the nodes, by SpectrumID.</summary>
        public IEnumerable<MassPeakQueryItem> ReadMassPeakQueryItemsForSearchNodes(IWorkflow workflow, List<ProcessingNodeInfo> searchNodes,
            IdentificationTarget target, SequenceOrigin origin)
        {
            foreach (var id in m_psms.TargetPsmsOf(searchNodes).Select(p => p.SpectrumID).Distinct().OrderBy(id => id).ToList())
            {
                var spectrum = m_psms.SpectrumOf(id);
                yield return new MassPeakQueryItem
                {
                    SpectrumID = id,
                    ActivationTypes = spectrum?.ScanEvent.ActivationTypes ?? ActivationTypes.None,
                    Charge = spectrum?.Precursor.Charge ?? 0,
                    MassOverCharge = spectrum?.Precursor.InstrumentDeterminedMonoisotopicMass?.Mass ?? 0,
                };
            }
        }

        public int NumberOfMassPeakQueryItemsForSearchNodes(IWorkflow workflow, List<ProcessingNodeInfo> searchNodes) =>
            m_psms.TargetPsmsOf(searchNodes).Select(p => p.SpectrumID).Distinct().Count();
    }
}
