using System;
using System.IO;
using System.Linq;
using GARSANO.Examples.Host;
using Xunit;

namespace GARSANO.Tests
{
    [Collection(ExampleWorkflowRunCollection.Name)]
    public class HostTests
    {
        [Fact]
        public void HostStarts()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, GARSANO.Examples.Host.Program.Main(new string[0]));
            }
            finally
            {
                Console.SetOut(console);
            }
            // every step ran, in the host's order
            var headers = output.ToString().Split('\n').Where(l => l.StartsWith("== ")).ToList();
            var steps = new[] { "== Search", "== ptmRS", "== apQuant", "== Consensus step: AqQuantifierNode", "== Reprocessing the consensus step", "== Consensus step: NormNode" };
            Assert.Equal(steps.Length, headers.Count);
            for (int i = 0; i < steps.Length; i++)
                Assert.StartsWith(steps[i], headers[i]);
        }
    }

    /// <summary>The example run (examples/data) through all of the example host's steps, as Program.Main runs them, with
    /// the quantifier's "XGBoost" scoring (HostStarts runs the default "sum"); run once for the viewer tests and the
    /// XGBoost scoring path.</summary>
    public class ExampleWorkflowRun
    {
        public readonly HostRun Run = HostRun.FromArguments(new[] { "ScoringMethod=XGBoost" });

        public ExampleWorkflowRun()
        {
            Run.Out = new StringWriter();
            foreach (var step in Program.Steps)
                step(Run);
        }
    }

    /// <summary>The tests that run the apQuant node: ApQuantNode keeps its state per result file in static dictionaries,
    /// so two runs in one process must not overlap.</summary>
    [CollectionDefinition(Name)]
    public class ExampleWorkflowRunCollection : ICollectionFixture<ExampleWorkflowRun>
    {
        public const string Name = "example workflow run";
    }
}
