using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using GARSANO.apQuant.Quantifier;
using GARSANO.Examples.Host;
using GARSANO.apQuant.Utils.Inference;
using GARSANO.apQuant.Utils.Normalizing;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>The consensus quantifier (AqQuantifierNode) and the rules it rests on.</summary>
    public class QuantifierTests
    {
        // ---- the job: the consensus step as the example host runs it ----

        const int Wf = 1;
        static readonly string[] Components = { "DeltaT1", "DeltaT2", "DeltaM1", "F1", "F2", "F3", "distF" };

        /// <summary>
        /// What the processing workflow leaves for the consensus step: raw files A (sample S1) and B (sample S2), PSMs with
        /// their proteins, and the apQuant node's tables: key values, target features (areas, score components in the
        /// "apQuant Scores" map) and decoy features. Protein 1 (four tryptic peptides of 8 residues) has AAAAAAAK and
        /// LLLLLLLK in both runs, GGGGGGGR identified in A and matched (MBR) in B, and WWWWWWWK in A with score
        /// components as poor as the decoys'; protein 2 has TTTTTTTR in both runs.
        /// </summary>
        static HostRun ProcessingResult()
        {
            var run = new HostRun { Out = new StringWriter(), Services = new ProcessingServices(), EntityDataService = new MemoryEntityDataService("test") };
            var eds = run.EntityDataService;
            var analysis = run.Services.CurrentWorkflow.Workflow.AnalysisDefinition;
            foreach (var name in new[] { "A", "B" })
            {
                var sample = new Sample { Name = "S" + (name == "A" ? 1 : 2) };
                sample.FileSet.AddFile(new SampleFile { FileName = name + ".raw" });
                analysis.StudyDefinition.Samples.Add(sample);
                analysis.InputSampleFiles.Add(sample.FileSet);
            }
            eds.RegisterEntity<WorkflowInputFile>(0);
            eds.InsertItems(new[] { new WorkflowInputFile { WorkflowID = Wf, FileID = 1, FileName = "A.raw" }, new WorkflowInputFile { WorkflowID = Wf, FileID = 2, FileName = "B.raw" } });

            var proteins = new[]
            {
                new FastaEntry { Accession = "1", Description = "P1", Sequence = "AAAAAAAKGGGGGGGRLLLLLLLKWWWWWWWK" },
                new FastaEntry { Accession = "2", Description = "P2", Sequence = "TTTTTTTR" },
            };
            // PSM id, sequence, file, protein
            var psms = new[] { (1, "AAAAAAAK", 1, 0), (2, "AAAAAAAK", 2, 0), (3, "GGGGGGGR", 1, 0), (4, "LLLLLLLK", 1, 0), (5, "LLLLLLLK", 2, 0),
                               (6, "TTTTTTTR", 1, 1), (7, "TTTTTTTR", 2, 1), (8, "WWWWWWWK", 1, 0) };
            eds.RegisterEntity<TargetPeptideSpectrumMatch>(1);
            eds.InsertItems(psms.Select(p => new TargetPeptideSpectrumMatch { WorkflowID = Wf, PeptideID = p.Item1, Sequence = p.Item2, SpectrumFileId = p.Item3, SearchEngineRank = 1, MatchConfidence = MatchConfidence.High }).ToList());
            foreach (var p in psms)
            {
                var persisted = new PersistedPsm { WorkflowID = Wf, ProcessingNodeNumber = 1, Match = new PeptideMatch { PeptideID = p.Item1, Sequence = p.Item2 } };
                persisted.Proteins.Add(new PersistedProtein { ProteinID = p.Item4 + 1, Entry = proteins[p.Item4] });
                run.Services.PeptideSpectrumMatchService.TargetPsms.Add(persisted);
            }

            eds.RegisterEntity<KeyValueEntity>(2);
            eds.InsertItems(new[] { new KeyValueEntity { WorkflowID = Wf, ID = 1, Key = "hasSearchNodes", BoolValue = true }, new KeyValueEntity { WorkflowID = Wf, ID = 2, Key = "hasCsMs" } });

            // feature id, sequence, file, identified by, PSM ids, area, score component level
            var features = new[] { (1, "AAAAAAAK", 1, "MS/MS", "1", 1e6, 0.10), (2, "AAAAAAAK", 2, "MS/MS", "2", 3e6, 0.11), (3, "GGGGGGGR", 1, "MS/MS", "3", 2e6, 0.12),
                                   (4, "GGGGGGGR", 2, "MBR", "3", 4e6, 0.13), (5, "LLLLLLLK", 1, "MS/MS", "4", 5e5, 0.14), (6, "LLLLLLLK", 2, "MS/MS", "5", 1.5e6, 0.15),
                                   (7, "TTTTTTTR", 1, "MS/MS", "6", 8e5, 0.16), (8, "TTTTTTTR", 2, "MS/MS", "7", 6e5, 0.17), (9, "WWWWWWWK", 1, "MS/MS", "8", 9e5, 3.7) };
            eds.RegisterEntity<aQFeature>(2);
            var targetMap = PDUtils.MakeMap<double>("apQuant Scores", Components, "aQFeature apQuant Scores", eds.ReportFile);
            var targetScores = PDUtils.CreatePropertyForMap<aQFeature>(eds, 2, targetMap, false);
            var targetItems = features.Select(f => new aQFeature
            {
                WorkflowID = Wf, Id = f.Item1, Sequence = f.Item2, SearchName = f.Item2 + "_2", charge = 2, SpectrumFileID = f.Item3, RawFile = (f.Item3 == 1 ? "A" : "B") + ".raw",
                IdentifiedBy = f.Item4, PeptideIds = f.Item5, Area = f.Item6, MinMz = 500 + f.Item1, MaxMz = 500.01 + f.Item1, FWHM = 0.1, RMSD = 0.05,
            }).ToList();
            eds.InsertItems(targetItems);
            var values = new EntityPropertyValues<aQFeature>(eds, targetScores);
            foreach (var (item, f) in targetItems.Zip(features, Tuple.Create))
                values.Add(item, ScoreValue(targetMap, f.Item7));
            eds.UpdateItems(values);

            eds.RegisterEntity<aQDecoyFeature>(2);
            var decoyMap = PDUtils.MakeMap<double>("apQuant Scores", Components, "aQDecoyFeature apQuant Scores", eds.ReportFile);
            var decoyScores = PDUtils.CreatePropertyForMap<aQDecoyFeature>(eds, 2, decoyMap, false);
            var decoys = Enumerable.Range(1, 6).Select(i => new aQDecoyFeature
            {
                WorkflowID = Wf, Id = i, Sequence = "DECOY", SearchName = "DECOY" + i, SpectrumFileID = 1 + i % 2, RawFile = (i % 2 == 0 ? "A" : "B") + ".raw", PeptideIds = "1", Area = 1e5,
            }).ToList();
            eds.InsertItems(decoys);
            var decoyValues = new EntityPropertyValues<aQDecoyFeature>(eds, decoyScores);
            foreach (var d in decoys)
                decoyValues.Add(d, ScoreValue(decoyMap, 2.5 + 0.5 * d.Id));
            eds.UpdateItems(decoyValues);
            return run;
        }

        static DataDistributionValue ScoreValue(DataDistributionMap<double> map, double level)
        {
            var value = map.CreateValue();
            for (int c = 0; c < Components.Length; c++)
                map.SetValue(value, c + 1, level + 0.003 * c);
            return value;
        }

        static Dictionary<string, double> AreasOf<T>(HostRun run, string name, string uniqueId, Func<T, string> key) where T : class =>
            QuantifierStep.Areas(run.EntityDataService, uniqueId, key)[name];

        const string PeptideGroupAreas = "1ECB0B61-AD26-4694-ABF3-8D4550248D51", ProteinAreas = "878EBB74-AAC1-40E6-A055-3E850A5ACAE6";

        [Fact]
        public void TheConsensusStepScoresQuantifiesAndReprocessesAsTheHostRunsIt()
        {
            var run = ProcessingResult();
            run.Overrides["reprocess-InferenceMethod"] = "top x per sample";
            QuantifierStep.Run(run);
            var output = run.Out.ToString();
            var eds = run.EntityDataService;
            var reader = eds.CreateEntityItemReader();
            Assert.DoesNotContain("Error", output);

            // Scoring: the good targets beat every decoy (q-value 0, High, the lowest of them at the 1% cut-off too);
            // WWWWWWWK scores below two of the six decoys: q-value 2/9, Low.
            var features = reader.ReadAll<aQFeature>().ToDictionary(f => f.Id);
            var decoys = reader.ReadAll<aQDecoyFeature>().ToList();
            var good = features.Values.Where(f => f.Id <= 8).ToList();
            Assert.True(good.Min(f => f.Score) > decoys.Max(d => d.Score));
            Assert.All(good, f => Assert.Equal(MatchConfidence.High, f.Confidence));
            Assert.All(good, f => Assert.Equal(0, f.QValue));
            Assert.Equal(2, decoys.Count(d => d.Score > features[9].Score));
            Assert.Equal(MatchConfidence.Low, features[9].Confidence);
            Assert.Equal(2 / 9.0, features[9].QValue, 12);
            Assert.All(decoys, d => Assert.True(d.QValue >= 1 / 8.0));

            // Quan results: one per search name, carrying the features' areas and identification per raw file.
            var results = reader.ReadAll<aQQuanResult>().ToDictionary(q => q.Sequence);
            Assert.Equal(5, results.Count);
            var resultAreas = eds.GetProperties<aQQuanResult>().First(p => p.Name == "apQuantAreas");
            Assert.Equal(new Dictionary<string, double> { ["A"] = 2e6, ["B"] = 4e6 }, QuantifierStep.MapValues(eds, resultAreas, results["GGGGGGGR"]));
            Assert.Equal(new Dictionary<string, double> { ["A"] = 9e5 }, QuantifierStep.MapValues(eds, resultAreas, results["WWWWWWWK"]));
            var resultIds = eds.GetProperties<aQQuanResult>().First(p => p.Name == "apQuantIDs");
            Assert.Equal(new Dictionary<string, double> { ["A"] = 2, ["B"] = 1 }, QuantifierStep.MapValues(eds, resultIds, results["GGGGGGGR"]));

            // Peptide groups: the sums of their confident results per sample.
            Assert.Equal(new Dictionary<string, double> { ["S1"] = 2e6, ["S2"] = 4e6 }, AreasOf<TargetPeptideGroup>(run, "GGGGGGGR", PeptideGroupAreas, g => g.Sequence));
            Assert.Equal(new Dictionary<string, double> { ["S1"] = 5e5, ["S2"] = 1.5e6 }, AreasOf<TargetPeptideGroup>(run, "LLLLLLLK", PeptideGroupAreas, g => g.Sequence));
            Assert.Equal(new Dictionary<string, double> { ["S1"] = 0, ["S2"] = 0 }, AreasOf<TargetPeptideGroup>(run, "WWWWWWWK", PeptideGroupAreas, g => g.Sequence));

            // Proteins after reprocessing with "top x per sample": the average of the 3 largest peptide areas per sample.
            Assert.Equal(new Dictionary<string, double> { ["S1"] = 3.5e6 / 3, ["S2"] = 8.5e6 / 3 }, AreasOf<TargetProtein>(run, "1", ProteinAreas, p => p.Accession));
            Assert.Equal(new Dictionary<string, double> { ["S1"] = 8e5, ["S2"] = 6e5 }, AreasOf<TargetProtein>(run, "2", ProteinAreas, p => p.Accession));
            // ... first (default iBAQ) the sum over the 4 theoretical tryptic peptides of 7 or more residues.
            Assert.Contains("protein 1 S1: 8.75e5 -> 1.167e6", output);
            Assert.Contains("protein 1 S2: 2.125e6 -> 2.833e6", output);
        }

        [Fact]
        public void AGroupingFactorSumsTheFilesOfItsOwnOptionOnly()
        {
            var run = ProcessingResult();
            var study = run.Services.CurrentWorkflow.Workflow.AnalysisDefinition.StudyDefinition;
            var factor = new Factor { Name = "Condition", IsGroupingFactor = true };
            factor.FactorOptions.AddRange(new[] { new FactorOption { ValueString = "g1" }, new FactorOption { ValueString = "g2" } });
            study.Factors.Add(factor);
            for (int i = 0; i < 2; i++)
            {
                study.Samples[i].IsVirtual = true;
                study.Samples[i].FactorValues.Add(new FactorValue(factor, factor.FactorOptions[i]));
            }
            QuantifierStep.Run(run);
            Assert.Equal(new Dictionary<string, double> { ["g1"] = 2e6, ["g2"] = 4e6, ["S1"] = 2e6, ["S2"] = 4e6 }, AreasOf<TargetPeptideGroup>(run, "GGGGGGGR", PeptideGroupAreas, g => g.Sequence));
        }

        // ---- q-values and confidence cut-offs (the node's FDR rules) ----

        static T CallStatic<T>(string name, params object[] args) =>
            (T)typeof(AqQuantifierNode).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void FdrIsTheRunningDecoyToTargetRatioAndTheCutoffTheLowestScoreBelowIt()
        {
            var forward = new[] { 5.0, 4, 3, 2 };
            var decoy = new[] { 3.5, 1 };
            var fdr = CallStatic<System.Collections.IList>("CalculateFdrValues", forward, decoy).Cast<object>()
                .Select(o => (double)o.GetType().GetProperty("Fdr").GetValue(o)).ToList();
            Assert.Equal(new[] { 0, 0, 0.5, 1 / 3.0, 0.25, 0.5 }, fdr, new ToleranceComparer(1e-12));

            Assert.Equal(4.0, CallStatic<double>("CalculateScoreCutoff", forward, decoy, 0.01));
            Assert.Equal(2.0, CallStatic<double>("CalculateScoreCutoff", forward, decoy, 0.3));
            // No score reaches an FDR below the cut-off: the fixed cut-off 100 (nothing is confident).
            Assert.Equal(100.0, CallStatic<double>("CalculateScoreCutoff", new[] { 1.0 }, new[] { 2.0 }, 0.01));
        }

        // ---- protein inference: rows are samples, columns peptides ----

        static readonly List<List<double>> Areas = new List<List<double>>
        {
            new List<double> { 1e6, 2e6, 4e6, 0 },
            new List<double> { 2e6, 4e6, 8e6, 1e6 },
        };

        [Fact]
        public void EachInferenceMethodCombinesThePeptideAreasOfASample()
        {
            // iBAQ: the sum of all peptide areas divided by the number of theoretical peptides.
            Assert.Equal(new[] { 7e6 / 2, 15e6 / 2 }, new IbaqInference().InferProteinValuesSum(Areas, 2, out var all));
            Assert.All(all, row => Assert.Equal(new[] { 0, 1, 2, 3 }, row));

            // top x per sample: the x largest positive areas of each sample.
            Assert.Equal(new[] { 3e6, 6e6 }, new Top3ColsumInference().InferProteinValuesAverage(Areas, 2, out var perSample));
            Assert.Equal(new[] { 2, 1 }, perSample[0].OrderByDescending(i => i));

            // top x over all samples: the x peptides largest over all samples, the same ones in every sample.
            Assert.Equal(new[] { 6e6, 12e6 }, new Top3RowsumInference().InferProteinValuesSum(Areas, 2, out var overAll));
            Assert.Equal(overAll[0], overAll[1]);
            // ... a sample without any of them (a protein seen in one sample only) gets 0.
            var oneSample = new List<List<double>> { new List<double> { 1e6, 2e6 }, new List<double> { 0, 0 } };
            Assert.Equal(new[] { 1.5e6, 0 }, new Top3RowsumInference().InferProteinValuesAverage(oneSample, 3, out _));

            // iBAQ + median ratio: the total intensity split by the median share of each sample.
            var medR = new IbaqMedRInference().InferProteinValuesAverage(Areas, 1, out _);
            Assert.Equal(22e6, medR.Sum(), 3);
            Assert.Equal(2.0, medR[1] / medR[0], 6);

            // robust iBAQ: the total intensity split by the fitted sample ratios (robust least squares, no intercept).
            var robust = new IbaqRobustInference().InferProteinValuesAverage(Areas, 1, out _);
            Assert.Equal(22e6, robust.Sum(), 3);
            Assert.Equal(2.0, robust[1] / robust[0], 6);
            // NiBAQ: the ratio between the samples (2 for every shared peptide) is kept.
            var nibaq = new NibaqInference().InferProteinValuesAverage(Areas, 1, out _);
            Assert.Equal(2.0, nibaq[1] / nibaq[0], 3);
            // ... a sample without any area gets 0 and leaves the others' ratio as it is.
            var withEmpty = new NibaqInference().InferProteinValuesAverage(new List<List<double>> { Areas[0], new List<double> { 0, 0, 0, 0 }, Areas[1] }, 1, out _);
            Assert.Equal(0.0, withEmpty[1]);
            Assert.Equal(2.0, withEmpty[2] / withEmpty[0], 3);
        }

        // ---- normalizers of the score components ----

        [Fact]
        public void NormalizersScaleByTheFittedSpreadAndReplaceInfinities()
        {
            var values = new List<double> { 1, 2, 3, 4, 5, double.PositiveInfinity };

            var zeroSd = new ZeroSdNormalization();
            zeroSd.CalculateFactors(values);
            Assert.Equal(3 / Math.Sqrt(2.5), zeroSd.Normalize(3, 5), 10);
            Assert.Equal(5.0, zeroSd.Normalize(double.NegativeInfinity, 5));

            var meanSd = new MeanSdNormalization();
            meanSd.CalculateFactors(values);
            Assert.Equal(0.0, meanSd.Normalize(3, 5), 10);
            Assert.Equal(2 / Math.Sqrt(2.5), meanSd.Normalize(5, 5), 10);

            var iqr = MathNet.Numerics.Statistics.Statistics.InterquartileRange(new[] { 1.0, 2, 3, 4, 5 });
            var zeroIqr = new ZeroIqrNormalization();
            zeroIqr.CalculateFactors(values);
            Assert.Equal(3 / iqr, zeroIqr.Normalize(3, 5), 10);

            var medianIqr = new MedianIqrNormalization();
            medianIqr.CalculateFactors(values);
            Assert.Equal(2 / iqr, medianIqr.Normalize(5, 5), 10);
            Assert.Equal(7.0, medianIqr.Normalize(double.PositiveInfinity, 7));

            // All components zero: scale 1 (values pass unchanged).
            var zeros = new ZeroSdNormalization();
            zeros.CalculateFactors(new List<double> { 0, 0, 0 });
            Assert.Equal(0.4, zeros.Normalize(0.4, 5));
        }

        class ToleranceComparer : IEqualityComparer<double>
        {
            readonly double _tolerance;
            public ToleranceComparer(double tolerance) { _tolerance = tolerance; }
            public bool Equals(double x, double y) => Math.Abs(x - y) <= _tolerance;
            public int GetHashCode(double obj) => 0;
        }
    }
}
