/*
 * Runs the external Percolator executable on files named from InputFileName and OutputFileName.
 * Run builds quoted paths under FilePath, streams stderr lines to MessageBroker, echoes stdout to
 * the console and returns the exit code. RunWithoutWeights and RunWithWeights pass bare file
 * names, so those names resolve against the current working directory, and both use weights.txt.
 * Both block by polling HasExited once a second and return nothing.
 */
using GARSANO.apQuant.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GARSANO.apQuant.Core.Percolator
{
    public class PercolatorWrapper
    {
        public string FilePath { get; set; }
        public string PercolatorPath { get; set; } = @"C:\Program Files\percolator-v3-01\bin\percolator.exe";
        public string InputFileName { get; set; }
        public string OutputFileName { get; set; }

        public IMessageBroker MessageBroker { get; set; }

        public int Run()
        {
            // The output names drop the directory and extension of OutputFileName; for example
            // "out/res.tsv" gives "res_Target.txt" and "res_Decoy.txt", both placed inside
            // FilePath.
            var targetFile = Path.GetFileNameWithoutExtension(OutputFileName) + "_Target.txt";
            var decoyFile = Path.GetFileNameWithoutExtension(OutputFileName) + "_Decoy.txt";

            // Each path is wrapped in quotes so that spaces survive when the list is joined into
            // one argument string.
            var arguments = new List<string>()
            {
                $"\"{ Path.Combine(FilePath, InputFileName) }\"",
                $"-m \"{ Path.Combine(FilePath, targetFile) }\"",
                $"-M \"{ Path.Combine(FilePath, decoyFile) }\"",
                "-U",
                "-Y"
            };
            var process = new Process()
            {
                StartInfo =
                {
                    FileName = PercolatorPath,
                    Arguments = string.Join(" ", arguments),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                }
            };
            // Redirection needs UseShellExecute false. Stderr is read asynchronously through this
            // handler while stdout is read synchronously below, so neither pipe fills up unread.
            process.ErrorDataReceived += (s, e) => 
            {
                // A null Data marks the end of the stderr stream and is not forwarded.
                if(e.Data != null)
                {
                    MessageBroker?.SendAndLogVerboseMessage(e.Data);
                }
            };
            process.Start();
            // BeginErrorReadLine has to follow Start, because it reads the stream of the running
            // process.
            process.BeginErrorReadLine();
            if (process == null)
                throw new PercolatorException($"Could not start percolator. Path: { PercolatorPath } Command: { string.Join(" ", arguments) }");
            // stdout is read to the end before waiting for exit, so large stdout output cannot
            // block the child before it exits.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Console.WriteLine(output);
            // ExitCode is read only after WaitForExit has returned; the caller decides what a
            // non-zero code means.
            return process.ExitCode;
        }

        /// <summary>
        /// Reads "&lt;input name&gt;_Filtered.txt" and writes "_StepOne_" target and decoy files,
        /// all relative to the working directory. It passes weights.txt with -w.
        /// </summary>
        public void RunWithoutWeights()
        {
            //percolator filterResult_engineA.txt -m $PWD/engineA_target.txt -M $PWD/engineA_Decoy.txt -w weights.txt -U -Y
            var arguments = new List<string>()
            {
                "\"" + Path.GetFileNameWithoutExtension(InputFileName) + "_Filtered.txt\"",
                "-m \"" + Path.GetFileNameWithoutExtension(OutputFileName) + "_StepOne_Target.txt\"",
                "-M \"" + Path.GetFileNameWithoutExtension(OutputFileName) + "_StepOne_Decoy.txt\"",
                "-w weights.txt",
                "-U",
                "-Y"
            };

            // This Process.Start overload captures no output, so the loop only sleeps in
            // one-second steps until Percolator exits.
            var process = Process.Start(PercolatorPath, String.Join(" ", arguments));
            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Passes InputFileName unchanged, including any directory it contains. The target and
        /// decoy names are built as in Run but without FilePath, and weights.txt goes with -W.
        /// </summary>
        public void RunWithWeights()
        {

            //percolator -W weights.txt -m engineA_target.txt engineB_target.txt -M engineA_decoy.txt engineB_decoy.txt -U

            var arguments = new List<string>()
            {
                "\"" + InputFileName + "\"",
                "-m \"" + Path.GetFileNameWithoutExtension(OutputFileName) + "_Target.txt\"",
                "-M \"" + Path.GetFileNameWithoutExtension(OutputFileName) + "_Decoy.txt\"",
                "-W weights.txt",
                "-U",
            };

            var process = Process.Start(PercolatorPath, String.Join(" ", arguments));
            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
