// Stand-in of the host SDK (not the host's code): base class of search nodes. The host sends spectra batch by batch
// (OnResultsSent: FilterSpectra, then OnSpectraSentForSearch) and then tells that all were sent.
using System;
using System.Diagnostics;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Processing.Workflows;

namespace Thermo.Magellan.BL.Processing
{
    public abstract partial class PeptideAndProteinIdentificationNode : ProcessingNode, IResultsSink<MassSpectrumCollection>
    {
        public Stopwatch StopWatchTotalSearchTime { get; } = new Stopwatch();

        /// <summary>Whether the workflow asks for a decoy search (host setting; default true).</summary>
        public BooleanParameter DecoySearch { get; set; } = new BooleanParameter { Name = "DecoySearch", Value = true, IsValueSet = true };

        /// <summary>The node's main PSM score (set when the scores are registered).</summary>
        public ProcessingNodeScoreInfo MainPsmScore { get; set; }

        protected virtual MassSpectrumCollection FilterSpectra(MassSpectrumCollection spectra) => spectra;
        protected virtual void OnSpectraSentForSearch(IProcessingNode sender, MassSpectrumCollection spectra) { }
        protected virtual void OnAllSpectraSentForSearch(IProcessingNode sender, ResultsArguments eventArgs) { }

        /// <summary>A batch of spectra from the parent: filtered, then handed to the search (if any remain).</summary>
        public void OnResultsSent(IProcessingNode sender, MassSpectrumCollection spectra)
        {
            var filtered = FilterSpectra(spectra);
            if (filtered != null && filtered.Count > 0)
                OnSpectraSentForSearch(sender, filtered);
        }

        /// <summary>The parent has sent all spectra.</summary>
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            OnAllSpectraSentForSearch(sender, eventArgs);
            FireProcessingFinishedEvent(new ResultsArguments("Psms"));
        }

        protected void PersistTargetPeptideSpectrumMatches(PeptideSpectrumMatchesCollection psms, bool a, bool b, bool c, object d) =>
            ProcessingServices.PeptideSpectrumMatchService.Persist(this, psms, false);

        protected void PersistDecoyPeptideSpectrumMatches(PeptideSpectrumMatchesCollection psms, bool a, bool b, bool c, object d) =>
            ProcessingServices.PeptideSpectrumMatchService.Persist(this, psms, true);
    }

    /// <summary>Base class of nodes of the consensus (report) workflow.</summary>
    public abstract partial class ReportProcessingNode : ProcessingNode
    {
    }
}
