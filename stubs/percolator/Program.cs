// Stand-in of the percolator program (cannot be had here; not its code): a small semi-supervised
// target/decoy learner with the command line and file formats PercolatorWrapper (apQuant core) uses.
//   percolator.exe <input.txt> -m <target output> -M <decoy output> [-U] [-Y]
// Input: tab-separated, header "PSMid Label ScanNr <features…> Peptide Proteins …", Label 1 = target,
// -1 = decoy; the feature columns are those between ScanNr and Peptide ("NA" = missing).
// Work: features are imputed (column median) and standardized; the start direction is the single feature
// (either sign) that gives the most targets at q <= 1 %; then, as percolator does, a linear score is
// trained repeatedly (class-balanced, L2-regularized logistic regression) on the targets passing 1 % FDR
// under the current score against all decoys, and the items are re-scored.
// Output (-m targets, -M decoys): "PSMId score q-value posterior_error_prob peptide proteinIds", best first;
// q-values by target-decoy competition over all items (every scan number is its own spectrum).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Percolator
{
    public class Item
    {
        public string Id;
        public bool Target;
        public double[] Features;
        public string Peptide;
        public string Proteins;
        public double Score;
        public double QValue;
        public double Pep;
    }

    public static class Program
    {
        const double TrainFdr = 0.01;
        const int Iterations = 10;

        public static int Main(string[] args)
        {
            string input = null, targetOut = null, decoyOut = null;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-m": case "--results-psms": targetOut = ++i < args.Length ? args[i] : null; break;
                    case "-M": case "--decoy-results-psms": decoyOut = ++i < args.Length ? args[i] : null; break;
                    case "-U": case "--only-psms": break;                 // results are always per item (PSM level)
                    case "-Y": case "--post-processing-tdc": break;       // q-values are always by target-decoy competition
                    default:
                        if (args[i].StartsWith("-") || input != null)
                        {
                            Console.Error.WriteLine($"Unknown argument '{args[i]}'");
                            return Usage();
                        }
                        input = args[i];
                        break;
                }
            }
            if (input == null || targetOut == null || decoyOut == null)
                return Usage();

            try
            {
                string[] names;
                var items = Read(input, out names);
                Console.Error.WriteLine($"Read {items.Count(x => x.Target)} target and {items.Count(x => !x.Target)} decoy items with {names.Length} features ({string.Join(", ", names)}).");
                if (!items.Any(x => x.Target) || !items.Any(x => !x.Target))
                    throw new InvalidDataException("Need both target (Label 1) and decoy (Label -1) items.");
                var weights = Train(items, names);
                Console.Error.WriteLine("Learned weights (standardized features): " + string.Join(" ", names.Select((n, i) => $"{n}={weights[i].ToString("0.0000", CultureInfo.InvariantCulture)}")) + $" m0={weights[names.Length].ToString("0.0000", CultureInfo.InvariantCulture)}");
                foreach (var item in items)
                {
                    item.Score = Dot(weights, item.Features);
                    item.Pep = 1.0 / (1.0 + Math.Exp(item.Score));
                }
                AssignQValues(items);
                Console.Error.WriteLine($"Found {items.Count(x => x.Target && x.QValue <= TrainFdr)} target items with q-value <= {TrainFdr.ToString(CultureInfo.InvariantCulture)}.");
                Write(targetOut, items.Where(x => x.Target));
                Write(decoyOut, items.Where(x => !x.Target));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        static int Usage()
        {
            Console.Error.WriteLine("Usage: percolator <input.txt> -m <target results> -M <decoy results> [-U] [-Y]");
            return 1;
        }

        public static List<Item> Read(string path, out string[] featureNames)
        {
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
            var header = lines[0].Split('\t');
            int Col(string name) => Array.FindIndex(header, h => string.Equals(h.Trim(), name, StringComparison.OrdinalIgnoreCase));
            var id = Col("PSMid");
            var label = Col("Label");
            var scan = Col("ScanNr");
            var peptide = Col("Peptide");
            var proteins = Col("Proteins");
            if (id < 0 || label < 0 || peptide < 0)
                throw new InvalidDataException("Header needs the columns PSMid, Label and Peptide.");
            var first = Math.Max(label, scan) + 1;
            featureNames = header.Skip(first).Take(peptide - first).ToArray();
            var items = new List<Item>();
            foreach (var line in lines.Skip(1))
            {
                var f = line.Split('\t');
                items.Add(new Item
                {
                    Id = f[id],
                    Target = int.Parse(f[label], CultureInfo.InvariantCulture) == 1,
                    Features = Enumerable.Range(first, peptide - first).Select(i => Parse(f[i])).ToArray(),
                    Peptide = f[peptide],
                    Proteins = proteins >= 0 && proteins < f.Length ? f[proteins] : "",
                });
            }
            return items;
        }

        /// <summary>A feature value as the wrapper writes it (current culture); "NA" or unreadable = NaN.</summary>
        static double Parse(string s)
        {
            double v;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v) ||
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return double.NaN;
        }

        /// <summary>Imputes and standardizes the features in place, then learns the weights
        /// (one per feature, then the bias) of the linear score.</summary>
        public static double[] Train(List<Item> items, string[] names)
        {
            var p = names.Length;
            for (var c = 0; c < p; c++)
            {
                var finite = items.Select(x => x.Features[c]).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v).ToArray();
                var median = finite.Length == 0 ? 0.0 : finite[finite.Length / 2];
                foreach (var item in items)
                    if (double.IsNaN(item.Features[c]) || double.IsInfinity(item.Features[c]))
                        item.Features[c] = median;
                var mean = items.Average(x => x.Features[c]);
                var sd = Math.Sqrt(items.Sum(x => (x.Features[c] - mean) * (x.Features[c] - mean)) / items.Count);
                foreach (var item in items)
                    item.Features[c] = sd > 0 ? (item.Features[c] - mean) / sd : 0.0;
            }

            // Start: the best single feature, either direction.
            var weights = new double[p + 1];
            var best = -1;
            for (var c = 0; c < p; c++)
            {
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    var w = new double[p + 1];
                    w[c] = sign;
                    var n = CountPassing(items, w);
                    if (n > best)
                    {
                        best = n;
                        weights = w;
                    }
                }
            }
            Console.Error.WriteLine($"Start direction: {best} target items with q-value <= {TrainFdr.ToString(CultureInfo.InvariantCulture)}.");

            var decoys = items.Where(x => !x.Target).ToList();
            for (var it = 1; it <= Iterations; it++)
            {
                foreach (var item in items)
                    item.Score = Dot(weights, item.Features);
                AssignQValues(items);
                var positives = items.Where(x => x.Target && x.QValue <= TrainFdr).ToList();
                if (positives.Count < 2)    // too few at 1 %: the better half of the targets
                {
                    var targets = items.Where(x => x.Target).OrderByDescending(x => x.Score).ToList();
                    positives = targets.Take(Math.Max(1, targets.Count / 2)).ToList();
                }
                weights = Logistic(positives, decoys, p);
                var passing = CountPassing(items, weights);
                Console.Error.WriteLine($"Iteration {it}: trained on {positives.Count} targets and {decoys.Count} decoys; {passing} target items with q-value <= {TrainFdr.ToString(CultureInfo.InvariantCulture)}.");
            }
            return weights;
        }

        static int CountPassing(List<Item> items, double[] w)
        {
            foreach (var item in items)
                item.Score = Dot(w, item.Features);
            AssignQValues(items);
            return items.Count(x => x.Target && x.QValue <= TrainFdr);
        }

        /// <summary>Class-balanced L2-regularized logistic regression (targets = 1), by Newton steps.</summary>
        static double[] Logistic(List<Item> positives, List<Item> negatives, int p)
        {
            const double lambda = 1.0;
            var rows = positives.Select(x => (x: x.Features, y: 1.0, w: 0.5 / positives.Count))
                .Concat(negatives.Select(x => (x: x.Features, y: 0.0, w: 0.5 / negatives.Count))).ToList();
            var n = p + 1;
            var beta = new double[n];
            for (var step = 0; step < 25; step++)
            {
                var grad = new double[n];
                var hess = new double[n, n];
                foreach (var r in rows)
                {
                    var z = Dot(beta, r.x);
                    var mu = 1.0 / (1.0 + Math.Exp(-z));
                    var s = r.w * mu * (1 - mu);
                    for (var a = 0; a < n; a++)
                    {
                        var xa = a < p ? r.x[a] : 1.0;
                        grad[a] += r.w * (mu - r.y) * xa;
                        for (var b = 0; b < n; b++)
                            hess[a, b] += s * xa * (b < p ? r.x[b] : 1.0);
                    }
                }
                var count = rows.Count;
                for (var a = 0; a < p; a++)          // the bias is not penalized
                {
                    grad[a] += lambda / count * beta[a];
                    hess[a, a] += lambda / count;
                }
                hess[p, p] += 1e-12;
                var delta = Solve(hess, grad);
                var change = 0.0;
                for (var a = 0; a < n; a++)
                {
                    beta[a] -= delta[a];
                    change = Math.Max(change, Math.Abs(delta[a]));
                }
                if (change < 1e-8)
                    break;
            }
            return beta;
        }

        /// <summary>Solves A x = b by Gaussian elimination with partial pivoting.</summary>
        static double[] Solve(double[,] a, double[] b)
        {
            var n = b.Length;
            var m = (double[,])a.Clone();
            var x = (double[])b.Clone();
            for (var c = 0; c < n; c++)
            {
                var piv = c;
                for (var r = c + 1; r < n; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                if (Math.Abs(m[piv, c]) < 1e-300)
                    continue;
                for (var k = 0; k < n; k++) { var t = m[c, k]; m[c, k] = m[piv, k]; m[piv, k] = t; }
                { var t = x[c]; x[c] = x[piv]; x[piv] = t; }
                for (var r = 0; r < n; r++)
                {
                    if (r == c) continue;
                    var f = m[r, c] / m[c, c];
                    if (f == 0) continue;
                    for (var k = c; k < n; k++) m[r, k] -= f * m[c, k];
                    x[r] -= f * x[c];
                }
            }
            for (var c = 0; c < n; c++)
                x[c] = Math.Abs(m[c, c]) < 1e-300 ? 0.0 : x[c] / m[c, c];
            return x;
        }

        static double Dot(double[] w, double[] x)
        {
            var s = w[x.Length];
            for (var i = 0; i < x.Length; i++)
                s += w[i] * x[i];
            return s;
        }

        /// <summary>q-value of each item: the smallest decoy/target ratio among all score thresholds at or
        /// below its score (items ranked best first over targets and decoys together).</summary>
        public static void AssignQValues(List<Item> items)
        {
            var ranked = items.OrderByDescending(x => x.Score).ToList();
            var fdr = new double[ranked.Count];
            int targets = 0, decoys = 0;
            for (var i = 0; i < ranked.Count; i++)
            {
                if (ranked[i].Target) targets++; else decoys++;
                fdr[i] = Math.Min(1.0, targets == 0 ? 1.0 : (double)decoys / targets);
            }
            var q = 1.0;
            for (var i = ranked.Count - 1; i >= 0; i--)
            {
                // Items with equal scores share one threshold: the FDR after the last of them.
                if (i == ranked.Count - 1 || ranked[i].Score != ranked[i + 1].Score)
                    q = Math.Min(q, fdr[i]);
                ranked[i].QValue = q;
            }
        }

        static void Write(string path, IEnumerable<Item> items)
        {
            using (var w = new StreamWriter(path))
            {
                w.WriteLine("PSMId\tscore\tq-value\tposterior_error_prob\tpeptide\tproteinIds");
                foreach (var x in items.OrderByDescending(x => x.Score))
                    w.WriteLine(string.Join("\t", x.Id, x.Score.ToString("R", CultureInfo.InvariantCulture),
                        x.QValue.ToString("R", CultureInfo.InvariantCulture), x.Pep.ToString("R", CultureInfo.InvariantCulture), x.Peptide, x.Proteins));
            }
        }
    }
}
