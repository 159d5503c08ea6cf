/*
 * Tests for the quantifier's external scoring. One part starts the FeatureScorer executable as a
 * child process and checks its exit code, messages and output file. Another loads that executable
 * by reflection to test its QScore and RandomOversampler types directly. The last part runs the
 * example host's whole workflow with "XGBoost" or "percolator" scoring and checks that every score
 * stored on a target or decoy feature equals the score the external program wrote to the node's
 * scratch directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GARSANO.apQuant.Quantifier;
using GARSANO.Examples.Host;
using Thermo.Magellan.BL.Processing;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>The FeatureScorer program as the build places it for the quantifier
    /// (&lt;ToolsDirectory&gt;/apQuant/FeatureScorer), and the rules it rests on.</summary>
    public class FeatureScorerTests
    {
        /// <summary>
        /// Resolved on each access from ServerConfiguration.ToolsDirectory, so the tests need the
        /// build to have placed the executable under &lt;ToolsDirectory&gt;/apQuant/FeatureScorer.
        /// </summary>
        static string FeatureScorerExe => Path.Combine(ServerConfiguration.ToolsDirectory, "apQuant", "FeatureScorer", "GARSANO.apQuant.FeatureScorer.exe");

        /// <summary>Starts a program the way the wrappers do (the runtime starts a managed .exe itself).</summary>
        static (int exitCode, string output) Start(string exe, string arguments)
        {
            using (var process = new Process { StartInfo = { FileName = exe, Arguments = arguments, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false } })
            {
                process.Start();
                // Standard output is read asynchronously while standard error is read to the end
                // on this thread, so a full pipe on either stream cannot stall the child. Both
                // texts are joined so assertions can find a message on either stream.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Result + error);
            }
        }

        /// <summary>A tab file as FeatureScorerWrapper writes it: header "apQuant Features Id", "apQuant Score i".</summary>
        static void WriteFeatureFile(string path, string prefix, int count, double shift, Random random)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("apQuant Features Id\tapQuant Score 0\tapQuant Score 1\tapQuant Score 2");
                for (var i = 0; i < count; i++)
                {
                    // With shift 1 for targets and 0 for decoys, Score 0 falls in [1, 2) for
                    // targets against [0, 1) for decoys, and Score 2 in [-1, 0) against [0, 1).
                    // Row i == 1 of each file gets NaN in Score 2, so missing values are
                    // exercised.
                    var values = new[] { shift + random.NextDouble(), random.NextDouble(), i == 1 ? double.NaN : random.NextDouble() - shift };
                    writer.WriteLine(prefix + i + string.Concat(values.Select(v => FormattableString.Invariant($"\t{v}"))));
                }
            }
        }

        [Fact]
        public void ScoresSeparableTargetsAboveDecoys()
        {
            var dir = Path.Combine(Path.GetTempPath(), "FeatureScorerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var random = new Random(3);
            // Seed 3 makes the data repeatable. Target and decoy files draw from the same Random,
            // so the decoy values depend on the target count. 40 targets plus 25 decoys give the
            // 65 scores expected below.
            WriteFeatureFile(Path.Combine(dir, "target.csv"), "T", 40, 1.0, random);
            WriteFeatureFile(Path.Combine(dir, "decoy.csv"), "D", 25, 0.0, random);
            var output = Path.Combine(dir, "out.csv");

            // Paths are quoted inside each -x="…" option so a temporary path with spaces stays one
            // argument.
            var (exitCode, text) = Start(FeatureScorerExe, $"-m=\"XGBoost\" -t=\"{dir}/target.csv\" -d=\"{dir}/decoy.csv\" -o=\"{output}\" -s");

            Assert.True(exitCode == 0, text);
            Assert.Contains("Accuracy:", text);
            var lines = File.ReadAllLines(output);
            Assert.Equal("Id,Score", lines[0]);
            var scores = lines.Skip(1).Select(l => l.Split(',')).ToDictionary(f => f[0], f => double.Parse(f[1], CultureInfo.InvariantCulture));
            Assert.Equal(65, scores.Count);
            Assert.All(scores.Values, s => Assert.InRange(s, 0.0, 1.0));
            // Needs complete separation: the lowest target score must exceed the highest decoy
            // score.
            Assert.True(scores.Where(s => s.Key.StartsWith("T")).Min(s => s.Value) > scores.Where(s => s.Key.StartsWith("D")).Max(s => s.Value));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MissingOrWrongOptionPrintsHelpOrError()
        {
            // Only a target file is given: the program must fail, name the missing decoy file and
            // print its usage with the option list.
            var (exitCode, text) = Start(FeatureScorerExe, "-t=target.csv");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Error: Decoy file not specified", text);
            Assert.Contains("Usage: FeatureScorer [OPTIONS]+", text);
            Assert.Contains("--decoy-file=VALUE", text);

            (exitCode, text) = Start(FeatureScorerExe, "-t=target.csv -d=decoy.csv -m=percolator");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Invalid method 'percolator'", text);
            Assert.Contains("XGBoost", text);
        }

        /// <summary>
        /// Loads the executable's assembly into the test process. throwOnError true makes a missing
        /// or renamed type fail the test at once rather than return null.
        /// </summary>
        static Type ProgramType(string name) => Assembly.LoadFrom(FeatureScorerExe).GetType("GARSANO.apQuant.FeatureScorer." + name, true);

        [Fact]
        public void QScoreCountsRowsAboveTheLowestScorePassingTheCutoff()
        {
            var calculate = ProgramType("QScore").GetMethod("Calculate");
            double QScore(double[] p, int[] y, double cutoff) => (double)calculate.Invoke(null, new object[] { p, y, cutoff });

            // Ranked: T 0.9 (FDR 0), T 0.8 (0), D 0.7 (1/3), T 0.6 (1/4), D 0.5 (2/5): the lowest score under 5 %
            // is 0.8, and only 0.9 lies above it.
            Assert.Equal(0.2, QScore(new[] { 0.5, 0.9, 0.7, 0.8, 0.6 }, new[] { 0, 1, 0, 1, 1 }, 0.05), 10);
            // A 30 % cutoff also passes 0.6 (FDR 1/4): 0.7, 0.8 and 0.9 lie above it.
            Assert.Equal(0.6, QScore(new[] { 0.5, 0.9, 0.7, 0.8, 0.6 }, new[] { 0, 1, 0, 1, 1 }, 0.3), 10);
            // A decoy on top: no score passes, the result is 0.
            Assert.Equal(0.0, QScore(new[] { 0.9, 0.8, 0.7 }, new[] { 0, 1, 1 }, 0.05), 10);
        }

        [Fact]
        public void RandomOversamplerBalancesTheClassesWithCopiesOfTheMinority()
        {
            var type = ProgramType("RandomOversampler");
            var sampler = Activator.CreateInstance(type);
            var x = Enumerable.Range(0, 7).Select(i => new[] { (double)i }).ToArray();
            var y = new[] { 1, 1, 1, 1, 1, 0, 0 };

            // FitResample returns a value tuple, whose parts are public fields Item1 and Item2,
            // read here by reflection. With 5 rows of label 1 and 2 of label 0, balancing adds 3
            // minority copies: 7 + 3 = 10 rows, 5 of each label.
            var result = type.GetMethod("FitResample").Invoke(sampler, new object[] { x, y, new Random(0) });
            var xs = (double[][])result.GetType().GetField("Item1").GetValue(result);
            var ys = (int[])result.GetType().GetField("Item2").GetValue(result);

            Assert.Equal(10, xs.Length);
            Assert.Equal(5, ys.Count(v => v == 1));
            Assert.Equal(5, ys.Count(v => v == 0));
            Assert.All(x, row => Assert.Contains(row, xs));                                   // originals kept
            Assert.All(xs.Where((row, i) => ys[i] == 0), row => Assert.Contains(row, x.Skip(5))); // copies of decoys only
        }
    }

    /// <summary>The quantifier's "XGBoost" and "percolator" scoring, with the example host's workflow: the scores the
    /// features get are those the external programs wrote (no fall-back to "sum").</summary>
    [Collection(ExampleWorkflowRunCollection.Name)]
    public class FeatureScoringPathTests
    {
        /// <summary>
        /// The shared XGBoost run from the collection fixture, built once and reused by every test
        /// of this class.
        /// </summary>
        readonly HostRun _xgboost;

        public FeatureScoringPathTests(ExampleWorkflowRun example) => _xgboost = example.Run;

        /// <summary>Runs the example host's workflow with the given scoring method.</summary>
        static HostRun RunWorkflow(string method)
        {
            // A fresh run per call, with output kept in a StringWriter. Sharing the collection
            // keeps it from overlapping the fixture's run, since the apQuant node holds static
            // per-file state.
            var run = HostRun.FromArguments(new[] { "ScoringMethod=" + method });
            run.Out = new StringWriter();
            foreach (var step in Program.Steps)
                step(run);
            return run;
        }

        /// <summary>The quantifier node of a run and the target and decoy features' scores by the ids the quantifier hands
        /// the programs (T&lt;id&gt;, D&lt;id&gt;).</summary>
        static (AqQuantifierNode node, Dictionary<string, double> scores) Scores(HostRun run)
        {
            var reader = run.EntityDataService.CreateEntityItemReader();
            // Targets and decoys get "T" and "D" prefixes so equal ids of the two kinds stay
            // distinct keys. ToDictionary throws if two targets share an id.
            var scores = reader.ReadAll<aQFeature>().ToDictionary(f => "T" + f.Id, f => f.Score);
            foreach (var d in reader.ReadAll<aQDecoyFeature>())
                scores["D" + d.Id] = d.Score;
            return (run.Quantifier, scores);
        }

        static void AssertNoFallback(AqQuantifierNode node)
        {
            // Either message means the quantifier replaced the external scores with its own, which
            // these tests must rule out.
            Assert.DoesNotContain(node.Messages, m => m.Item2.Contains("Falling back") || m.Item2.Contains("Unable to calculate Scores"));
        }

        [Fact]
        public void XGBoostScoresComeFromFeatureScorer()
        {
            var (node, scores) = Scores(_xgboost);
            AssertNoFallback(node);

            // Skip(1) drops the "Id,Score" header. Ids are the T/D keys built in Scores, so they
            // index the stored scores directly.
            var output = File.ReadAllLines(Path.Combine(node.NodeScratchDirectory, "feature-scorer-output.csv")).Skip(1)
                .Select(l => l.Split(',')).ToDictionary(f => f[0], f => double.Parse(f[1], CultureInfo.InvariantCulture));
            Assert.Contains(output.Keys, id => id.StartsWith("D"));
            // Stored scores must match the file to 12 decimal places, so nothing rescales them on
            // the way into the entities.
            Assert.All(output, kv => Assert.Equal(kv.Value, scores[kv.Key], 12));
            // Decoys FeatureScorer drops (no finite score component) get 0.
            Assert.All(scores.Where(kv => !output.ContainsKey(kv.Key)), kv => Assert.Equal(0.0, kv.Value));
            // A weaker check than full separation: the mean target score must exceed the best
            // decoy score.
            Assert.True(output.Where(kv => kv.Key.StartsWith("T")).Average(kv => kv.Value) > output.Where(kv => kv.Key.StartsWith("D")).Max(kv => kv.Value));
        }

        [Fact]
        public void PercolatorScoresComeFromPercolator()
        {
            var (node, scores) = Scores(RunWorkflow("percolator"));
            AssertNoFallback(node);
            Assert.Contains(node.Messages, m => m.Item2 == "Finished Percolator");

            // Both percolator files are tab-separated with the PSMId in column 0 and the score in
            // column 1. Target and decoy rows are merged into one dictionary keyed by id.
            var output = new[] { "percoOutput_Target.txt", "percoOutput_Decoy.txt" }
                .SelectMany(f => File.ReadAllLines(Path.Combine(node.NodeScratchDirectory, f)).Skip(1)).Select(l => l.Split('\t'))
                .ToDictionary(f => f[0], f => double.Parse(f[1], CultureInfo.InvariantCulture));
            Assert.Contains(output.Keys, id => id.StartsWith("D"));
            Assert.All(output, kv => Assert.Equal(kv.Value, scores[kv.Key], 12));
            // Items the quantifier leaves out of the percolator input (more than two infinite components) get -99.
            Assert.All(scores.Where(kv => !output.ContainsKey(kv.Key)), kv => Assert.Equal(-99.0, kv.Value));
            Assert.True(output.Where(kv => kv.Key.StartsWith("T")).Average(kv => kv.Value) > output.Where(kv => kv.Key.StartsWith("D")).Max(kv => kv.Value));
        }
    }
}
