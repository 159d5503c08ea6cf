/*
 * Runs the normalisation node on the protein areas of the consensus step and prints the normalised
 * areas per sample. The step runs only when the store has a protein column whose display name
 * begins with "apQuant Areas". The node is set up in a fixed sequence: parameters from the
 * overrides, InitializeParameters, services and numbers, then a single finished call from its
 * quantifier parent. The result column is then found by the name of the chosen method.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.Examples.Host
{
    /// <summary>
    /// The consensus step after the quantifier: the host runs NormNode (constructor, parameters, services, then
    /// OnParentNodeFinished when its parent, the quantifier, has finished) and prints the normalized protein areas
    /// per sample. NormMethod=sum|"median intensity" chooses the method.
    /// </summary>
    public static class NormStep
    {
        public const int NodeNumber = 30;

        public static void Run(HostRun run)
        {
            var eds = run.EntityDataService;
            // Without the entity store or a protein area column, there is nothing to normalise.
            if (eds == null || !eds.GetProperties<TargetProtein>().Any(p => p.PropertyDescription.DisplayName.StartsWith("apQuant Areas")))
            {
                run.Out.WriteLine("Normalisation: no protein areas, step skipped.");
                return;
            }
            var node = new NormNode.NormNode();
            NodeParameters.Fill(node, run.Overrides);
            // InitializeParameters receives every parameter field of the node, keyed by field
            // name, after the overrides have been filled in.
            node.InitializeParameters(NodeParameters.ParameterFields(node.GetType()).ToDictionary(f => f.Name, f => (Parameter)f.GetValue(node)));
            node.EntityDataService = eds;
            node.ProcessingServices = run.Services;
            node.ProcessingNodeNumber = NodeNumber;
            node.ProcessingNodeID = NodeNumber;
            node.NodeScratchDirectory = Path.GetTempPath();
            // The parent given is the reprocessed quantifier if the quantifier step reprocessed,
            // otherwise the first quantifier, with the "Proteins" data type.
            node.OnParentNodeFinished((IProcessingNode)run.ReprocessedQuantifier ?? run.Quantifier, new ResultsArguments("Proteins"));
            run.Normalisation = node;

            run.Out.WriteLine();
            run.Out.WriteLine("== Consensus step: " + node.DisplayName + " (" + node.NormMethod.Value + ")");
            foreach (var m in node.Messages.Where(m => m.Item1 == MessageLevel.Warning || m.Item1 == MessageLevel.Error))
                run.Out.WriteLine("  " + m.Item1 + ": " + m.Item2.Split('\n').First() + (m.Item2.Contains('\n') ? " " + m.Item2.Split('\n')[1] : ""));
            // The last column named after the method is used, so a later column of the same name
            // is the one printed. With no such column, nothing more is printed.
            var column = eds.GetProperties<TargetProtein>().LastOrDefault(p => p.PropertyDescription.DisplayName == "Normalised Area (" + node.NormMethod.Value + ")");
            if (column == null)
                return;
            run.Out.WriteLine("Normalised protein areas per sample:");
            // Proteins are listed by accession, with "master" only for IsMasterProtein; other
            // master assessments leave the mark blank.
            foreach (var protein in eds.CreateEntityItemReader().ReadAll<TargetProtein>().OrderBy(p => p.Accession))
                run.Out.WriteLine($"  {protein.Accession,-16} {(protein.IsMasterProtein == MasterProteinAssessment.IsMasterProtein ? "master" : ""),-6} " +
                                  string.Join("  ", QuantifierStep.MapValues(eds, column, protein).Select(a => a.Key + " " + a.Value.ToString("0.###e0", CultureInfo.InvariantCulture))));
        }
    }

    public partial class HostRun
    {
        /// <summary>The consensus step's normalisation node.</summary>
        public NormNode.NormNode Normalisation;
    }
}
