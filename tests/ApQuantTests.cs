/*
 * Tests the apQuant pipeline in two ways. First, it runs the search, ptmRS and apQuant steps in
 * order on the example data and checks the stored features, decoys, alignment, score components
 * and flags against known truth. Second, it runs unit tests on synthetic inputs. Pairs and Aligned
 * build one file pair whose apex times follow run2 = 1.02·run1 + 0.5 and fit an alignment method
 * to it. Gaussian and Parameters build peak traces for peak detection, and the same traces feed an
 * XIC compression round trip. Aligned sets both files' max times before Init, because the spline's
 * Init reads them to add its end point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Core.Alignment;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.aqQuant.Utils.Xic;
using GARSANO.Examples.Host;
using Xunit;

namespace GARSANO.Tests
{
    /// <summary>
    /// xUnit runs test classes of one collection one after another, not in parallel with each
    /// other.
    /// </summary>
    [Collection(ExampleWorkflowRunCollection.Name)]
    public class ApQuantTests
    {
        // ---- the job: the apQuant node after the search, as the example host joins it ----

        /// <summary>The example data (examples/data/README.md): peptide, charge, true area in run1 (intensity × s; run2 × 1.5), runs with an MS2.</summary>
        private static readonly (string Peptide, int Charge, double Area, string Ms2In)[] Truth =
        {
            ("LVNELTEFAK", 2, 4e6, "run1 run2"), ("AEFVEVTK", 2, 2.5e6, "run1 run2"), ("QTALVELLK", 2, 3e6, "run1 run2"),
            ("YLYEIAR", 2, 1.5e6, "run1"), ("DAFLGSFLYEYSR", 2, 2e6, "run1 run2"), ("VGAHAGEYGAEALER", 3, 1.2e6, "run1 run2"),
            ("LLVVYPWTQR", 2, 2.2e6, "run2"), ("AGEPLSPGLEAR", 2, 1.8e6, "run1 run2"), ("VLDSGAPTPAEK", 2, 1.6e6, "run1 run2"),
            ("HPYFYAPELLFFAK", 3, 1e6, "run1 run2"), ("GQWDELIR", 2, 2.8e6, "run1 run2"), ("SSTVNDFGK", 2, 1.4e6, "run1 run2"),
            ("TYFPHFDLSHGSAQVK", 3, 1.1e6, "run1 run2"), ("FQNALLVR", 2, 3.5e6, "run1 run2"), ("LVTDLTK", 2, 2.6e6, "run1 run2"),
        };

        [Fact]
        public void ApQuantStepQuantifiesEveryPeptideIonInBothRunsWithMatchBetweenRuns()
        {
            // An empty argument array gives the host run its defaults.
            var run = HostRun.FromArguments(new string[0]);
            // Captures the steps' text output in memory.
            run.Out = new StringWriter();
            // The three steps share this run, in workflow order: search, site localisation, then
            // quantification.
            SearchStep.Run(run);
            PtmRsStep.Run(run);
            ApQuantStep.Run(run);

            var reader = run.EntityDataService.CreateEntityItemReader();
            var features = reader.ReadAll<aQFeature>().ToList();
            foreach (var t in Truth)
                foreach (var file in new[] { "run1", "run2" })
                {
                    // Single throws if an ion has no feature or several in a file, so this also
                    // checks one feature per ion per run. Upper-casing undoes the lower-case site
                    // residue that ptmRS writes.
                    var f = features.Single(x => x.Sequence.ToUpperInvariant() == t.Peptide && x.charge == t.Charge && x.RawFile == file + ".mgf");
                    // A run missing from Ms2In must be filled by match between runs, e.g. YLYEIAR
                    // in run2 or LLVVYPWTQR in run1.
                    Assert.Equal(t.Ms2In.Contains(file) ? "MS/MS" : "MBR", f.IdentifiedBy);
                    var area = file == "run2" ? 1.5 * t.Area : t.Area;
                    // Within ±10%: LVNELTEFAK in run2 expects 1.5 × 4e6 = 6e6, so 5.4e6 to 6.6e6
                    // passes.
                    Assert.InRange(f.Area, 0.9 * area, 1.1 * area);
                    Assert.True(f.PeakStart < f.PeakApex && f.PeakApex < f.PeakEnd);
                    Assert.NotEmpty(f.Intensities_Compressed_v2024_09);
                }
            // run2 elutes 30 s later
            foreach (var t in Truth)
            {
                // Matches by sequence across both charges, so ToDictionary also checks one feature
                // per raw file.
                var apex = features.Where(x => x.Sequence.ToUpperInvariant() == t.Peptide).ToDictionary(x => x.RawFile, x => x.PeakApex.Value);
                // Rounded to one decimal place, the apex shift must be 0.5 min (30 s).
                Assert.Equal(0.5, apex["run2.mgf"] - apex["run1.mgf"], 1);
            }
            // the alignment recovers the shift: run2 = run1 + 0.5 min
            var forward = reader.ReadAll<AqAlignment>().First(a => a.FileFrom == "run1.mgf" && a.FileTo == "run2.mgf");
            // The alignment entity stores its coefficients by name: K is the slope and D the
            // offset of run2 = K·run1 + D.
            object k, d;
            Assert.True(forward.TryGetValue("K", out k));
            Assert.True(forward.TryGetValue("D", out d));
            Assert.Equal(1.0, (double)k, 2);
            Assert.Equal(0.5, (double)d, 1);
            // ptmRS's best site is fixed in the sequence (lower case)
            Assert.Contains(features, x => x.Sequence == "AGEPLsPGLEAR");
            // one decoy per target feature, far from the target (+5 min)
            var decoys = reader.ReadAll<aQDecoyFeature>().ToList();
            // Equal counts stand for one decoy per target feature.
            Assert.Equal(features.Count, decoys.Count);
            // the score components the quantifier scores with: finite for targets and decoys; a decoy's trace fits worse
            Dictionary<string, double>[] ScoreComponents<T>(IEnumerable<T> items) where T : class
            {
                // Single fails unless exactly one property's display name starts with "apQuant
                // Scores".
                var column = run.EntityDataService.GetProperties<T>().Single(p => p.PropertyDescription.DisplayName.StartsWith("apQuant Scores"));
                // MapValues turns each item's map property into component name → value.
                return items.Select(x => QuantifierStep.MapValues(run.EntityDataService, column, x)).ToArray();
            }
            var targetComponents = ScoreComponents(features);
            var decoyComponents = ScoreComponents(decoys);
            Assert.All(targetComponents.Concat(decoyComponents), c => Assert.True(c.Count > 0 && c.Values.All(v => !double.IsNaN(v) && !double.IsInfinity(v))));
            // Strict separation: even the worst target RMSD is below the best decoy RMSD.
            Assert.True(targetComponents.Max(c => c["RMSD"]) < decoyComponents.Min(c => c["RMSD"]));
            // the consensus flags for the quantifier
            var flags = reader.ReadAll<KeyValueEntity>().ToDictionary(k => k.Key, k => k.BoolValue);
            Assert.True(flags["hasSearchNodes"]);
            Assert.False(flags["hasCsMs"]);
        }

        // ---- alignment methods ----

        private sealed class Broker : IMessageBroker
        {
            /// <summary>
            /// Only warnings are kept, so the RLM test can check its fallback message; other
            /// messages are dropped.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();
            public void SendAndLogErrorMessage(string message, params object[] args) { }
            public void SendAndLogMessage(string message, params object[] args) { }
            public void SendAndLogVerboseMessage(string message, params object[] args) { }
            public void SendAndLogWarningMessage(string message, params object[] args) => Warnings.Add(message);
            public void SendAndLogTemporaryMessage(string message, params object[] args) { }
        }

        /// <summary>Items identified (MS/MS) in files 1 and 2, apex RTs t and k·t + d.</summary>
        private static Dictionary<Tuple<int, int>, List<SearchItem>> Pairs(int count, double k, double d)
        {
            var items = new List<SearchItem>();
            for (int i = 0; i < count; i++)
            {
                // The 0.07·(i % 3) jitter spaces points unevenly yet keeps them increasing, since
                // the 0.5 step outweighs at most 0.14. Example: i = 4 gives 5.07, i = 6 gives
                // exactly 6.0, and i = 14 gives 10.14, below the max time 15.
                double t = 3 + i * 0.5 + (i % 3) * 0.07;
                var item = new SearchItem { Features = new Dictionary<int, Feature>() };
                // File 2 gets k·t + d: with k 1.02 and d 0.5, t = 6 maps to 6.62.
                foreach (var (file, rt) in new[] { (1, t), (2, k * t + d) })
                    item.Features[file] = new Feature(file, 500 + i, 2, "MS/MS", new List<int>())
                        { ApexC12 = new Peak3D(new List<ChromPoint>(), false, new PeakParameters()) { ApexRetentionTime = rt } };
                items.Add(item);
            }
            // One key, (1, 2), so every method fits a single pair.
            return new Dictionary<Tuple<int, int>, List<SearchItem>> { { Tuple.Create(1, 2), items } };
        }

        private static IRtAlignmentMethod Aligned(AlignmentMethod method, int count, Broker broker)
        {
            var alignment = new AlignmentMethodFactory().GetMethod(method, broker);
            // Both max times must be set before Init; for the spline they add the end point (15,
            // 15) beside (0, 0).
            alignment.SetMaxTime(1, 15);
            alignment.SetMaxTime(2, 15);
            // Every item lies exactly on run2 = 1.02·run1 + 0.5.
            alignment.Init(new Dictionary<int, string> { { 1, "run1" }, { 2, "run2" } }, Pairs(count, 1.02, 0.5));
            return alignment;
        }

        [Theory]
        [InlineData(AlignmentMethod.Polynom)]
        [InlineData(AlignmentMethod.Loess)]
        public void AlignmentRecoversTheShiftBetweenRuns(AlignmentMethod method)
        {
            var alignment = Aligned(method, 15, new Broker());
            // Expected 6.62, to two decimal places.
            Assert.Equal(1.02 * 6.0 + 0.5, alignment.CalcOtherRt(1, 2, 6.0), 2);
            // One XML entry for the one initialised pair.
            Assert.Single(alignment.GetXML());
        }

        [Fact]
        public void SplineAlignmentRunsThroughTheMatchedItems()
        {
            // 6.0 is the apex of item i = 6, and the spline passes through its points, so it
            // returns 6.62 there.
            Assert.Equal(1.02 * 6.0 + 0.5, Aligned(AlignmentMethod.Spline, 15, new Broker()).CalcOtherRt(1, 2, 6.0), 2);
        }

        [Fact]
        public void RlmGivesSlopeAndOffsetAndFallsBackToIdentityWithTenPairsOrFewer()
        {
            var rlm = Aligned(AlignmentMethod.Rlm, 15, new Broker());
            Assert.Equal(1.02 * 6.0 + 0.5, rlm.CalcOtherRt(1, 2, 6.0), 2);
            Assert.Single(rlm.GetXML());
            // The coefficients per pair are only reachable on the concrete RLM type.
            var c = ((RlmAlignmentMethod)rlm).GetCoefficients()[Tuple.Create(1, 2)];
            Assert.Equal(1.02, c.K, 3);
            Assert.Equal(0.5, c.D, 3);
            // R² is 1 because all 15 points lie exactly on the line.
            Assert.Equal(1.0, c.R2, 3);

            // A fresh broker so only this fit's warnings are checked.
            var broker = new Broker();
            var few = Aligned(AlignmentMethod.Rlm, 10, broker);
            // With 10 pairs the method falls back to identity: 6.0 maps to 6.0.
            Assert.Equal(6.0, few.CalcOtherRt(1, 2, 6.0), 6);
            Assert.Contains(broker.Warnings, w => w.Contains(">10 peptides"));
        }

        // ---- peak detection and area ----

        private static List<ChromPoint> Gaussian(double apex, double sigma, double height, double from, double to, double step, double mz)
        {
            var points = new List<ChromPoint>();
            // The 1e-9 slack keeps the last point despite rounding in repeated 1/30 steps; 4.0 to
            // 6.0 yields 61 points.
            for (double t = from; t <= to + 1e-9; t += step)
                points.Add(new ChromPoint(t, height * Math.Exp(-(t - apex) * (t - apex) / (2 * sigma * sigma)), mz));
            return points;
        }

        /// <summary>
        /// Shared peak settings; only the smoothing switch varies between cases.
        /// </summary>
        private static PeakParameters Parameters(bool loess) => new PeakParameters
        {
            LoessSmoothing = loess, LoessFactor = 0.2, MaxMissedPeaks = 2, RtTolerance = 0.5, MinTime = 0.15, MinIntensity = 1e4,
            PercentageCutoff = 5, NumberOfCheckedPeaks = 5,
        };

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PeakApexAndAreaOfAGaussianTrace(bool loess)
        {
            // sigma 0.1 min = 6 s, apex 1e6: area = 1e6 · 6 s · √(2π) ≈ 1.504e7 (intensity × seconds)
            var peak = new Peak3D(Gaussian(5.0, 0.1, 1e6, 4.0, 6.0, 1.0 / 30, 600.3), false, Parameters(loess));
            // The bounds are searched from 5.02, near the true apex at 5.0.
            peak.CalculateStartAndEnd(5.02);
            Assert.True(peak.CalculatePeakParameters(0, 0, false, true, 0.5));

            Assert.Equal(5.0, peak.ApexRetentionTime, 1);
            Assert.True(peak.PeakStart < peak.ApexRetentionTime && peak.ApexRetentionTime < peak.PeakEnd);
            // the bounds of a symmetric peak lie symmetric about its apex, with either smoothing
            Assert.Equal(peak.ApexRetentionTime - peak.PeakStart, peak.PeakEnd - peak.ApexRetentionTime, 3);
            // The area is in intensity × seconds: 1e6 × 6 s × 2.5066 ≈ 1.504e7, allowed ±10%.
            Assert.InRange(peak.Area, 0.9 * 1.504e7, 1.1 * 1.504e7);
            // 2.355 × 6 s ≈ 14.1 s lies inside 12 to 16.
            Assert.InRange(peak.Fwhm.Value, 12, 16); // 2.355 σ, in seconds
        }

        [Fact]
        public void PeakBoundsStopAtTheNoiseLevel()
        {
            // a second, separate peak 1.5 min later must not be integrated into the first
            var points = Gaussian(5.0, 0.1, 1e6, 4.0, 7.5, 1.0 / 30, 600.3);
            // Same grid as the first trace, so index i refers to the same time in both.
            var second = Gaussian(6.5, 0.1, 1e6, 4.0, 7.5, 1.0 / 30, 600.3);
            var both = points.Select((p, i) => new ChromPoint(p.Time, p.Intensity + second[i].Intensity, p.Mass)).ToList();
            var peak = new Peak3D(both, false, Parameters(true));
            peak.CalculateStartAndEnd(5.0);
            peak.CalculatePeakParameters(0, 0, false, true, 0.5);
            // The valley at 5.75 is 7.5 σ from both apexes and near zero, so the end must fall
            // there, well before the second apex at 6.5.
            Assert.True(peak.PeakEnd < 6.2);
            // The area stays that of the first peak alone.
            Assert.InRange(peak.Area, 0.9 * 1.504e7, 1.1 * 1.504e7);
        }

        // ---- XIC compression ----

        [Fact]
        public void XicCompressionRoundTripKeepsTimesAndIntensities()
        {
            // 4.4 to 5.7 in 1/30 steps gives 40 points.
            var points = Gaussian(5.0, 0.1, 2e6, 4.4, 5.7, 1.0 / 30, 600.3);
            var times = points.Select(p => p.Time).ToList();
            // Values below 1 become exactly 0, and the expected values use the same zeros.
            var intensities = points.Select(p => p.Intensity < 1 ? 0f : p.Intensity).ToList();
            // Points may be dropped, so decoded lists can be shorter than the input; each decoded
            // time is matched back below.
            var (timeBytes, intensityBytes) = XicCompressor.JointCompressXicToBytesWithBoringDataElimination(times, intensities, 0.05f);
            var decodedTimes = XicCompressor.DecompressTime(timeBytes);
            var decodedIntensities = XicCompressor.DecompressIntensity(intensityBytes);

            Assert.Equal(decodedTimes.Count, decodedIntensities.Count);
            // Both streams together stay under 8 bytes per input point, e.g. under 320 bytes for
            // 40 points.
            Assert.True(timeBytes.Length + intensityBytes.Length < times.Count * 8);
            // every kept point decodes to its time and to its intensity within half precision (3 significant digits)
            foreach (var (t, v) in decodedTimes.Zip(decodedIntensities, (t, v) => (t, v)))
            {
                // Finds the input point whose time lies within 0.002 min of the decoded time.
                int i = times.FindIndex(x => Math.Abs(x - t) < 0.002);
                Assert.True(i >= 0);
                // Allows 0.1% relative plus 1 absolute error.
                Assert.InRange(v, intensities[i] * 0.999 - 1, intensities[i] * 1.001 + 1);
            }
            // The peak maximum survives within 2e3, i.e. 0.1% of 2e6.
            Assert.Equal(intensities.Max(), decodedIntensities.Max(), 2e6 * 1e-3);
        }
    }
}
