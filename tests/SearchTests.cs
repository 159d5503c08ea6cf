/*
 * Tests the example host's search step end to end, along with the parts it builds on: tryptic
 * digestion, the gzip digest file, mass tolerance bounds, the intensity-weighted binomial score
 * and internal fragment ions. The end-to-end test runs the host from arguments. For each MS2
 * spectrum it then checks the rank-one target match against the peptide named in the spectrum
 * title, the FASTA proteins that contain that peptide, and the decoys for the same spectrum. The
 * unit tests build small digesters, spectra and peptides by hand, so each expected value can be
 * traced from monoisotopic residue masses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GARSANO.Examples.Host;
using MSAmanda.Core;
using MSAmanda.Utils;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics.FastaFileHandling;
using Thermo.PD.EntityDataFramework;
using Xunit;

namespace GARSANO.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Runs once with default arguments and once with the enzyme parameter given explicitly,
        /// and both runs must pass the same assertions.
        /// </summary>
        [Theory]
        [InlineData(new object[] { new string[0] })]
        [InlineData(new object[] { new[] { "EnzymeParam=Trypsin (FullySpecific)" } })]
        public void SearchStepFindsEachSpectrumsPeptideAsRankOneWithItsProtein(string[] args)
        {
            var run = HostRun.FromArguments(args);
            // Captures the step's text output in memory instead of writing it to the console.
            run.Out = new StringWriter();
            SearchStep.Run(run);

            var psms = run.Services.PeptideSpectrumMatchService;
            var proteins = FastaReader.Read(run.FastaFiles.Single());
            // the example data's phosphopeptides and their sites (examples/data/README.md)
            var sites = new Dictionary<string, string> { { "AGEPLSPGLEAR", "S6(Phospho)" }, { "VLDSGAPTPAEK", "T8(Phospho)" } };
            // Only MS2 spectra carry an expected peptide, and the NotEmpty check keeps the loop
            // from passing with nothing to check.
            var ms2 = run.RawFiles.SelectMany(r => r.Spectra).Where(s => s.ScanEvent.MSOrder == MSOrderType.MS2).ToList();
            Assert.NotEmpty(ms2);
            foreach (var spectrum in ms2)
            {
                // The example data puts the expected peptide as the last space-separated word of
                // the spectrum title.
                string peptide = spectrum.Header.Title.Split(' ').Last();
                // Exactly one rank-one target PSM must exist per spectrum, so a tie or a missing
                // match fails at the next line.
                var rankOne = psms.TargetPsms.Where(p => p.SpectrumID == spectrum.Header.SpectrumID && p.Match.SearchEngineRank == 1).ToList();
                Assert.Single(rankOne);
                Assert.Equal(peptide, rankOne[0].Match.Sequence);
                // Peptides without a listed site must have empty modification text.
                Assert.Equal(sites.ContainsKey(peptide) ? sites[peptide] : "", PeptideSpectrumMatchService.ModificationsText(rankOne[0].Match));
                // The protein IDs must equal the NumericIDs of every FASTA entry containing the
                // peptide, in the order the reader returns them.
                Assert.Equal(proteins.Where(p => p.Sequence.Contains(peptide)).Select(p => p.NumericID.Value),
                    rankOne[0].Proteins.Select(p => p.ProteinID));
                // Every decoy for this spectrum must score strictly below the rank-one target on
                // the search node's main PSM score.
                int scoreId = run.SearchNode.MainPsmScore.ScoreID;
                Assert.All(psms.DecoyPsms.Where(d => d.SpectrumID == spectrum.Header.SpectrumID),
                    d => Assert.True(d.Match.Scores[scoreId] < rankOne[0].Match.Scores[scoreId]));
            }
            // full specificity: every candidate, target or decoy, ends at a cleavage site
            Assert.All(psms.AllPsms, p => Assert.Contains(p.Match.Sequence.Last(), "KR"));
            // the persisted target PSMs are the PSM table of the result store
            Assert.Equal(psms.TargetPsms.Count, run.EntityDataService.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>().Count());
        }

        /// <summary>
        /// Trypsin cuts after K or R (Offset 1) unless the next residue is P, with monoisotopic
        /// masses and full specificity unless another is given.
        /// </summary>
        private static ProteinDigester Trypsin(int missedCleavages, Enzyme.CLEAVAGE_SPECIFICITY specificity = Enzyme.CLEAVAGE_SPECIFICITY.FULL)
        {
            return new ProteinDigester
            {
                Enzyme = new Enzyme { Name = "Trypsin", CleavageSites = "KR", CleavageInhibitors = "P", Offset = 1, Specificity = specificity },
                MissedCleavages = missedCleavages,
                Mono = true,
            };
        }

        /// <summary>
        /// Renders each digest tuple as the substring from start and length, then "/" and the
        /// missed-cleavage count, sorted so the comparison ignores digest order.
        /// </summary>
        private static string[] Peptides(ProteinDigester digester, string sequence)
        {
            return digester.Digest(sequence).Select(p => sequence.Substring(p.Item1, p.Item2) + "/" + p.Item3).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void DigestionCutsAfterKAndRNotBeforePAndCountsMissedCleavages()
        {
            // GAKLLRPGGKEE is cut after the K at index 2 (GAK) and after the K at index 9
            // (LLRPGGK), but not after R at index 5 because P follows, which leaves EE.
            const string protein = "GAKLLRPGGKEE";
            Assert.Equal(new[] { "EE/0", "GAK/0", "LLRPGGK/0" }, Peptides(Trypsin(0), protein));
            // With one missed cleavage, each pair of neighbouring pieces also appears joined
            // (GAK+LLRPGGK, LLRPGGK+EE), counted as 1.
            Assert.Equal(new[] { "EE/0", "GAK/0", "GAKLLRPGGK/1", "LLRPGGK/0", "LLRPGGKEE/1" }, Peptides(Trypsin(1), protein));
            // semi-specific: one end at a cleavage site is enough
            Assert.Contains("GA/0", Peptides(Trypsin(0, Enzyme.CLEAVAGE_SPECIFICITY.SEMI), protein));
            // GA ends after A, which is not a cleavage site; SEMI accepts it through the protein
            // start, while MULTIPLE_CLEAVAGE_SITES rejects it.
            Assert.DoesNotContain("GA/0", Peptides(Trypsin(0, Enzyme.CLEAVAGE_SPECIFICITY.MULTIPLE_CLEAVAGE_SITES), protein));
            // a leading methionine may be removed
            Assert.Contains("AK/0", Peptides(Trypsin(0), "MAKGG"));
        }

        [Fact]
        public void DigestFileHoldsNeutralMassesBlockLocalProteinIndicesAndAmbiguityExpansions()
        {
            // A unique temp folder per run keeps repeated runs apart; it is deleted once the file
            // has been read.
            var dir = Path.Combine(Path.GetTempPath(), "search-digest-" + Guid.NewGuid().ToString("N"));
            var digester = Trypsin(0);
            // GBK holds the ambiguity code B, which the expected entries show expanded into an N
            // and a D variant.
            digester.Proteins = new[] { new Protein("GAK", "7"), new Protein("GBK", "8") };
            digester.PathToSave = dir;
            digester.SaveName = "db_1";
            digester.Offset = 4000; // second block of the file: indices stay local to the block
            digester.DigestProteins();
            string[] lines;
            // The digest file is gzip-compressed text with one tab-separated line per entry: the
            // mass first, then the entry key.
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(Path.Combine(dir, "db_1")), CompressionMode.Decompress)))
                lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Directory.Delete(dir, true);

            // Neutral peptide mass is the residue sum plus water, which is two hydrogens and one
            // oxygen.
            double water = 2 * 1.00782503207 + 15.99491461956;
            // InvariantCulture makes the parse independent of the machine's decimal separator.
            var byEntry = lines.Select(l => l.Split('\t')).ToDictionary(f => f[1], f => double.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture));
            // Three entries are expected: GAK from protein index 0, and GNK and GDK from index 1.
            // The indices stay 0 and 1 despite Offset 4000.
            Assert.Equal(3, byEntry.Count);
            // G 57.021464 + A 71.037114 + K 128.094963 + water 18.010565 gives about 274.164106,
            // compared to 6 decimals.
            Assert.Equal(57.021464 + 71.037114 + 128.094963 + water, byEntry["0,0,3,0,"], 6);
            Assert.Equal(57.021464 + 114.042927 + 128.094963 + water, byEntry["1,0,3,0,N"], 6);
            Assert.Equal(57.021464 + 115.026943 + 128.094963 + water, byEntry["1,0,3,0,D"], 6);
        }

        [Fact]
        public void ToleranceIsRelativeInPpmAndAbsoluteInDaOrMmu()
        {
            // 10 ppm of 1000 is 0.01, giving 999.99; 10 ppm of 2000 is 0.02. Unit names match
            // regardless of case.
            Assert.Equal(999.99, ChemicalUtils.CalculateLowerBound(1000, new Tolerance(10, "PPM")), 9);
            Assert.Equal(2000.02, ChemicalUtils.CalculateUpperBound(2000, new Tolerance(10, "ppm")), 9);
            Assert.Equal(1999.98, ChemicalUtils.CalculateLowerBound(2000, new Tolerance(0.02, "DA")), 9);
            // 0.5 mmu is 0.0005 Da, so the bound is 500.0005.
            Assert.Equal(500.0005, ChemicalUtils.CalculateUpperBound(500, new Tolerance(0.5, "MMU")), 9);
            Assert.Equal(1000.01, ChemicalUtils.CalculateUpperBound(1000, new Tolerance(10, "PARTPERMILLION")), 9);
            // An unknown unit throws ArgumentException when the tolerance is constructed.
            Assert.Throws<ArgumentException>(() => new Tolerance(1, "PERCENT"));
        }

        /// <summary>
        /// Builds a spectrum with intensity 100 at every picked mass, with peaks keyed by
        /// CalculateIndex, and scores the peptide at 0.02 Da MS2 tolerance over a 1000 window. The
        /// returned Key is the probability the later assertions compare.
        /// </summary>
        private static double Score(Peptide peptide, List<double> picked, double reachableIntensity)
        {
            var spectrum = new MSAmanda.Utils.Spectrum
            {
                Peaks = picked.ToDictionary(ChemicalUtils.CalculateIndex, m => 100.0),
                Masses = new SortedSet<double>(picked),
            };
            var score = new IntensityRelatedBinomScore
            {
                CurrentSpectrum = spectrum, PickedPeaks = picked, PossibleReachableIntensity = reachableIntensity,
                MassToleranceMS2 = new Tolerance(0.02, "DA"), MassWindow = 1000, Peptide = peptide,
            };
            return score.CalculateScore().Key;
        }

        [Fact]
        public void ScoreIsBinomialProbabilityOfMatchedPeaksWeightedByMatchedIntensity()
        {
            const string sequence = "PEPTIDEK";
            double mass = sequence.Sum(c => ChemicalUtils.AminoAcids[c].MonoisotopicMass) + 2 * 1.00782503207 + 15.99491461956;
            var peptide = new Peptide(mass, sequence, 2, new MSAmanda.Utils.Modification[sequence.Length + 2], 0, "1", new int[0], 0, 1, 2,
                100, 1100, 0.04, 100, InstrumentSetting.Parse("b,y"), ChemicalUtils.AminoAcids, true, new Dictionary<int, char>());
            // Only ions inside the 100 to 1100 window are offered as matchable peaks.
            var ions = peptide.Ions.Where(m => m > 100 && m < 1100).ToList();
            // One evenly spaced noise peak per ion, so every call below sees extra unmatched
            // peaks.
            var noise = Enumerable.Range(0, ions.Count).Select(i => 150.5 + 61.3 * i).ToList();

            // Reachable intensity is set to 200 per ion, twice the intensity of one picked peak.
            double all = Score(peptide, ions.Concat(noise).OrderBy(m => m).ToList(), 100.0 * 2 * ions.Count);
            double half = Score(peptide, ions.Take(ions.Count / 2).Concat(noise).OrderBy(m => m).ToList(), 100.0 * 2 * ions.Count);
            double none = Score(peptide, noise, 100.0 * 2 * ions.Count);
            // Fewer matched ions give a higher probability, and no match at all gives exactly 1.
            Assert.True(all < half && half < 1, all + " " + half);
            Assert.Equal(1.0, none);
            // the probability is divided by the share of the reachable intensity that the matches explain
            double allReachableDoubled = Score(peptide, ions.Concat(noise).OrderBy(m => m).ToList(), 100.0 * 4 * ions.Count);
            // Doubling the reachable intensity halves the explained share and so doubles the
            // probability, checked to 12 digits.
            Assert.Equal(2 * all, allReachableDoubled, 12);
            // the node turns the probability into the Amanda score -10 log10 p
            Assert.True(-10 * Math.Log10(all) > 100);
        }

        [Fact]
        public void InternalFragmentsAreTheInnerResiduesPlusAProton()
        {
            const string sequence = "PEPTIDEK";
            double mass = sequence.Sum(c => ChemicalUtils.AminoAcids[c].MonoisotopicMass) + 2 * 1.00782503207 + 15.99491461956;
            var peptide = new Peptide(mass, sequence, 1, new MSAmanda.Utils.Modification[sequence.Length + 2], 0, "1", new int[0], 0, 1, 2,
                100, 1100, 0.04, 100, InstrumentSetting.Parse("int"), ChemicalUtils.AminoAcids, true, new Dictionary<int, char>());
            // EPTIDE (without the first and the last residue) and PTID
            foreach (string inner in new[] { "EPTIDE", "PTID" })
            {
                // The expected mass is the residue sum of the inner sequence plus the proton mass
                // from Chemicals["p"], matched within 1e-6.
                double expected = inner.Sum(c => ChemicalUtils.AminoAcids[c].MonoisotopicMass) + ChemicalUtils.Chemicals["p"].MonoMass;
                Assert.Contains(peptide.Ions, m => Math.Abs(m - expected) < 1e-6);
            }
        }
    }
}
