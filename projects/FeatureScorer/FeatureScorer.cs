/*
 * Reads tab-separated target and decoy feature tables, labels target rows 1 and decoy rows 0, and
 * stacks them into parallel id, feature and label arrays. Rows whose features are all non-finite
 * are dropped. Remaining NaN or infinite values are replaced by their column's finite maximum, and
 * every column is z-scored in place. A class-balanced copy from RandomOversampler trains an
 * XGBoost classifier, which then scores the unbalanced, normalized rows, using the target-class
 * probability as the score. Optional statistics compare predictions with labels, and an optional
 * comma-separated output pairs each kept id with its score.
 */
using SharpLearning.XGBoost.Learners;
using Accord.Math;
using Accord.Statistics;
using Mono.Options;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CsvHelper;
using CsvHelper.Configuration;
using Accord.Statistics.Analysis;

namespace GARSANO.apQuant.FeatureScorer
{
    /// <summary>
    /// One input row: its id and the parsed score columns, in the order the record dictionary
    /// enumerates them.
    /// </summary>
    public class FeatureScorerItem
    {
        public string Id { get; set; }

        public List<double> Features { get; set; } = new List<double>();
    }

    /// <summary>
    /// Output row; its two properties become the Id and Score columns written by CsvWriter.
    /// </summary>
    public class FeatureScorerResult
    {
        public string Id { get; set; }

        public double Score { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Lazily yields one item per data row, so the file stays open until enumeration ends; Main
        /// materializes it with ToArray. A column counts as the id when its header contains both
        /// "apQuant" and "Features Id". Every other kept column has "apQuant Score" in its header
        /// and is parsed with the invariant culture, so a value that isn't a number throws. With
        /// several id columns the last one wins, and columns matching neither pattern are ignored.
        /// </summary>
        private static IEnumerable<FeatureScorerItem> ReadCsv(string filename)
        {
            var config = new CsvConfiguration(CultureInfo.CurrentCulture)
            {
                Delimiter = "\t",
            };

            using (var reader = new StreamReader(filename))
            using (var csv = new CsvReader(reader, config))
            {
                // The first Read loads the header row so that ReadHeader can register the column
                // names used as dictionary keys.
                csv.Read();
                csv.ReadHeader();

                while (csv.Read())
                {
                    var item = new FeatureScorerItem();

                    var values = csv.GetRecord<dynamic>() as IDictionary<string, object>;

                    foreach (var v in values.Where(x => (x.Key.Contains("apQuant") && x.Key.Contains("Features Id")) || x.Key.Contains("apQuant Score")))
                    {
                        if (v.Key.Contains("Features Id") || v.Key.Contains("apQuant Decoy Features Id"))
                        {
                            item.Id = (string)v.Value;
                        }
                        else
                        {
                            item.Features.Add(double.Parse((string)v.Value, CultureInfo.InvariantCulture));
                        }
                    }

                    yield return item;
                }
            }
        }

        private static (string[] id, double[][] x, int[] y) Filter(string[] id, double[][] x, int[] y)
        {
            var xNew = new List<double[]>();
            var yNew = new List<int>();
            var idNew = new List<string>();

            for (var row = 0; row < x.Length; row++)
            {
                // Only rows where every feature is NaN or infinite are dropped; a partly
                // non-finite row is kept for Impute. A row with no features is also dropped,
                // because All is true on an empty sequence.
                if (!x[row].All(v => double.IsInfinity(v) || double.IsNaN(v)))
                {
                    xNew.Add(x[row]);
                    yNew.Add(y[row]);
                    idNew.Add(id[row]);
                }
            }
            // The three outputs stay index-aligned, which Main relies on when pairing ids with
            // scores.
            return (idNew.ToArray(), xNew.ToArray(), yNew.ToArray());
        }

        /// <summary>
        /// Replaces each NaN or infinity with the largest finite value in its column, in place; for
        /// example, a column [1, NaN, 3] becomes [1, 3, 3]. The column count comes from the first
        /// row, so data must be non-empty, and Max throws if a column has no finite value.
        /// </summary>
        private static void Impute(double[][] data)
        {
            for (var col = 0; col < data[0].Length; col++)
            {
                var max = data.Select(x => x[col]).Where(x => !double.IsInfinity(x) && !double.IsNaN(x)).Max();
                for (var row = 0; row < data.Length; row++)
                {
                    if (double.IsInfinity(data[row][col]) || double.IsNaN(data[row][col]))
                    {
                        data[row][col] = max;
                    }
                }
            }
        }

        /// <summary>
        /// Z-scores each column in place using its mean and the standard deviation around that
        /// mean. A constant column has zero spread and becomes all zeros instead of dividing by
        /// zero; for example, [5, 5, 5] becomes [0, 0, 0]. Must run after Impute, because a single
        /// NaN would turn the column mean and every result into NaN.
        /// </summary>
        private static void Normalize(double[][] data)
        {
            for (var col = 0; col < data[0].Length; col++)
            {
                var values = data.Select(x => x[col]).ToArray();
                var mean = values.Average();
                var stdev = Measures.StandardDeviation(values, mean);
                for (var row = 0; row < data.Length; row++)
                {
                    data[row][col] = stdev == 0 ? 0 : (data[row][col] - mean) / stdev;
                }
            }
        }

        private static void ShowHelp(OptionSet p)
        {
            Console.WriteLine("Usage: FeatureScorer [OPTIONS]+");
            Console.WriteLine("Score a set of target and decoy features.");
            Console.WriteLine();
            Console.WriteLine("Options:");
            p.WriteOptionDescriptions(Console.Out);
        }

        static int Main(string[] args)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool showHelp = false;
            bool showStats = false;
            string targetFilename = null;
            string decoyFilename = null;
            string outputFilename = null;
            string scoreMethod = "XGBoost";
            int returnValue = 0;

            // Each handler only records its value; all validation happens after Parse.
            var p = new OptionSet() {
                { "t|target-file=", "path to target file",
                  v => targetFilename = v },
                { "d|decoy-file=", "path to decoy file",
                  v => decoyFilename = v },
                { "o|output-file=", "path to output file",
                  v => outputFilename = v },
                { "m|score-method=", $"scoring method to use (default: {scoreMethod})",
                  v => scoreMethod = v },
                { "s|stats", "show statistics",
                  v => showStats = v != null },
                { "h|help", "show help",
                  v => showHelp = v != null },
            };

            try
            {
                p.Parse(args);
            }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                showHelp = true;
                returnValue = -1;
            }

            // Errors do not return at once: each sets returnValue to -1, so every missing option
            // is reported in one run before the help text.
            if (targetFilename == null)
            {
                Console.WriteLine("Error: Target file not specified");
                showHelp = true;
                returnValue = -1;
            }

            if (decoyFilename == null)
            {
                Console.WriteLine("Error: Decoy file not specified");
                showHelp = true;
                returnValue = -1;
            }

            var methods = new string[] { "XGBoost" };
            // Only XGBoost passes this check, so once execution gets past it the scoring branch
            // below always assigns predictions and scores.
            if (!methods.Contains(scoreMethod))
            {
                Console.WriteLine($"Invalid method '{scoreMethod}'");
                Console.WriteLine("Available methods:");
                foreach (var v in methods)
                {
                    Console.WriteLine(v);
                }

                returnValue = -1;
            }

            // Help is printed for -h, but the program stops only when returnValue is nonzero, so
            // -h given together with both files still runs the scoring.
            if (showHelp)
            {
                ShowHelp(p);
            }

            if (returnValue != 0)
            {
                return returnValue;
            }

            var target = ReadCsv(targetFilename).ToArray();
            var decoy = ReadCsv(decoyFilename).ToArray();

            var idList = new List<string>();
            var valuesList = new List<double[]>();
            var labelsList = new List<int>();

            idList.AddRange(target.Select(v => v.Id));
            valuesList.AddRange(target.Select(v => v.Features.ToArray()));
            // Targets are labelled 1 and decoys 0; class 1 is the positive class for the
            // probabilities, the confusion matrix and QScore.
            labelsList.AddRange(Enumerable.Range(0, target.Length).Select(v => 1));

            idList.AddRange(decoy.Select(v => v.Id));
            valuesList.AddRange(decoy.Select(v => v.Features.ToArray()));
            labelsList.AddRange(Enumerable.Range(0, decoy.Length).Select(v => 0));

            var id = idList.ToArray();
            var x = valuesList.ToArray();
            var y = labelsList.ToArray();

            (id, x, y) = Filter(id, x, y);

            // Order matters: Filter removes all-non-finite rows first, Impute fills the remaining
            // gaps, and Normalize needs finite values. The oversampler below uses seed 0, so the
            // balanced training set is the same from run to run.
            Impute(x);
            Normalize(x);

            (double[][] xSampled, int[] ySampled) = new RandomOversampler().FitResample(x, y, new Random(0));

            bool[] predictions = null;
            double[] scores = null;

            if (scoreMethod == "XGBoost")
            {
                var xgBoost = new ClassificationXGBoostLearner(3, 0.1, 100);
                var model = xgBoost.Learn(xSampled, ySampled.ToDouble());
                // Predictions are made for the unbalanced x, so they stay aligned with id and y; a
                // predicted label above 0.5 counts as target.
                predictions = model.Predict(x).Select(v => v > 0.5).ToArray();
                // Probabilities is keyed by class label, so key 1.0 gives the target-class
                // probability used as the score.
                scores = model.PredictProbability(x).Select(v => v.Probabilities[1.0]).ToArray();
            }

            if (showStats)
            {
                // ToZeroOne turns the boolean predictions into the 0/1 labels that are compared
                // against y.
                var cm = new ConfusionMatrix(predictions.ToZeroOne(), y);
                Console.WriteLine($"Accuracy:    {cm.Accuracy:0.0000}");
                Console.WriteLine($"Precision:   {cm.Precision:0.0000}");
                Console.WriteLine($"Recall:      {cm.Recall:0.0000}");
                Console.WriteLine($"FScore:      {cm.FScore:0.0000}");
                Console.WriteLine($"FDR:         {cm.FalseDiscoveryRate:0.0000}");
                Console.WriteLine($"Error:       {cm.Error:0.0000}");
                // Fraction of all rows scoring above the threshold at which the running decoy
                // fraction first falls below 5%.
                Console.WriteLine($"QScore:      {QScore.Calculate(scores, y, 0.05):0.0000}");
                Console.WriteLine($"ElapsedTime: {sw.Elapsed.ToString()}");
            }

            if (outputFilename != null)
            {
                // Ids and scores share indices because both come from the filtered arrays, so ids
                // of rows dropped by Filter do not appear in the output.
                var csvData = id.Select((v, i) => new FeatureScorerResult() { Id = v, Score = scores[i] }).ToArray();
                // With the invariant culture, CsvHelper's default writes comma-separated values
                // with '.' decimals, unlike the tab-separated input.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture);
                using (var writer = new StreamWriter(outputFilename))
                using (var csvOutput = new CsvWriter(writer, config))
                {
                    csvOutput.WriteRecords(csvData);
                }
            }

            return returnValue;
        }
    }
}
