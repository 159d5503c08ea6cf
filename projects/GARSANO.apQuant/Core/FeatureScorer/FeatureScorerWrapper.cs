/*
 * Runs an external FeatureScorer program on target and decoy feature vectors and reads back one
 * score per id. ScoreFeatures writes two tab-separated input files into ScratchDirectory under
 * fixed names. It then starts ExePath with the method and the three file paths as quoted arguments
 * and waits for the process to exit. Finally it returns the output file's rows lazily. ExePath and
 * ScratchDirectory must be set before the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GARSANO.apQuant.Core.FeatureScorer
{
    public class FeatureScorerWrapper
    {
        public string ExePath { get; set; }

        public string ScratchDirectory { get; set; }

        public IEnumerable<FeatureScorerResult> ScoreFeatures(string method, IEnumerable<FeatureScorerItem> target, IEnumerable<FeatureScorerItem> decoy)
        {
            var featureScorerTargetFilePath = Path.Combine(ScratchDirectory, "feature-scorer-target.csv");
            var featureScorerDecoyFilePath = Path.Combine(ScratchDirectory, "feature-scorer-decoy.csv");
            var featureScorerOutputFilePath = Path.Combine(ScratchDirectory, "feature-scorer-output.csv");
            WriteScoreItems(featureScorerTargetFilePath, target);
            WriteScoreItems(featureScorerDecoyFilePath, decoy);

            // Both streams are redirected, which requires UseShellExecute false.
            using (var process = new Process
            {
                StartInfo =
                {
                    FileName = ExePath,
                    Arguments = "-m=\"" + EscapeArgument(method) + "\" -t=\"" + EscapeArgument(featureScorerTargetFilePath) + "\" -d=\"" + EscapeArgument(featureScorerDecoyFilePath) + "\" -o=\"" + EscapeArgument(featureScorerOutputFilePath) + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                }
            })
            {
                try
                {
                    process.Start();
                }
                catch(Exception ex)
                {
                    throw new Exception("Failed to start FeatureScorer.", ex);
                }
                // Reading starts asynchronously before WaitForExit, so the child cannot stall on a
                // full pipe. No handlers are attached, so the text is discarded.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                // A non-zero exit code throws without passing on any of the child's error output.
                if(process.ExitCode != 0)
                {
                    throw new Exception($"FeatureScorer failed to process the data.");
                }

                // ReadResults is an iterator. The output file is opened only when the caller
                // enumerates the results, which happens after this method has returned.
                return ReadResults(featureScorerOutputFilePath);
            }
        }

        /// <summary>
        /// Escapes the value for use inside double quotes on a command line. Backslashes before a
        /// quote are doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing backslashes
        /// are doubled so that C:\dir\ becomes C:\dir\\ and does not escape the closing quote. Null
        /// or empty input gives an empty string.
        /// </summary>
        static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        IEnumerable<FeatureScorerResult> ReadResults(string filename)
        {
            using (var reader = new StreamReader(filename))
            {
                // The first line is a header. An empty file yields no results.
                reader.ReadLine(); // remove csv header
                while(reader.ReadLine() is string line)
                {
                    // Each row is read as id,score. A score that does not parse as an
                    // invariant-culture number throws FormatException while the results are being
                    // enumerated.
                    var linesplit = line.Split(',');
                    var id = linesplit[0];
                    var score = double.Parse(linesplit[1], CultureInfo.InvariantCulture);
                    yield return new FeatureScorerResult()
                    {
                        Id = id,
                        Score = score
                    };
                }
            }
        }

        /// <summary>
        /// The header's column count comes from the first item, and the same count is assumed for
        /// every row. With no items, the file is created empty, without a header.
        /// </summary>
        static void WriteScoreItems(string filename, IEnumerable<FeatureScorerItem> items)
        {
            using (var writer = new StreamWriter(filename))
            {
                bool isFirstRun = true;
                foreach (var item in items)
                {
                    if(isFirstRun)
                    {
                        writer.Write("apQuant Features Id");
                        for (int i = 0; i < item.Features.Count; i++)
                        {
                            writer.Write($"\tapQuant Score {i}");
                        }
                        writer.WriteLine();
                        isFirstRun = false;
                    }

                    writer.Write(item.Id);
                    for (int i = 0; i < item.Features.Count; i++)
                    {
                        // Invariant formatting keeps '.' as the decimal separator whatever the
                        // current culture is.
                        writer.Write(FormattableString.Invariant($"\t{item.Features[i]}"));
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
