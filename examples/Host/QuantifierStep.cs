/*
 * Builds the consensus part of a run and runs the apQuant quantifier node on it, then runs the
 * node again as a reprocessing. Run does nothing unless apQuant features exist. It first gives the
 * workflow a study and input file table, then groups the rank-1 PSMs into peptide groups, proteins
 * and protein groups. Next it runs the node and prints features, quan results, area columns and
 * the file summary. It then reruns the node with a changed inference method and compares protein
 * areas before and after. MapValues and Areas read distribution-map columns, and NormStep also
 * uses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Quantifier;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.Examples.Host
{
    /// <summary>
    /// The consensus step: the host groups the PSMs of the processing result into peptide groups, proteins and
    /// protein groups (as its consensus workflow does before the quantifier), then runs AqQuantifierNode in the host's
    /// order (constructor, parameters, InitializeParameters, services, OnAllParentNodesFinished) and prints what it
    /// wrote. Then it reprocesses the step with another protein inference method (reprocess-InferenceMethod=...,
    /// default "top x per sample") and prints what changed.
    /// </summary>
    public static class QuantifierStep
    {
        /// <summary>
        /// Workflow number of the quantifier node, for both the first run and the reprocessing.
        /// </summary>
        public const int NodeNumber = 20;

        public static void Run(HostRun run)
        {
            var eds = run.EntityDataService;
            // Without apQuant features, neither the quantifier nor the reprocessing runs, and
            // run.Quantifier stays null.
            if (eds == null || !eds.ContainsEntity<aQFeature>())
            {
                run.Out.WriteLine("Quantifier: no apQuant features, consensus step skipped.");
                return;
            }
            // The study and the grouping must exist before the node runs, because the node reads
            // them.
            DefineStudy(run);
            GroupPsms(eds, run.Services);

            run.Quantifier = RunNode(run, run.Overrides, false);
            // The viewers later read this store.
            run.ViewerEntityDataService = eds;
            run.Out.WriteLine();
            run.Out.WriteLine("== Consensus step: " + run.Quantifier.DisplayName);
            PrintMessages(run, run.Quantifier);
            PrintFeatures(run, eds);
            PrintQuanResults(run, eds);
            // The area columns are found by their unique ids. The protein id here is the same one
            // used to compare areas before and after reprocessing.
            PrintGroupAreas<TargetPeptideGroup>(run, eds, "Peptide group areas per sample", "1ECB0B61-AD26-4694-ABF3-8D4550248D51", g => g.Sequence);
            PrintGroupAreas<TargetProtein>(run, eds, "Protein areas per sample (" + run.Quantifier.InferenceMethod.Value + ")", "878EBB74-AAC1-40E6-A055-3E850A5ACAE6", p => p.Accession);
            PrintSummary(run, eds);

            // Reprocessing: the host runs the node again on the result, with a changed parameter.
            var before = Areas<TargetProtein>(eds, "878EBB74-AAC1-40E6-A055-3E850A5ACAE6", p => p.Accession);
            // The override dictionary is copied, so the changed method does not reach
            // run.Overrides or later steps.
            var overrides = new Dictionary<string, string>(run.Overrides, StringComparer.OrdinalIgnoreCase);
            string method;
            // For example, reprocess-InferenceMethod=sum on the command line reruns with "sum";
            // without it, "top x per sample" is used.
            overrides["InferenceMethod"] = run.Overrides.TryGetValue("reprocess-InferenceMethod", out method) ? method : "top x per sample";
            run.ReprocessedQuantifier = RunNode(run, overrides, true);
            run.Out.WriteLine();
            run.Out.WriteLine("== Reprocessing the consensus step: InferenceMethod " + run.Quantifier.InferenceMethod.Value + " -> " + run.ReprocessedQuantifier.InferenceMethod.Value);
            PrintMessages(run, run.ReprocessedQuantifier);
            var after = Areas<TargetProtein>(eds, "878EBB74-AAC1-40E6-A055-3E850A5ACAE6", p => p.Accession);
            // Only proteins and samples present after reprocessing are listed. A value missing
            // before prints "-", e.g. "protein P1 S1: - -> 1.2e5".
            foreach (var protein in after.Keys)
                foreach (var sample in after[protein].Keys)
                {
                    double old;
                    before.TryGetValue(protein, out var oldAreas);
                    var had = oldAreas != null && oldAreas.TryGetValue(sample, out old) ? Format(old) : "-";
                    run.Out.WriteLine($"  protein {protein} {sample}: {had} -> {Format(after[protein][sample])}");
                }
        }

        /// <summary>Creates the node and calls it the way the host does; reprocessing sets IsReprocessing first.</summary>
        public static AqQuantifierNode RunNode(HostRun run, IDictionary<string, string> overrides, bool reprocessing)
        {
            // The calls follow the host's sequence: parameters from the overrides,
            // InitializeParameters with every parameter field, services and numbers, scratch
            // directory, then the single all-parents call.
            var node = new AqQuantifierNode();
            NodeParameters.Fill(node, overrides);
            node.InitializeParameters(NodeParameters.ParameterFields(node.GetType()).ToDictionary(f => f.Name, f => (Parameter)f.GetValue(node)));
            node.EntityDataService = run.EntityDataService;
            node.ProcessingServices = run.Services;
            node.ProcessingNodeNumber = NodeNumber;
            node.ProcessingNodeID = NodeNumber;
            node.WorkflowID = run.Services.CurrentWorkflow.Workflow.ID;
            // Each call gets its own fresh temp directory, so the first run and the reprocessing
            // do not share scratch files.
            node.NodeScratchDirectory = Path.Combine(Path.GetTempPath(), "garsano-quantifier-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(node.NodeScratchDirectory);
            // IsReprocessing is set before OnAllParentNodesFinished, so the node knows which mode
            // it runs in.
            node.IsReprocessing = reprocessing;
            node.OnAllParentNodesFinished();
            return node;
        }

        /// <summary>The study of the run as the host keeps it, where the earlier steps left none: one sample per raw file
        /// (named after the file), the input files in the order of the run, and the table of input files.</summary>
        public static void DefineStudy(HostRun run)
        {
            var analysis = run.Services.CurrentWorkflow.Workflow.AnalysisDefinition;
            // Samples are created only when the study has none, one per raw file, named after the
            // file without extension.
            if (!analysis.StudyDefinition.Samples.Any())
                foreach (var raw in run.RawFiles)
                {
                    var sample = new Sample { Name = Path.GetFileNameWithoutExtension(raw.Path) };
                    sample.FileSet.AddFile(new SampleFile { FileName = raw.Path });
                    analysis.StudyDefinition.Samples.Add(sample);
                    analysis.InputSampleFiles.Add(sample.FileSet);
                }
            // The input file table is registered and filled only once, one row per raw file with
            // its ID and path.
            if (!run.EntityDataService.ContainsEntity<WorkflowInputFile>())
            {
                run.EntityDataService.RegisterEntity<WorkflowInputFile>(0);
                run.EntityDataService.InsertItems(run.RawFiles.Select(raw => new WorkflowInputFile
                    { WorkflowID = run.Services.CurrentWorkflow.Workflow.ID, FileID = raw.FileID, FileName = raw.Path }).ToList());
            }
        }

        /// <summary>
        /// The host's grouping for the consensus step: rank-1 target PSMs with the same sequence and modifications form a
        /// peptide group; each FASTA entry a PSM is linked to becomes a protein; proteins with the same peptide groups form a
        /// protein group (proteins whose peptide groups all belong to a larger protein form none), its first protein by
        /// accession is the master protein. Connections: PSM–peptide group, PSM–protein, peptide group–protein,
        /// protein group–protein, protein group–peptide group, protein group–PSM.
        /// </summary>
        public static void GroupPsms(MemoryEntityDataService eds, ProcessingServices services)
        {
            // Grouping happens once. If peptide groups already exist, the existing result is kept.
            if (eds.ContainsEntity<TargetPeptideGroup>())
                return;
            // Only PSMs of rank 1 or better take part.
            var psms = eds.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>().Where(p => p.SearchEngineRank <= 1).ToList();
            // The FASTA entries of each peptide come from the service's PSMs, keyed by workflow ID
            // and peptide ID; links without an entry are dropped.
            var proteinsOfPsm = services.PeptideSpectrumMatchService.TargetPsms
                .GroupBy(p => Tuple.Create(p.WorkflowID, p.Match.PeptideID))
                .ToDictionary(g => g.Key, g => g.SelectMany(p => p.Proteins).Where(x => x.Entry != null).Select(x => x.Entry).ToList());

            eds.RegisterEntity<TargetPeptideGroup>(0);
            eds.RegisterEntity<TargetProtein>(0);
            eds.RegisterEntity<TargetProteinGroup>(0);

            var groups = new Dictionary<string, TargetPeptideGroup>();
            var psmsOfGroup = new Dictionary<TargetPeptideGroup, List<TargetPeptideSpectrumMatch>>();
            var proteins = new Dictionary<string, TargetProtein>();
            var groupsOfProtein = new Dictionary<TargetProtein, HashSet<TargetPeptideGroup>>();
            var psmsOfProtein = new Dictionary<TargetProtein, List<TargetPeptideSpectrumMatch>>();
            foreach (var psm in psms)
            {
                // For example, sequence "PEPTIDE" with empty modifications gives the key
                // "PEPTIDE|".
                var key = psm.Sequence + "|" + psm.Modifications;
                if (!groups.TryGetValue(key, out var group))
                {
                    // The count is read before the new group is stored, so IDs run 1, 2, 3… in
                    // order of first appearance.
                    groups[key] = group = new TargetPeptideGroup
                    {
                        PeptideGroupID = groups.Count + 1, Sequence = psm.Sequence, Modifications = psm.Modifications, TheoreticalMass = psm.TheoreticalMass,
                    };
                    psmsOfGroup[group] = new List<TargetPeptideSpectrumMatch>();
                }
                psmsOfGroup[group].Add(psm);
                // A PSM with no protein entries stays in its peptide group but links to no
                // protein.
                if (!proteinsOfPsm.TryGetValue(Tuple.Create(psm.WorkflowID, psm.PeptideID), out var entries))
                    continue;
                foreach (var entry in entries)
                {
                    if (!proteins.TryGetValue(entry.Accession, out var protein))
                    {
                        // Proteins are keyed by accession. The ID is the entry's numeric ID, or
                        // the count plus one when it has none.
                        proteins[entry.Accession] = protein = new TargetProtein
                        {
                            UniqueSequenceID = entry.NumericID ?? proteins.Count + 1, Accession = entry.Accession, Description = entry.Description,
                            Sequence = entry.Sequence, MolecularWeight = MolecularWeightKDa(entry.Sequence),
                        };
                        groupsOfProtein[protein] = new HashSet<TargetPeptideGroup>();
                        psmsOfProtein[protein] = new List<TargetPeptideSpectrumMatch>();
                    }
                    groupsOfProtein[protein].Add(group);
                    psmsOfProtein[protein].Add(psm);
                }
            }

            // Protein groups: one per distinct set of peptide groups that is not part of a larger protein's set.
            var sets = groupsOfProtein.GroupBy(kv => string.Join(",", kv.Value.Select(g => g.PeptideGroupID).OrderBy(i => i)))
                .Select(g => Tuple.Create(g.Select(kv => kv.Key).OrderBy(p => p.Accession, StringComparer.Ordinal).ToList(), g.First().Value))
                .ToList();
            var proteinGroups = new List<Tuple<TargetProteinGroup, List<TargetProtein>, HashSet<TargetPeptideGroup>>>();
            // A set is dropped when a strictly larger set contains it. For example, A with {1,2,3}
            // and B with {1,2}: only A's set forms a group. Proteins with identical sets share one
            // group.
            foreach (var set in sets.Where(s => !sets.Any(o => o.Item2.Count > s.Item2.Count && s.Item2.IsSubsetOf(o.Item2))))
            {
                proteinGroups.Add(Tuple.Create(new TargetProteinGroup { ProteinGroupID = proteinGroups.Count + 1 }, set.Item1, set.Item2));
                // Proteins in a set are sorted by ordinal accession, so the first becomes the
                // master and the rest master candidates.
                set.Item1[0].IsMasterProtein = MasterProteinAssessment.Master;
                foreach (var candidate in set.Item1.Skip(1))
                    candidate.IsMasterProtein = MasterProteinAssessment.IsMasterProteinCandidate;
            }
            foreach (var group in groups.Values)
            {
                // A peptide group counts every protein that contains it, but only the protein
                // groups that survived the subset filter.
                group.ParentProteinCount = groupsOfProtein.Count(kv => kv.Value.Contains(group));
                group.ProteinGroupCount = proteinGroups.Count(pg => pg.Item3.Contains(group));
            }
            foreach (var kv in groupsOfProtein)
                kv.Key.PeptideGroupCount = kv.Value.Count;

            // Items are inserted before any Connect call, so each connection joins two stored
            // items.
            eds.InsertItems(groups.Values.ToList());
            eds.InsertItems(proteins.Values.ToList());
            eds.InsertItems(proteinGroups.Select(pg => pg.Item1).ToList());
            foreach (var group in groups.Values)
                foreach (var psm in psmsOfGroup[group])
                    eds.Connect(group, psm);
            foreach (var kv in groupsOfProtein)
            {
                foreach (var group in kv.Value)
                    eds.Connect(kv.Key, group);
                foreach (var psm in psmsOfProtein[kv.Key])
                    eds.Connect(kv.Key, psm);
            }
            foreach (var pg in proteinGroups)
            {
                foreach (var protein in pg.Item2)
                    eds.Connect(pg.Item1, protein);
                foreach (var group in pg.Item3)
                {
                    eds.Connect(pg.Item1, group);
                    // A protein group is linked to the PSMs of each of its peptide groups.
                    foreach (var psm in psmsOfGroup[group])
                        eds.Connect(pg.Item1, psm);
                }
            }
        }

        /// <summary>
        /// Average residue masses in daltons, keyed by one-letter amino acid code.
        /// </summary>
        static readonly Dictionary<char, double> AverageResidueMass = new Dictionary<char, double>
        {
            ['G'] = 57.0519, ['A'] = 71.0788, ['S'] = 87.0782, ['P'] = 97.1167, ['V'] = 99.1326, ['T'] = 101.1051, ['C'] = 103.1388,
            ['L'] = 113.1594, ['I'] = 113.1594, ['N'] = 114.1038, ['D'] = 115.0886, ['Q'] = 128.1307, ['K'] = 128.1741, ['E'] = 129.1155,
            ['M'] = 131.1926, ['H'] = 137.1411, ['F'] = 147.1766, ['R'] = 156.1875, ['Y'] = 163.1760, ['W'] = 186.2132,
        };

        /// <summary>
        /// Sums the residue masses, adds one water (18.0153), and divides by 1000. Unknown letters
        /// add 0. Example: "GA" → (57.0519 + 71.0788 + 18.0153) / 1000 = 0.146146 kDa.
        /// </summary>
        static double MolecularWeightKDa(string sequence) =>
            (sequence.Sum(c => AverageResidueMass.TryGetValue(c, out var m) ? m : 0) + 18.0153) / 1000.0;

        // ---- printing what the node wrote ----

        static string Format(double value) => value.ToString("0.###e0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the first line of each warning or error is printed.
        /// </summary>
        static void PrintMessages(HostRun run, AqQuantifierNode node)
        {
            foreach (var m in node.Messages.Where(m => m.Item1 == MessageLevel.Warning || m.Item1 == MessageLevel.Error))
                run.Out.WriteLine("  " + m.Item1 + ": " + m.Item2.Split('\n')[0]);
        }

        /// <summary>The values of an item in the distribution-map column, by box name.</summary>
        public static Dictionary<string, double> MapValues<T>(IEntityDataService eds, PropertyAccessor<T> column, T item) where T : class
        {
            // The map is found by the column's SpecialValueTypeId; First throws when no map has
            // that id.
            var map = eds.ReportFile.DataDistributionMaps.First(m => m.Id == column.SpecialValueTypeId);
            // An item with no distribution value gives an empty dictionary.
            var value = column.GetValue(item) as DataDistributionValue;
            var result = new Dictionary<string, double>();
            if (value == null)
                return result;
            // Boxes without a value, or with a null value, are left out. The keys are box names,
            // e.g. sample names.
            foreach (var box in map.Boxes)
                if (value.Values.TryGetValue(box.Position, out var v) && v != null)
                    result[box.Name] = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>The per-sample areas of every item of T in the column with the given unique id, by item name.</summary>
        public static Dictionary<string, Dictionary<string, double>> Areas<T>(IEntityDataService eds, string uniqueId, Func<T, string> name) where T : class
        {
            // The unique id compares without regard to case. A missing column gives an empty
            // result.
            var column = eds.GetProperties<T>().FirstOrDefault(p => string.Equals(p.PropertyDescription.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase));
            var result = new Dictionary<string, Dictionary<string, double>>();
            if (column == null)
                return result;
            foreach (var item in eds.CreateEntityItemReader().ReadAll<T>())
                result[name(item)] = MapValues(eds, column, item);
            return result;
        }

        static void PrintFeatures(HostRun run, IEntityDataService eds)
        {
            var reader = eds.CreateEntityItemReader();
            run.Out.WriteLine("Features (score, q-value, confidence):");
            // Features are sorted by search name and then raw file.
            foreach (var f in reader.ReadAll<aQFeature>().OrderBy(f => f.SearchName).ThenBy(f => f.RawFile))
                run.Out.WriteLine($"  {f.Id,4} {f.Sequence,-16} z={f.charge} {Path.GetFileName(f.RawFile),-10} {f.IdentifiedBy,-6} area {Format(f.Area),-9} score {f.Score,7:0.000} q {f.QValue:0.000} {f.Confidence}");
            var decoys = reader.ReadAll<aQDecoyFeature>().ToList();
            // The decoy line appears only when decoy features exist, since Max and Min would fail
            // on an empty list.
            if (decoys.Any())
                run.Out.WriteLine($"Decoy features: {decoys.Count}, best score {decoys.Max(d => d.Score):0.000}, q-values {decoys.Min(d => d.QValue):0.000}..{decoys.Max(d => d.QValue):0.000}");
        }

        static void PrintQuanResults(HostRun run, IEntityDataService eds)
        {
            // The quan result areas are found by the column name "apQuantAreas". Without that
            // column, only the heading is printed.
            var column = eds.GetProperties<aQQuanResult>().FirstOrDefault(p => p.Name == "apQuantAreas");
            run.Out.WriteLine("Quan results (areas per raw file):");
            if (column == null)
                return;
            foreach (var q in eds.CreateEntityItemReader().ReadAll<aQQuanResult>().OrderBy(q => q.SearchName))
                run.Out.WriteLine($"  {q.Id,4} {q.Sequence,-16} z={q.charge} {q.Confidence,-7} " +
                                  string.Join("  ", MapValues(eds, column, q).Select(kv => kv.Key + " " + Format(kv.Value))));
        }

        static void PrintGroupAreas<T>(HostRun run, IEntityDataService eds, string title, string uniqueId, Func<T, string> name) where T : class
        {
            run.Out.WriteLine(title + ":");
            foreach (var kv in Areas(eds, uniqueId, name).OrderBy(kv => kv.Key))
                run.Out.WriteLine($"  {kv.Key,-16} " + string.Join("  ", kv.Value.Select(a => a.Key + " " + Format(a.Value))));
        }

        static void PrintSummary(HostRun run, IEntityDataService eds)
        {
            run.Out.WriteLine("Summary per input file:");
            // Only dynamic columns of the input file table are shown. A value that is not a double
            // prints "-".
            var columns = eds.GetProperties<WorkflowInputFile>().Where(p => p.IsDynamic).ToList();
            foreach (var file in eds.CreateEntityItemReader().ReadAll<WorkflowInputFile>())
                run.Out.WriteLine($"  {Path.GetFileName(file.FileName)}: " + string.Join(", ",
                    columns.Select(c => c.PropertyDescription.DisplayName + " " + (c.GetValue(file) is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : "-"))));
        }
    }

    public partial class HostRun
    {
        /// <summary>The consensus step's quantifier node, and the one of its reprocessing.</summary>
        public AqQuantifierNode Quantifier, ReprocessedQuantifier;
    }
}
