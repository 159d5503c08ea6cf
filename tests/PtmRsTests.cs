/*
 * Tests ptmRS site localisation at two levels. End to end, the example host runs a search and then
 * PtmRsStep, and the results are read back as PSM columns indexed by peptide id. Unit by unit, the
 * tests cover PTMScorer's isoform enumeration, binomial scoring and probability normalisation, and
 * PTMResultClass's report strings. Helpers build a phospho modification on S, T and Y, peptides
 * modified at 1-based sites, and the set of modifications to score. One test writes its own FASTA
 * and MGF files so that the static cysteine masses and the phospho site are known exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GARSANO.Examples.Host;
using GARSANO.ptmRS;
using Xunit;

namespace GARSANO.Tests
{
    public class PtmRsTests
    {
        /// <summary>
        /// Phospho gets id 1, the id the Sites helper filters on. Its targets are S, T and Y, and
        /// the H3PO4 neutral loss is attached to S and T only; Y has no loss entry.
        /// </summary>
        private static AminoAcidModification Phospho()
        {
            var loss = new AminoAcidModification.NeutralLoss("H3PO4", 97.976896);
            return new AminoAcidModification(1, "Phospho", "Phospho", 79.966331, AminoAcidSequence.ParseAASequence("STY"),
                new Dictionary<AminoAcidModification.TargetInformation, List<AminoAcidModification.NeutralLoss>>
                {
                    { new AminoAcidModification.TargetInformation(-1, 'S'), new List<AminoAcidModification.NeutralLoss> { loss } },
                    { new AminoAcidModification.TargetInformation(-1, 'T'), new List<AminoAcidModification.NeutralLoss> { loss } },
                });
        }

        /// <summary>
        /// Sites are 1-based residue positions, converted to 0-based indices into the parsed
        /// residues. Every site receives the same modification object.
        /// </summary>
        private static AminoAcidSequence Peptide(int id, string residues, AminoAcidModification modification, params int[] sites)
        {
            var aminoAcids = AminoAcidSequence.ParseAASequence(residues);
            foreach (int site in sites)
                aminoAcids[site - 1].setModification(modification);
            return new AminoAcidSequence(id, 1, aminoAcids, null, null);
        }

        private static ModificationManagement Scored(params AminoAcidModification[] modifications)
        {
            // Only the modifications listed here may be moved between sites. Any other
            // modification on a residue stays where it is, as the fixed-site case below shows.
            return new ModificationManagement(null, modifications.ToList());
        }

        [Theory]
        [InlineData(new object[] { new string[0] })]
        // the node's own fragment tolerance, given in mmu
        [InlineData(new object[] { new[] { "UseDefaultTolerance=false", "FragmentTolerance=20 mmu" } })]
        public void LocalisesThePhosphoSitesOfTheExampleRun(string[] args)
        {
            var run = HostRun.FromArguments(args);
            run.Out = new StringWriter();
            // The search must run first, because ptmRS scores the PSMs that the search step adds
            // to run.Services.
            SearchStep.Run(run);
            PtmRsStep.Run(run);

            var columns = PtmRsStep.Columns(run.Services, run.PtmRsNode);
            var best = columns["ptmRS: Best Site Probabilities"];
            var confidence = columns["ptmRS: Isoform Confidence Probability [Probability]"];
            var score = columns["ptmRS: Binomial Peptide Score"];
            var psms = run.Services.PeptideSpectrumMatchService.TargetPsms.Where(p => p.Match.Sequence == "VLDSGAPTPAEK" || p.Match.Sequence == "AGEPLSPGLEAR").ToList();
            // This guards against the loop passing with no checks when the search returns fewer
            // matches.
            Assert.True(psms.Count >= 4);
            foreach (var psm in psms)
            {
                int id = psm.Match.PeptideID;
                // one S/T/Y: S6; two candidates S4, T8: the ions place it on T8 (also for the search's S4 match)
                string site = psm.Match.Sequence == "AGEPLSPGLEAR" ? "S6(Phospho): " : "T8(Phospho): ";
                Assert.StartsWith(site, (string)best[id]);
                // After the site prefix comes a percentage with an invariant-culture decimal
                // point, e.g. "T8(Phospho): 99.0".
                Assert.True(double.Parse(((string)best[id]).Substring(site.Length), System.Globalization.CultureInfo.InvariantCulture) >= 99.0);
                Assert.True((double)score[id] > 0);
                // The site label is rebuilt from each search modification, with Location 0-based:
                // index 7 of VLDSGAPTPAEK gives "T8(Phospho): ". The isoform confidence must be
                // near 1 when the search already chose that site and near 0 when it chose S4.
                bool onTheSite = psm.Match.Modifications.Any(m => psm.Match.Sequence[m.Location] + (m.Location + 1).ToString() + "(Phospho): " == site);
                Assert.True(onTheSite ? (double)confidence[id] > 0.99 : (double)confidence[id] < 0.01);
            }
            // the PSM table shows the column apQuant reads
            Assert.Contains(run.EntityDataService.GetProperties<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch>(), p => p.PropertyDescription.DisplayName == "ptmRS: Best Site Probabilities");
        }

        [Fact]
        public void TheSearchsStaticModificationsAreInItsPsmsInPtmRsFragmentsAndInTheTheoreticalMass()
        {
            // one HCD spectrum (b and y ions) of TCVADESHAGCEK with Carbamidomethyl on both C (static) and Phospho on S7
            const string peptide = "TCVADESHAGCEK";
            const double proton = 1.007276466812, water = 18.0105646837;
            var residues = peptide.Select(c => Thermo.Magellan.BL.Data.AminoAcids.Get(c).MonoisotopicMass + (c == 'C' ? 57.021464 : 0)).ToArray();
            // Index 6 is S7 of TCVADESHAGCEK, the phospho site; both C residues already carry the
            // +57.021464 Carbamidomethyl mass.
            residues[6] += 79.966331;
            // This is [M+H]+: the residue masses plus water plus one proton. The PSM table's
            // theoretical mass is compared with it at the end.
            double mh = residues.Sum() + water + proton;
            // For each cleavage i from 1 to 12, the code adds one b ion (the first i residues plus
            // a proton) and one y ion (the remaining residues plus water and a proton), 24 peaks
            // in all.
            var ions = Enumerable.Range(1, peptide.Length - 1).SelectMany(i => new[] { residues.Take(i).Sum() + proton, residues.Skip(i).Sum() + water + proton });
            // A unique temporary folder is used per run. It is deleted once both steps have read
            // its files.
            var dir = Path.Combine(Path.GetTempPath(), "ptmrs-static-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Tryptic cleavage after each K splits this protein into MK, TCVADESHAGCEK and
            // LLYCSNGGHFLR, so the searched peptide is present.
            File.WriteAllText(Path.Combine(dir, "proteins.fasta"), ">1 CYS_EXAMPLE\nMKTCVADESHAGCEKLLYCSNGGHFLR\n");
            // PEPMASS is the m/z of the doubly charged ion, (MH+ + proton) / 2, matching
            // CHARGE=2+. The peaks are written in ascending m/z, all with the same intensity.
            File.WriteAllLines(Path.Combine(dir, "run.mgf"), new[] { "BEGIN IONS", "TITLE=run scan 1", "SCANS=1", "RTINSECONDS=300", "MSLEVEL=2",
                    "PEPMASS=" + ((mh + proton) / 2).ToString(CultureInfo.InvariantCulture), "CHARGE=2+", "ACTIVATION=HCD" }
                .Concat(ions.OrderBy(m => m).Select(m => m.ToString("F5", CultureInfo.InvariantCulture) + " 10000")).Concat(new[] { "END IONS" }));

            var run = HostRun.FromArguments(new[] { dir });
            run.Out = new StringWriter();
            SearchStep.Run(run);
            PtmRsStep.Run(run);
            Directory.Delete(dir, true);

            var psm = run.Services.PeptideSpectrumMatchService.TargetPsms.Single(p => p.Match.SearchEngineRank == 1);
            Assert.Equal("C2(Carbamidomethyl); S7(Phospho); C11(Carbamidomethyl)", Thermo.Magellan.BL.Processing.PeptideSpectrumMatchService.ModificationsText(psm.Match));
            // ptmRS counts the static masses in the fragments and localises only the dynamic Phospho
            var best = (string)PtmRsStep.Columns(run.Services, run.PtmRsNode)["ptmRS: Best Site Probabilities"][psm.Match.PeptideID];
            Assert.StartsWith("S7(Phospho): ", best);
            Assert.True(double.Parse(best.Substring("S7(Phospho): ".Length), CultureInfo.InvariantCulture) >= 99.0, best);
            // the PSM table's theoretical MH+ (apQuant's DeltaM1 compares it with the MS1 m/z) is the peptide's
            var row = run.EntityDataService.CreateEntityItemReader().ReadAll<Thermo.PD.EntityDataFramework.TargetPeptideSpectrumMatch>()
                .Single(p => p.PeptideID == psm.Match.PeptideID);
            // Agreement with the hand-computed MH+ to four decimal places shows that both the
            // static and the phospho masses are counted.
            Assert.Equal(mh, row.TheoreticalMass, 4);
        }

        [Fact]
        public void IsoformsArePlacementsOnFreeTargetsUpToTheCap()
        {
            var phospho = Phospho();
            var oxidation = new AminoAcidModification(2, "Oxidation", "Oxidation", 15.994915, AminoAcidSequence.ParseAASequence("M"), null);
            // one phospho, targets S4 and T8 (P, A ... are no targets)
            var isoforms = PTMScorer.EnumerateIsoforms(Peptide(1, "VLDSGAPTPAEK", phospho, 4), Scored(phospho), 0);
            Assert.Equal(new[] { "4", "8" }, isoforms.Select(Sites).ToArray());

            // two phosphos on three targets: C(3,2) = 3; a cap of 2 leaves the group unscored (null), a cap of 3 does not
            var twoSites = Peptide(2, "SATAYK", phospho, 1, 3);
            Assert.Equal(new[] { "1,3", "1,5", "3,5" }, PTMScorer.EnumerateIsoforms(twoSites, Scored(phospho), 3).Select(Sites).ToArray());
            Assert.Null(PTMScorer.EnumerateIsoforms(twoSites, Scored(phospho), 2));

            // a residue with a modification that is not scored keeps it and takes no scored one (T3 would be a target)
            var fixedSite = Peptide(3, "SAT", phospho, 1);
            // Oxidation is set on T3 regardless of its own M target, which makes T3 an occupied
            // residue.
            fixedSite.AminoAcids[2].setModification(oxidation);
            Assert.Equal(new[] { "1" }, PTMScorer.EnumerateIsoforms(fixedSite, Scored(phospho), 0).Select(Sites).ToArray());
        }

        private static string Sites(AminoAcidModification[] isoform)
        {
            // Lists the 1-based positions that carry the modification with id 1, skipping nulls
            // and other modifications; phospho at indices 0 and 2 gives "1,3".
            return string.Join(",", isoform.Select((m, i) => m != null && m.ID == 1 ? (i + 1).ToString() : null).Where(s => s != null));
        }

        [Fact]
        public void BinomialScoreIsTheUpperTailAsMinusTenLog10()
        {
            // P(X >= 3), n = 4, p = 0.1: 4 * 0.001 * 0.9 + 0.0001 = 0.0037
            Assert.Equal(0.0037, PTMScorer.CumulativeBinomial(4, 3, 0.1), 10);
            // These are the edge cases: k = 0 covers the whole distribution (1), and k > n cannot
            // occur (0).
            Assert.Equal(1.0, PTMScorer.CumulativeBinomial(10, 0, 0.3));
            Assert.Equal(0.0, PTMScorer.CumulativeBinomial(3, 4, 0.3));
            // -10 * log10(0.0037) ≈ 24.32.
            Assert.Equal(-10 * Math.Log10(0.0037), PTMScorer.BinomialScore(4, 3, 0.1), 8);
            Assert.Equal(0.08, PTMScorer.MatchProbability(8, 0.5), 12);
            // tails far below double range stay apart (no floor at which all isoforms would tie)
            double high = PTMScorer.BinomialScore(200, 150, 1e-4);
            Assert.True(high > 3000 && !double.IsInfinity(high));
            // One more matched ion (150 against 149) must still raise the score, which a clamped
            // tail probability would hide.
            Assert.True(high > PTMScorer.BinomialScore(200, 149, 1e-4));
        }

        [Fact]
        public void IsoformProbabilitiesAreInversePNormalisedOverTheGroup()
        {
            // scores 30 and 20 are P = 1e-3 and 1e-2: p1 = 1000 / 1100
            double[] p = PTMScorer.NormaliseProbabilities(new[] { 30.0, 20.0 });
            Assert.Equal(1000.0 / 1100.0, p[0], 12);
            Assert.Equal(100.0 / 1100.0, p[1], 12);
            // very high scores do not overflow
            double[] high = PTMScorer.NormaliseProbabilities(new[] { 3000.0, 3000.0, 2990.0 });
            // The probabilities still sum to 1, and equal scores still get equal probabilities.
            Assert.Equal(1.0, high.Sum(), 12);
            Assert.Equal(high[0], high[1]);
        }

        [Fact]
        public void ReportStringsHaveTheFormParsedDownstream()
        {
            var phospho = Phospho();
            var sequence = Peptide(7, "VLDSGAPTPAEK", phospho, 4);
            // The PSM wraps the peptide with phospho on S4, which the assertions below treat as
            // the search engine's site.
            var psm = new PeptideSpectrumMatch(1, SpectrumType.HCD, 2, 632.79, new Peak[0], sequence);
            // The modification map records that placement under peptide id 7, the key every report
            // map below is read with.
            var maps = new List<SpectraPackageItem.ptmModificationPosition>
            {
                new SpectraPackageItem.ptmModificationPosition { PeptideID = 7, ModificationMap = sequence.GetModificationAASeqPosPairs(false) }
            };
            var isoforms = PTMScorer.EnumerateIsoforms(sequence, Scored(phospho), 0);
            // Scores 20 and 40 give inverse P values of 100 and 10000. The isoforms, S4 and T8 in
            // enumeration order, therefore get 100/10100 ≈ 0.0099 and 10000/10100 ≈ 0.9901.
            double[] probabilities = PTMScorer.NormaliseProbabilities(new[] { 20.0, 40.0 });
            var group = new PTMResultClass.IsoformGroup(psm, 1, maps,
                isoforms.Select((s, i) => new PTMResultClass.Isoform(s, new[] { 20.0, 40.0 }[i], probabilities[i])).ToList(), 4, Scored(phospho));
            var groups = new List<PTMResultClass.IsoformGroup> { group };

            // The best-site map reports only the top site, as a percentage with one decimal.
            Assert.Equal("T8(Phospho): 99.0", PTMResultClass.get_PeptideIDBestPrsSiteProbabilityMap(groups)[7]);
            // Every site of the given modification appears in sequence order, joined by "; ".
            Assert.Equal("S4(Phospho): 1.0; T8(Phospho): 99.0", PTMResultClass.get_PeptideIdPrsSiteProbabilitiesMap(groups, phospho)[7]);
            // as apQuant reads it
            var peak = new GARSANO.apQuant.Utils.FileTypes.Peak(0, 2, 632.79, "VLDSGAPTPAEK", 1, 0, 0, 1, "", 0, 7, "", 0, 0);
            // The apQuant peak parses the same string into one modification per site, giving
            // residue, position, title and probability in percent.
            peak.AddPhosphoRsModifications(PTMResultClass.get_PeptideIdPrsSiteProbabilitiesMap(groups, phospho)[7]);
            Assert.Equal(new[] { "S4 Phospho 1", "T8 Phospho 99" }, peak.Modifications.Select(m => m.Aa.ToString() + m.Position + " " + m.Title + " " + m.Probability).ToArray());
            // The isoform group report lists isoforms by falling probability, each in brackets.
            Assert.Equal("[T8(Phospho)]: 99.0; [S4(Phospho)]: 1.0", PTMResultClass.get_PeptideIdPrsIsoformGroupReport(groups)[7]);
            // the search engine put it on S4: that isoform's confidence
            Assert.Equal(0.0099, PTMResultClass.get_PeptideIdPrsProbabilityMap(groups)[7], 4);
            // The peptide score is the best isoform's score, 40.
            Assert.Equal(40.0, PTMResultClass.get_PeptideIdPrsScoreMap(groups)[7]);

            // a group over the isoform cap is reported so that apQuant drops it
            var scorer = new PTMScorer(null, Scored(phospho), ThreeStateEnum.Automatic, 0.5, 8, 1);
            var tooMany = scorer.Score(new SpectraPackageItem(psm, 1, maps), null);
            Assert.Equal("Too many isoforms", PTMResultClass.get_PeptideIDBestPrsSiteProbabilityMap(new List<PTMResultClass.IsoformGroup> { tooMany })[7]);
            Assert.Equal(-1, PTMResultClass.get_PeptideIdPrsScoreMap(new List<PTMResultClass.IsoformGroup> { tooMany })[7]);
        }
    }
}
