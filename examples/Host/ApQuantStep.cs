/*
 * Runs the apQuant MS1 quantification node inside the host by giving it a small workflow of its
 * own and calling its callbacks by hand. Run first points the PSM service at the run's entity
 * store and makes the result file name absolute. It then creates the node, fills its parameters
 * and registers it with two parents: a spectrum files node, and a PSM validator whose own parent
 * is the search node. It hands over the raw files, reports both parents finished and then all
 * parents finished, in that order. Print reads back the entities the node wrote and lists them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Node;
using GARSANO.apQuant.Quantifier;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace GARSANO.Examples.Host
{
    public partial class HostRun
    {
        /// <summary>The apQuant node, after it has run.</summary>
        public ApQuantNode ApQuantNode;
    }

    /// <summary>The MS1 quantification step: the apQuant node gets the run's spectrum files from the spectrum files node and
    /// the validated PSMs of the search (with ptmRS's site probabilities) from the PSM validator; when both parents have
    /// finished it reads the MS1 spectra of every raw file and writes its features, decoy features and alignment rows.</summary>
    public static class ApQuantStep
    {
        /// <summary>
        /// Workflow number of the apQuant node; the validator parent takes the next number, 4.
        /// </summary>
        public const int ApQuantNodeNumber = 3;
        /// <summary>
        /// Data type URI used twice: once for the validator's generated data contract, and once in
        /// the ResultsArguments of the validator's finished call.
        /// </summary>
        private const string ValidatedPsms = "http://thermo.magellan.com/owl/DataTypes/Psms";

        /// <summary>A parent node of apQuant as the host shows it (the spectrum files node, the PSM validator).</summary>
        private class ParentNode : IProcessingNode
        {
            /// <summary>
            /// Each parent gets a new random Guid. Its Name is the display name without spaces, so
            /// "PSM Validator" becomes "PSMValidator", and the given number serves as both node
            /// number and ID.
            /// </summary>
            public ParentNode(string displayName, string category, int number)
            {
                ProcessingNodeInfo = new ProcessingNodeInfo
                {
                    Guid = Guid.NewGuid(), DisplayName = displayName, Name = displayName.Replace(" ", ""), Category = category,
                    ProcessingNodeNumber = number, ProcessingNodeID = number,
                };
            }
            public ProcessingNodeInfo ProcessingNodeInfo { get; }
            /// <summary>
            /// These properties read through to ProcessingNodeInfo, so parents and contracts added
            /// to the info later are seen through the node.
            /// </summary>
            public int ProcessingNodeNumber => ProcessingNodeInfo.ProcessingNodeNumber;
            public string DisplayName => ProcessingNodeInfo.DisplayName;
            public Guid ProcessingNodeGuid => ProcessingNodeInfo.Guid;
        }

        public static void Run(HostRun run)
        {
            // The search node and the entity store both come from earlier steps. Without either,
            // the step prints a note and returns, leaving run.ApQuantNode null.
            if (run.SearchNode == null || run.EntityDataService == null)
            {
                run.Out.WriteLine("== apQuant: no search result to quantify.");
                return;
            }
            var services = run.Services;
            var workflow = services.CurrentWorkflow.Workflow;
            // From here on the PSM service reads PSMs from the run's entity store.
            services.PeptideSpectrumMatchService.EntityStore = run.EntityDataService;
            // The result file of the run lives in the run's folder (apQuant keeps its per-result state by this name).
            if (!Path.IsPathRooted(workflow.ResultFileName ?? ""))
                workflow.ResultFileName = Path.Combine(run.WorkDirectory, (workflow.ResultFileName ?? "result") + ".pdResult");

            // The scratch directory is "scratch3" inside the work directory; output goes to the
            // work directory itself.
            var node = new ApQuantNode
            {
                ProcessingServices = services,
                EntityDataService = run.EntityDataService,
                WorkflowID = workflow.ID,
                ProcessingNodeNumber = ApQuantNodeNumber,
                ProcessingNodeID = ApQuantNodeNumber,
                NodeScratchDirectory = Path.Combine(run.WorkDirectory, "scratch" + ApQuantNodeNumber),
                OutputDirectory = run.WorkDirectory,
            };
            // The score the PSMs are filtered by is chosen in the host from the scores of the workflow's search node.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "PeptideScoreName", run.SearchNode.ProcessingNodeInfo.DisplayName + ": " + run.SearchNode.MainPsmScore.DisplayName },
            };
            // Overrides are applied after the default score name, so a PeptideScoreName=… argument
            // replaces it. Keys compare without regard to case.
            foreach (var kv in run.Overrides)
                values[kv.Key] = kv.Value;
            // Parameters are filled before the node info is built from the node.
            NodeParameters.Fill(node, values);
            node.ProcessingNodeInfo = ProcessingNodeInfo.FromNode(node);

            // The files parent is number 0 and has no parents or contracts. Unlike the validator,
            // it is not added to the workflow's node list.
            var filesNode = new ParentNode("Spectrum Files", "Data Input", 0);
            var validator = new ParentNode("PSM Validator", "PSM Validation", ApQuantNodeNumber + 1);
            validator.ProcessingNodeInfo.GeneratedDataContracts.Add(new ConnectionPointDataContractAttribute("OutgoingPsms", ValidatedPsms)
                { DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated" } });
            // This gives the chain search node → validator → apQuant, alongside files node →
            // apQuant.
            validator.ProcessingNodeInfo.ParentNodes.Add(run.SearchNode.ProcessingNodeInfo);
            node.ProcessingNodeInfo.ParentNodes.Add(filesNode.ProcessingNodeInfo);
            node.ProcessingNodeInfo.ParentNodes.Add(validator.ProcessingNodeInfo);
            workflow.ProcessingNodes.Add(validator.ProcessingNodeInfo);
            workflow.ProcessingNodes.Add(node.ProcessingNodeInfo);
            run.ApQuantNode = node;

            // Each raw file becomes a spectrum file with the same ID and its full path.
            var spectrumFiles = run.RawFiles.Select(r => new SpectrumFile { ID = r.FileID, FullPhysicalFileName = r.Path }).ToList();
            // Calls go in a fixed sequence: initialize, receive the spectrum files from the files
            // parent, files parent finished, validator finished with the PSM data type, then all
            // parents finished.
            node.OnNodeInitialized();
            node.OnResultsSent(filesNode, spectrumFiles);
            node.OnParentNodeFinished(filesNode, new ResultsArguments());
            node.OnParentNodeFinished(validator, new ResultsArguments(ValidatedPsms));
            node.OnAllParentNodesFinished();

            Print(run, node);
        }

        private static void Print(HostRun run, ApQuantNode node)
        {
            var reader = run.EntityDataService.CreateEntityItemReader();
            // Each entity type is read only if the store contains it; otherwise an empty list
            // keeps its count at zero.
            var features = run.EntityDataService.ContainsEntity<aQFeature>() ? reader.ReadAll<aQFeature>().ToList() : new List<aQFeature>();
            var decoys = run.EntityDataService.ContainsEntity<aQDecoyFeature>() ? reader.ReadAll<aQDecoyFeature>().ToList() : new List<aQDecoyFeature>();
            var alignment = run.EntityDataService.ContainsEntity<AqAlignment>() ? reader.ReadAll<AqAlignment>().ToList() : new List<AqAlignment>();

            run.Out.WriteLine("== apQuant (" + node.ProcessingNodeInfo.DisplayName + "): " + features.Count + " features, " + decoys.Count + " decoy features, " +
                              alignment.Count + " alignment rows");
            // Only warnings and errors are echoed.
            foreach (var message in node.Messages.Where(m => m.Item1 == MessageLevel.Error || m.Item1 == MessageLevel.Warning))
                run.Out.WriteLine("  " + message.Item1 + ": " + message.Item2);
            // The column widths here match those of the row format below, so headers line up.
            run.Out.WriteLine(string.Format("{0,-40} {1,2} {2,-10} {3,-6} {4,9} {5,10}", "peptide ion [modifications]", "z", "file", "id by", "apex RT", "area"));
            foreach (var f in features.OrderBy(f => f.Sequence).ThenBy(f => f.charge).ThenBy(f => f.RawFile))
            {
                // The modification text is appended in brackets only when it is not empty.
                var ion = f.Sequence + (string.IsNullOrEmpty(f.Modification) ? "" : " [" + f.Modification + "]");
                // The invariant culture keeps "." as the decimal mark. The area is printed in
                // scientific notation, e.g. 1234567 → 1.235E+06. A missing apex prints "-".
                run.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-40} {1,2} {2,-10} {3,-6} {4,9} {5,10:0.000E+00}",
                    ion, f.charge, Path.GetFileNameWithoutExtension(f.RawFile), f.IdentifiedBy,
                    f.PeakApex.HasValue ? f.PeakApex.Value.ToString("F3", CultureInfo.InvariantCulture) : "-", f.Area));
            }
            // Rows are sorted by source file and then target file.
            foreach (var a in alignment.OrderBy(a => a.FileFrom).ThenBy(a => a.FileTo))
            {
                // D, K and R2 are read by key. When D is missing, only the coefficients are
                // printed.
                object d, k, r2;
                a.TryGetValue("D", out d);
                a.TryGetValue("K", out k);
                a.TryGetValue("R2", out r2);
                run.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "alignment {0} -> {1}: {2}{3}", a.FileFrom, a.FileTo, a.Coefficients,
                    d == null ? "" : string.Format(CultureInfo.InvariantCulture, " (k = {0:F4}, d = {1:F4} min, R2 = {2:F4})", k, d, r2)));
            }
        }
    }
}
