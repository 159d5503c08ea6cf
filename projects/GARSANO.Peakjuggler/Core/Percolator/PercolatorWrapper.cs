/*
 * Runs the Percolator executable as a child process on tab-separated files. Run builds its paths
 * from FilePath, captures the tool's output and returns the exit code. The two other methods pass
 * bare file names, so those names resolve against the working directory; they start the tool
 * without redirection and poll once a second until it exits. All three derive the target and decoy
 * output names from OutputFileName without its extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GARSANO.Peakjuggler.Core.Interfaces;
using Process = System.Diagnostics.Process;

namespace GARSANO.Peakjuggler.Core.Percolator
{
    public class PercolatorWrapper
    {
        public string FilePath { get; set; }
        public string InputFileName { get; set; }
        public string OutputFileName { get; set; }

        public string PercolatorPath { get; set; } = @"C:\Program Files\percolator-v3-01\bin\percolator.exe";

        public IMessageBroker MessageBroker { get; set; }

        public int Run()
        {
            List<string> options = new List<string>();
            // Example: FilePath dir, InputFileName in.txt and OutputFileName out.tab give the
            // arguments "dir\in.txt" -m "dir\out_Target.txt" -M "dir\out_Decoy.txt" -U -Y; the
            // quotes keep paths with spaces intact.
            options.Add($"\"{Path.Combine(FilePath, InputFileName)}\"");

           var targetFileName = $"{Path.GetFileNameWithoutExtension(OutputFileName)}_Target.txt";
            var decoyFileName = $"{Path.GetFileNameWithoutExtension(OutputFileName)}_Decoy.txt";
            options.Add($"-m \"{Path.Combine(FilePath, targetFileName)}\"");
            options.Add($"-M \"{Path.Combine(FilePath, decoyFileName)}\"");
            options.Add("-U");
            options.Add("-Y");

            var process = new Process
            {
                StartInfo =
                {
                    FileName = $"\"{PercolatorPath}\"",
                    Arguments = string.Join(" ",options),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                }
           };
            process.ErrorDataReceived += (s, e) => System.Console.WriteLine(e.Data);
            process.Start();
            // Stderr is read asynchronously and stdout is read to the end before waiting for exit.
            process.BeginErrorReadLine();
            if (process == null) throw new PercolatorException(message:$"Could not start percolator. Path: {PercolatorPath} Command: {string.Join(" ", options)}");

            // With both streams redirected, draining stdout before WaitForExit keeps the tool from
            // blocking on a full pipe, which would leave both processes waiting.
            string outputInformation = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            System.Console.WriteLine(outputInformation);
            MessageBroker?.SendDebugMessage(content:outputInformation);

            return process.ExitCode;
        }

        public void RunWithoutWeights()
        {
            List<string> options = new List<string>();
            // Reads <input>_Filtered.txt and writes _StepOne_ target and decoy files with -w
            // weights.txt; RunWithWeights instead uses the input name as given, passes -W
            // weights.txt and omits -Y.
            options.Add($"\"{Path.GetFileNameWithoutExtension(InputFileName)}_Filtered.txt\"");
            options.Add($"-m \"{Path.GetFileNameWithoutExtension(OutputFileName)}_StepOne_Target.txt\"");
            options.Add($"-M \"{Path.GetFileNameWithoutExtension(OutputFileName)}_StepOne_Decoy.txt\"");
            options.Add($"-w weights.txt");
            options.Add($"-U");
            options.Add($"-Y");

            var process = Process.Start(PercolatorPath, string.Join(" ", options));

            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }
        }

        public void RunWithWeights()
        {
            List<string> options = new List<string>();
            options.Add($"\"{InputFileName}\"");
            options.Add($"-m \"{Path.GetFileNameWithoutExtension(OutputFileName)}_Target.txt\"");
            options.Add($"-M \"{Path.GetFileNameWithoutExtension(OutputFileName)}_Decoy.txt\"");
            options.Add($"-W weights.txt");

            options.Add($"-U");

            var process = Process.Start(PercolatorPath, string.Join(" ", options));

            while (!process.HasExited)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
