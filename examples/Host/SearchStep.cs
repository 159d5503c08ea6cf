using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProteomeDiscoverer.MSAmandaSearch;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;

namespace GARSANO.Examples.Host
{
    /// <summary>A raw (spectrum) file of the run: its ID, path and spectra.</summary>
    public class RawFile
    {
        public int FileID;
        public string Path;
        public List<MassSpectrum> Spectra;
    }

    public partial class HostRun
    {
        /// <summary>The services of the processing workflow (one set for all its nodes).</summary>
        public ProcessingServices Services;
        /// <summary>The result store the nodes write their tables to.</summary>
        public MemoryEntityDataService EntityDataService;
        /// <summary>Folder of the run's own files (FASTA copies, digests, node scratch folders).</summary>
        public string WorkDirectory;
        public List<RawFile> RawFiles = new List<RawFile>();
        public List<string> FastaFiles = new List<string>();
        public AmandaPeptideIdentifier SearchNode;
    }

    /// <summary>The search step: the spectrum files node sends the spectra of each raw file to the search node
    /// (AmandaPeptideIdentifier), which searches them against the FASTA file(s) of the data folder.</summary>
    public static class SearchStep
    {
        public const int SearchNodeNumber = 1;

        /// <summary>What the host sets for the example unless given on the command line: the data folder's FASTA
        /// file(s) and the modifications of the example data.</summary>
        public static readonly Dictionary<string, string> HostDefaults = new Dictionary<string, string>
        {
            { "StatMod_1", "Carbamidomethyl" },
            { "DynMod_1", "Phospho" },
            { "DynMod_2", "Oxidation" },
        };

        /// <summary>The node that hands the spectra of the raw files over (the host's spectrum files node).</summary>
        private class SpectrumFilesNode : IProcessingNode
        {
            public ProcessingNodeInfo ProcessingNodeInfo { get; } = new ProcessingNodeInfo { DisplayName = "Spectrum Files", Name = "SpectrumFilesNode" };
            public int ProcessingNodeNumber => 0;
            public string DisplayName => ProcessingNodeInfo.DisplayName;
            public Guid ProcessingNodeGuid => ProcessingNodeInfo.Guid;
        }

        /// <summary>Reads the data folder (raw files as MGF, FASTA) and creates the workflow's services and store.</summary>
        public static void Prepare(HostRun run)
        {
            if (run.Services != null)
                return;
            run.Services = new ProcessingServices();
            run.Services.CurrentWorkflow.Workflow.ResultFileName = "example";
            run.EntityDataService = new MemoryEntityDataService("example");
            run.WorkDirectory = run.WorkDirectory ?? Path.Combine(Path.GetTempPath(), "garsano-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(run.WorkDirectory);

            // The host keeps its own copy of a FASTA file; digests and the decoy database go beside that copy.
            foreach (var fasta in Directory.GetFiles(run.DataFolder, "*.fasta").Where(f => !f.EndsWith("_reversed.fasta")).OrderBy(f => f))
            {
                var copy = Path.Combine(run.WorkDirectory, Path.GetFileName(fasta));
                File.Copy(fasta, copy, true);
                run.FastaFiles.Add(copy);
            }
            int nextSpectrumId = 1;
            foreach (var mgf in Directory.GetFiles(run.DataFolder, "*.mgf").OrderBy(f => f))
            {
                var raw = new RawFile { FileID = run.RawFiles.Count + 1, Path = Path.GetFullPath(mgf) };
                raw.Spectra = MgfReader.Read(mgf, raw.FileID, nextSpectrumId);
                nextSpectrumId += raw.Spectra.Count;
                run.RawFiles.Add(raw);
                run.Services.SpectrumProcessingService.Add(raw.Spectra);
            }
        }

        public static void Run(HostRun run)
        {
            Prepare(run);
            var services = run.Services;
            var workflow = services.CurrentWorkflow.Workflow;

            var node = new AmandaPeptideIdentifier();
            node.ProcessingServices = services;
            node.WorkflowID = workflow.ID;
            node.ProcessingNodeNumber = SearchNodeNumber;
            node.ProcessingNodeID = SearchNodeNumber;
            node.NodeScratchDirectory = Path.Combine(run.WorkDirectory, "scratch" + SearchNodeNumber);
            node.OutputDirectory = run.WorkDirectory;

            var values = new Dictionary<string, string>(HostDefaults, StringComparer.OrdinalIgnoreCase) { { "FastaDatabase", string.Join(";", run.FastaFiles) } };
            foreach (var kv in run.Overrides)
                values[kv.Key] = kv.Value;
            NodeParameters.Fill(node, values);
            string decoy;
            if (values.TryGetValue("DecoySearch", out decoy))
                node.DecoySearch.Value = bool.Parse(decoy);
            node.ProcessingNodeInfo = ProcessingNodeInfo.FromNode(node);
            workflow.ProcessingNodes.Add(node.ProcessingNodeInfo);
            run.SearchNode = node;

            // The spectra of each raw file are one batch; then the parent has finished.
            var source = new SpectrumFilesNode();
            foreach (var raw in run.RawFiles)
                node.OnResultsSent(source, new MassSpectrumCollection(raw.Spectra));
            node.OnParentNodeFinished(source, new ResultsArguments());

            // The host validates the PSMs with the node's default score thresholds, then fills the PSM table.
            var psmService = services.PeptideSpectrumMatchService;
            double strict = ThresholdOf(node.ProcessingNodeInfo, "PeptideValidationPurpose/DefaultStrictScoreThreshold");
            double relaxed = ThresholdOf(node.ProcessingNodeInfo, "PeptideValidationPurpose/DefaultRelaxedScoreThreshold");
            psmService.ValidateByScoreThresholds(node, node.MainPsmScore, strict, relaxed);
            psmService.WriteTargetPsmEntities(run.EntityDataService, node, services.SpectrumProcessingService, services.CustomDataService);

            Print(run, node);
        }

        private static double ThresholdOf(ProcessingNodeInfo info, string purposeDetails)
        {
            var p = info.GetParametersForPurpose(ParameterPurpose.StrictScoreThresholdForPeptideValidation)
                .OfType<DoubleParameter>().FirstOrDefault(x => x.PurposeDetails == purposeDetails);
            return p?.Value ?? 0;
        }

        private static void Print(HostRun run, AmandaPeptideIdentifier node)
        {
            var services = run.Services;
            var psms = services.PeptideSpectrumMatchService.AllPsms.Where(p => p.ProcessingNodeNumber == node.ProcessingNodeNumber).ToList();
            run.Out.WriteLine("== Search (" + node.ProcessingNodeInfo.DisplayName + "): " + run.RawFiles.Sum(r => r.Spectra.Count) + " spectra in " +
                              run.RawFiles.Count + " raw files, " + psms.Count(p => !p.IsDecoy) + " target and " + psms.Count(p => p.IsDecoy) + " decoy PSMs");
            foreach (var message in node.Messages.Where(m => m.Item1 == MessageLevel.Error || m.Item1 == MessageLevel.Warning))
                run.Out.WriteLine("  " + message.Item1 + ": " + message.Item2);
            run.Out.WriteLine(string.Format("{0,-6} {1,6} {2,-42} {3,2} {4,8} {5,4} {6,-6} {7,-7} {8}",
                "file", "scan", "sequence [modifications]", "z", "Amanda", "rank", "kind", "conf.", "proteins"));
            int scoreId = node.MainPsmScore.ScoreID;
            foreach (var psm in psms.OrderBy(p => p.SpectrumID).ThenBy(p => p.IsDecoy).ThenBy(p => p.Match.SearchEngineRank))
            {
                var spectrum = services.SpectrumProcessingService.Spectra[psm.SpectrumID];
                var mods = PeptideSpectrumMatchService.ModificationsText(psm.Match);
                var sequence = psm.Match.Sequence + (mods.Length > 0 ? " [" + mods + "]" : "");
                var proteins = string.Join(", ", psm.Proteins.Select(p => p.Entry != null ? p.ProteinID + " " + p.Entry.Description : p.ProteinID.ToString()));
                double score;
                psm.Match.Scores.TryGetValue(scoreId, out score);
                run.Out.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,-6} {1,6} {2,-42} {3,2} {4,8:F2} {5,4} {6,-6} {7,-7} {8}",
                    Path.GetFileNameWithoutExtension(run.RawFiles.First(r => r.FileID == spectrum.Header.FileID).Path), spectrum.Header.ScanNumbers.FirstOrDefault(),
                    sequence, spectrum.Precursor.Charge, score, psm.Match.SearchEngineRank, psm.IsDecoy ? "decoy" : "target", psm.Match.Confidence, proteins));
            }
        }
    }
}
