/*
 * Runs the ptmRS site scorer as a sub-node of the search node and prints its per-peptide results.
 * Run registers the node under the search node, sends it the search node's finished call with the
 * PSM data type, and copies its peptide columns into the PSM table when an entity store exists.
 * Columns collects the node's unique-peptide custom data fields. Print then lists each scored PSM
 * with its column values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GARSANO.ptmRSNode;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace GARSANO.Examples.Host
{
    public partial class HostRun
    {
        /// <summary>The ptmRS sub-node of the search node, after it has run.</summary>
        public ptmRSScorerNode PtmRsNode;
    }

    /// <summary>The PTM site scoring step: the ptmRS node runs as a sub-node of the search node, on its PSMs and spectra;
    /// its peptide columns become columns of the PSM table.</summary>
    public static class PtmRsStep
    {
        /// <summary>
        /// Workflow number of the ptmRS node, between the search node and apQuant (3).
        /// </summary>
        public const int PtmRsNodeNumber = 2;

        public static void Run(HostRun run)
        {
            // Without a search node, nothing is scored and run.PtmRsNode stays null.
            if (run.SearchNode == null)
            {
                run.Out.WriteLine("== ptmRS: no search node to score.");
                return;
            }
            var services = run.Services;
            // The node takes the search node's workflow ID, so Columns can match its fields by
            // that ID.
            var node = new ptmRSScorerNode
            {
                ProcessingServices = services,
                WorkflowID = run.SearchNode.WorkflowID,
                ProcessingNodeNumber = PtmRsNodeNumber,
                ProcessingNodeID = PtmRsNodeNumber,
            };
            NodeParameters.Fill(node, run.Overrides);
            node.ProcessingNodeInfo = ProcessingNodeInfo.FromNode(node);
            // The search node is the only parent.
            node.ProcessingNodeInfo.ParentNodes.Add(run.SearchNode.ProcessingNodeInfo);
            services.CurrentWorkflow.Workflow.ProcessingNodes.Add(node.ProcessingNodeInfo);
            run.PtmRsNode = node;

            // The node receives only this finished call; no initialize or all-parents call is
            // made.
            node.OnParentNodeFinished(run.SearchNode, new ResultsArguments("http://thermo.magellan.com/owl/DataTypes/Psms"));

            // The peptide columns are written to the PSM table only when an earlier step created
            // an entity store.
            if (run.EntityDataService != null)
                services.PeptideSpectrumMatchService.WritePeptideCustomDataColumns(run.EntityDataService, node, services.CustomDataService);
            Print(run, node);
        }

        /// <summary>The node's peptide columns, by column name and then peptide ID.</summary>
        public static Dictionary<string, Dictionary<int, object>> Columns(ProcessingServices services, ProcessingNode node)
        {
            // A field is selected when its node number, workflow ID and UniquePeptide target all
            // match the node's. Its values are copied into a new dictionary keyed by peptide ID,
            // so the result does not change when the service's fields change.
            return services.CustomDataService.Fields
                .Where(f => f.ProcessingNodeNumber == node.ProcessingNodeNumber && f.WorkflowID == node.WorkflowID && f.Target == CustomDataTarget.UniquePeptide)
                .ToDictionary(f => f.Name, f => new Dictionary<int, object>(f.Values));
        }

        private static void Print(HostRun run, ProcessingNode node)
        {
            var services = run.Services;
            var columns = Columns(services, node);
            // A peptide counts once even if several columns hold a value for it.
            var ids = new HashSet<int>(columns.Values.SelectMany(c => c.Keys));
            run.Out.WriteLine("== ptmRS (" + node.DisplayName + "): " + ids.Count + " peptides scored");
            foreach (var message in node.Messages.Where(m => m.Item1 == MessageLevel.Error || m.Item1 == MessageLevel.Warning))
                run.Out.WriteLine("  " + message.Item1 + ": " + message.Item2);
            // Only PSMs from the search node whose peptide has at least one ptmRS value are
            // printed.
            var psms = services.PeptideSpectrumMatchService.TargetPsms.Where(p => p.ProcessingNodeNumber == run.SearchNode.ProcessingNodeNumber && ids.Contains(p.Match.PeptideID));
            foreach (var psm in psms.OrderBy(p => p.SpectrumID).ThenBy(p => p.Match.SearchEngineRank))
            {
                var spectrum = services.SpectrumProcessingService.Spectra[psm.SpectrumID];
                // The file name comes from the raw file with the spectrum's file ID; it is null
                // when none matches.
                string file = run.RawFiles.Where(r => r.FileID == spectrum.Header.FileID).Select(r => Path.GetFileNameWithoutExtension(r.Path)).FirstOrDefault();
                run.Out.WriteLine(string.Format("{0} scan {1}: {2} [{3}], rank {4}", file, spectrum.Header.ScanNumbers.FirstOrDefault(), psm.Match.Sequence,
                    PeptideSpectrumMatchService.ModificationsText(psm.Match), psm.Match.SearchEngineRank));
                foreach (var column in columns.Where(c => c.Value.ContainsKey(psm.Match.PeptideID)))
                {
                    object value = column.Value[psm.Match.PeptideID];
                    // Doubles are printed with up to three decimals in the invariant culture;
                    // other values print as they are.
                    run.Out.WriteLine("    {0,-52} {1}", column.Key, value is double ? ((double)value).ToString("0.###", CultureInfo.InvariantCulture) : value);
                }
            }
        }
    }
}
