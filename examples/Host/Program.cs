using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GARSANO.Examples.Host
{
    /// <summary>The example host: runs the nodes the way the host program would and prints what they wrote.
    /// Usage: Host.exe [data folder] [Name=Value ...]; a Name=Value pair overrides the node parameter of that name.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var run = HostRun.FromArguments(args);
            foreach (var step in Steps)
                step(run);
            return 0;
        }

        /// <summary>The workflow steps in the host's order; each step is one node (or the viewers).</summary>
        public static readonly List<Action<HostRun>> Steps = new List<Action<HostRun>>
        {
            SearchStep.Run,
            PtmRsStep.Run,
            ApQuantStep.Run,
            QuantifierStep.Run,
            NormStep.Run,
            ViewerStep.Run, // last: opens the viewers only when asked (show-xic=… etc.)
        };
    }

    /// <summary>What the host keeps between the steps of one run.</summary>
    public partial class HostRun
    {
        public string DataFolder;
        public Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public TextWriter Out = Console.Out;

        public static HostRun FromArguments(IEnumerable<string> args)
        {
            var run = new HostRun { DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data") };
            foreach (var arg in args)
            {
                var eq = arg.IndexOf('=');
                if (eq > 0)
                    run.Overrides[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                else
                    run.DataFolder = arg;
            }
            return run;
        }
    }
}
