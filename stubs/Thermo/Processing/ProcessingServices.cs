// Stand-in of the host SDK (not the host's code): the services the host hands a node (one set per workflow run),
// plus Get<T>() for a service by its type.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingServices
    {
        public PeptideSpectrumMatchService PeptideSpectrumMatchService { get; set; } = new PeptideSpectrumMatchService();
        public CustomDataService CustomDataService { get; set; } = new CustomDataService();
        public AminoAcidService AminoAcidService { get; set; } = new AminoAcidService();
        public AminoAcidModificationService AminoAcidModificationService { get; set; } = new AminoAcidModificationService();
        public SpectrumProcessingService SpectrumProcessingService { get; set; } = new SpectrumProcessingService();
        public CurrentWorkflowService CurrentWorkflow { get; set; } = new CurrentWorkflowService();

        /// <summary>The property above (or in another part of this class) of that type.</summary>
        public T Get<T>()
        {
            var prop = GetType().GetProperties().FirstOrDefault(p => typeof(T).IsAssignableFrom(p.PropertyType));
            if (prop != null)
                return (T)prop.GetValue(this);
            throw new InvalidOperationException("No service " + typeof(T).Name + " registered");
        }
    }

    /// <summary>The workflow being run and the node parameters written back to it.</summary>
    public partial class CurrentWorkflowService
    {
        public Workflow Workflow { get; set; } = new Workflow();
        public IWorkflow GetWorkflow() => Workflow;

        /// <summary>Parameters a node wrote back, by node number and parameter name.</summary>
        public Dictionary<int, Dictionary<string, Parameter>> UpdatedParameters { get; } = new Dictionary<int, Dictionary<string, Parameter>>();

        public void UpdateProcessingNodeParameters(int processingNodeNumber, int processingNodeId, IDictionary<string, Parameter> parameters, bool persist)
        {
            Dictionary<string, Parameter> d;
            if (!UpdatedParameters.TryGetValue(processingNodeNumber, out d))
                UpdatedParameters[processingNodeNumber] = d = new Dictionary<string, Parameter>();
            foreach (var kv in parameters)
                d[kv.Key] = kv.Value;
            var info = Workflow.ProcessingNodes.FirstOrDefault(n => n.ProcessingNodeNumber == processingNodeNumber);
            if (info != null)
                foreach (var kv in parameters)
                    info.Parameters[kv.Key] = kv.Value;
        }
    }

    public partial class Workflow : IWorkflow
    {
        public int ID { get; set; } = 1;
        public string ResultFileName { get; set; }
        public List<ProcessingNodeInfo> ProcessingNodes { get; set; } = new List<ProcessingNodeInfo>();
        IEnumerable<ProcessingNodeInfo> IWorkflow.ProcessingNodes => ProcessingNodes;
    }

    public partial class AminoAcidService
    {
        public AminoAcidDO GetAminoAcidByOneLetterCode(char code) => AminoAcids.Get(code);
    }

    public partial class AminoAcidModificationService
    {
        public AminoAcidModificationDO MapOrInsertModification(AminoAcidModificationDO modification) => Modifications.MapOrInsert(modification);
        public AminoAcidModificationDO[] GetAllModifications() => Modifications.All.ToArray();
    }

    /// <summary>All spectra of the run's raw files, by SpectrumID.</summary>
    public partial class SpectrumProcessingService
    {
        public Dictionary<int, MassSpectrum> Spectra { get; } = new Dictionary<int, MassSpectrum>();

        public void Add(IEnumerable<MassSpectrum> spectra)
        {
            foreach (var s in spectra)
                Spectra[s.Header.SpectrumID] = s;
        }

        public MassSpectrumCollection ReadSpectraForSpectrumIDs(ProcessingNode node, IEnumerable<int> spectrumIds)
        {
            MassSpectrum s;
            return new MassSpectrumCollection(spectrumIds.Where(id => Spectra.TryGetValue(id, out s)).Select(id => Spectra[id]));
        }
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public partial interface IWorkflow
    {
        int ID { get; }
        string ResultFileName { get; }
        IEnumerable<ProcessingNodeInfo> ProcessingNodes { get; }
    }

    /// <summary>A node that receives results of type T from its parent.</summary>
    public partial interface IResultsSink<T>
    {
        void OnResultsSent(IProcessingNode sender, T results);
    }

    public partial interface IResultsObserver { }
}
