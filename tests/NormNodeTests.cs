/*
 * Checks the protein normalisation step on an in-memory report. A fixture writes protein areas for
 * samples S1 and S2 into an "apQuant Areas" data distribution column, and NormStep.Run adds a
 * "Normalised Area (method)" column. A helper reads that column back per accession. Each sample is
 * scaled so that its reference value, a sum or a median, matches the median of those values over
 * the samples. Only master proteins feed the reference, but the candidate P4 is scaled too.
 */
using System;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Quantifier;
using GARSANO.Examples.Host;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    public class NormNodeTests
    {
        /// <summary>A consensus result with protein areas per sample (S1, S2) written the way the quantifier writes
        /// them: an "apQuant Areas" map and protein column. P1–P3 are master proteins; P4 is only a candidate.</summary>
        private static HostRun RunWithProteinAreas(params string[] overrides)
        {
            // Rows are proteins P1–P4 and columns are S1 and S2. The master sums are 1000 (S1) and
            // 2000 (S2), and the master medians are 200 and 300; the expected values in both tests
            // derive from these.
            var areas = new[] { new[] { 100.0, 300 }, new[] { 200.0, 300 }, new[] { 700.0, 1400 }, new[] { 1000.0, 1000 } };
            var eds = new MemoryEntityDataService();
            eds.RegisterEntity<TargetProtein>(0);
            // Ids and accessions are 1-based from the array index. Only the first three proteins
            // are flagged master, so P4 (1000, 1000) takes no part in the reference sums or
            // medians.
            var proteins = areas.Select((a, i) => new TargetProtein
            {
                UniqueSequenceID = i + 1, Accession = "P" + (i + 1),
                IsMasterProtein = i < 3 ? MasterProteinAssessment.IsMasterProtein : MasterProteinAssessment.IsMasterProteinCandidate,
            }).ToList();
            eds.InsertItems(proteins);
            var map = PDUtils.MakeMap<double>("apQuant Areas", new[] { "S1", "S2" }, "DataDistribution/Area", eds.ReportFile, PDUtils.CreateAreaLevels(1e4, 1e10));
            // The column is registered under QuantifierStep.NodeNumber, the same as the
            // quantifier's own area column.
            var column = PDUtils.CreatePropertyForMap<TargetProtein>(eds, QuantifierStep.NodeNumber, map, true,
                new Guid("878EBB74-AAC1-40E6-A055-3E850A5ACAE6"), "apQuant Areas", "Areas as calculated by apQuant");
            eds.UpdateItems(new[] { column }, proteins.Select((p, i) =>
            {
                var value = map.CreateValue();
                // Value slots are 1-based in the order of the map's sample names: slot 1 is S1 and
                // slot 2 is S2.
                map.SetValue(value, 1, areas[i][0]);
                map.SetValue(value, 2, areas[i][1]);
                return Tuple.Create(new object[] { p.UniqueSequenceID }, new object[] { value });
            }).ToList());

            // Overrides such as "NormMethod=median intensity" are parsed here. The service and
            // writer are attached afterwards, so the step reads this fixture and its console
            // output can be inspected.
            var run = HostRun.FromArguments(overrides);
            run.EntityDataService = eds;
            run.Out = new StringWriter();
            return run;
        }

        private static double[] Normalised(HostRun run, string method, string accession)
        {
            var eds = run.EntityDataService;
            // Single throws unless exactly one column carries the method's display name, so a run
            // must add exactly one such column for that method.
            var column = eds.GetProperties<TargetProtein>().Single(p => p.PropertyDescription.DisplayName == "Normalised Area (" + method + ")");
            var protein = eds.CreateEntityItemReader().ReadAll<TargetProtein>().Single(p => p.Accession == accession);
            // The values come keyed by sample name; they are returned in S1, S2 order to line up
            // with the expected arrays.
            var values = QuantifierStep.MapValues(eds, column, protein);
            return new[] { values["S1"], values["S2"] };
        }

        private static void AssertAreas(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            // Comparison to nine decimal places absorbs rounding in non-terminating factors such
            // as 250/300.
            for (var i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 9);
        }

        [Fact]
        public void SumMethodScalesEverySampleToTheMedianOfTheMasterProteinSums()
        {
            // Master sums 1000 and 2000, median 1500; the candidate P4 is scaled but not summed.
            var run = RunWithProteinAreas();
            NormStep.Run(run);

            // With no override the method defaults to "sum".
            Assert.Equal("sum", run.Normalisation.NormMethod.Value);
            AssertAreas(new[] { 150.0, 225 }, Normalised(run, "sum", "P1"));
            AssertAreas(new[] { 300.0, 225 }, Normalised(run, "sum", "P2"));
            AssertAreas(new[] { 1050.0, 1050 }, Normalised(run, "sum", "P3"));
            // P4 gets the factors 1.5 (1500/1000) and 0.75 (1500/2000): 1000 * 1.5 = 1500 and 1000
            // * 0.75 = 750.
            AssertAreas(new[] { 1500.0, 750 }, Normalised(run, "sum", "P4"));
            Assert.Contains("Normalised Protein Area", run.EntityDataService.ReportFile.DataDistributionMaps.Select(m => m.Name));
            Assert.Contains("P3", run.Out.ToString());
        }

        [Fact]
        public void MedianIntensityMethodScalesEverySampleToTheMedianOfTheMasterProteinMedians()
        {
            // Master medians 200 and 300, median of medians 250.
            var run = RunWithProteinAreas("NormMethod=median intensity");
            NormStep.Run(run);

            AssertAreas(new[] { 125.0, 250 }, Normalised(run, "median intensity", "P1"));
            AssertAreas(new[] { 250.0, 250 }, Normalised(run, "median intensity", "P2"));
            // S2's factor 250/300 has no exact decimal form, so P3 and P4 expect the quotient
            // computed the same way.
            AssertAreas(new[] { 875.0, 1400 * 250 / 300.0 }, Normalised(run, "median intensity", "P3"));
            AssertAreas(new[] { 1250.0, 1000 * 250 / 300.0 }, Normalised(run, "median intensity", "P4"));
        }
    }
}
