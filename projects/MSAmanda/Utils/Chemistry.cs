/*
 * Holds the element and amino acid mass tables and the mass arithmetic the search builds on: m/z
 * to uncharged mass and back, tolerance windows, ppm differences and 0.001 bin keys. Tolerance
 * turns its unit into Da or a relative ppm value at construction, so GetAbsolute gives Da for
 * CalculateLowerBound and CalculateUpperBound. AminoAcid.ImmoniumMass reads the C, O and proton
 * entries of ChemicalUtils.Chemicals, so it depends on those keys. GetAscendingPermutations keeps
 * one Permutations object per (n, k) pair in a static cache guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSAmanda.Utils
{
    /// <summary>Mono-isotopic and average mass of a chemical element or particle.</summary>
    public class Chemical
    {
        public readonly double MonoMass;
        public readonly double AvgMass;

        public Chemical(double monoMass, double avgMass)
        {
            MonoMass = monoMass;
            AvgMass = avgMass;
        }
    }

    /// <summary>Residue masses of an amino acid and the mass of its immonium ion.</summary>
    public class AminoAcid
    {
        public readonly char OneLetterCode;
        public readonly double MonoisotopicMass;
        public readonly double AverageMass;

        public AminoAcid(char oneLetterCode, double monoisotopicMass, double averageMass)
        {
            OneLetterCode = oneLetterCode;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
        }

        /// <summary>Residue mass minus CO plus a proton.</summary>
        public double ImmoniumMass
        {
            // Worked for L: 113.084064 − 12.0 − 15.99491461956 + 1.007276466812 ≈ 86.0964.
            // Monoisotopic masses are used even when the search runs on average masses.
            get { return MonoisotopicMass - ChemicalUtils.Chemicals["C"].MonoMass - ChemicalUtils.Chemicals["O"].MonoMass + ChemicalUtils.Chemicals["p"].MonoMass; }
        }
    }

    /// <summary>A mass tolerance; unit "DA", "MMU" or "PPM" (also "PARTPERMILLION").</summary>
    public class Tolerance
    {
        public readonly double Value;
        public readonly string Unit;
        /// <summary>
        /// Set only for PPM units; Value then stays relative and GetAbsolute scales it by the mass.
        /// </summary>
        public readonly bool IsPpm;

        public Tolerance(double value, string unit)
        {
            Value = value;
            // A null unit throws NullReferenceException; matching ignores case because the unit is
            // upper-cased before the switch.
            Unit = unit.ToUpperInvariant();
            switch (Unit)
            {
                case "DA":
                    break;
                case "MMU":
                    // Milli-mass units become Da, so 5 mmu is stored as 0.005 and afterwards
                    // behaves exactly like a DA tolerance.
                    Value = value / 1000.0;
                    break;
                case "PPM":
                case "PARTPERMILLION":
                    IsPpm = true;
                    break;
                default:
                    throw new ArgumentException("Unknown tolerance unit " + unit);
            }
        }

        /// <summary>The tolerance in Da at the given mass.</summary>
        public double GetAbsolute(double mass)
        {
            // 10 ppm at mass 1000 gives 1000 · 10 / 1e6 = 0.01 Da, so CalculateLowerBound and
            // CalculateUpperBound give 999.99 to 1000.01; DA and MMU tolerances give the same
            // width at every mass.
            return IsPpm ? mass * Value / 1000000.0 : Value;
        }
    }

    public static class ChemicalUtils
    {
        /// <summary>H, O, N, C (atoms), p (proton), i (spacing of isotope peaks).</summary>
        public static readonly Dictionary<string, Chemical> Chemicals = new Dictionary<string, Chemical>
        {
            { "H", new Chemical(1.00782503207, 1.00794) },
            { "O", new Chemical(15.99491461956, 15.9994) },
            { "N", new Chemical(14.0030740048, 14.0067) },
            { "C", new Chemical(12.0, 12.0107) },
            { "p", new Chemical(1.007276466812, 1.007276466812) },
            { "i", new Chemical(1.00335483, 1.00335483) },
        };

        /// <summary>Residues that can be scored (B, Z and X are replaced during digestion; J is L/I).</summary>
        public static readonly Dictionary<char, AminoAcid> AminoAcids = new[]
        {
            new AminoAcid('G', 57.021464, 57.0519), new AminoAcid('A', 71.037114, 71.0788), new AminoAcid('S', 87.032028, 87.0782),
            new AminoAcid('P', 97.052764, 97.1167), new AminoAcid('V', 99.068414, 99.1326), new AminoAcid('T', 101.047679, 101.1051),
            new AminoAcid('C', 103.009185, 103.1388), new AminoAcid('L', 113.084064, 113.1594), new AminoAcid('I', 113.084064, 113.1594),
            new AminoAcid('J', 113.084064, 113.1594), new AminoAcid('N', 114.042927, 114.1038), new AminoAcid('D', 115.026943, 115.0886),
            new AminoAcid('Q', 128.058578, 128.1307), new AminoAcid('K', 128.094963, 128.1741), new AminoAcid('E', 129.042593, 129.1155),
            new AminoAcid('M', 131.040485, 131.1926), new AminoAcid('H', 137.058912, 137.1411), new AminoAcid('F', 147.068414, 147.1766),
            new AminoAcid('R', 156.101111, 156.1875), new AminoAcid('Y', 163.063329, 163.1760), new AminoAcid('W', 186.079313, 186.2132),
            new AminoAcid('U', 150.953636, 150.0388), new AminoAcid('O', 237.147727, 237.2982),
        }.ToDictionary(a => a.OneLetterCode);

        /// <summary>
        /// Keyed by "n_k" and touched only inside the lock in GetAscendingPermutations, since all
        /// threads share it.
        /// </summary>
        private static readonly Dictionary<string, Permutations> PermutationCache = new Dictionary<string, Permutations>();

        public static double CalculateLowerBound(double mass, Tolerance tolerance)
        {
            return mass - tolerance.GetAbsolute(mass);
        }

        public static double CalculateUpperBound(double mass, Tolerance tolerance)
        {
            return mass + tolerance.GetAbsolute(mass);
        }

        /// <summary>Key of the 0.001 m/z bin a mass falls in.</summary>
        public static int CalculateIndex(double mass)
        {
            // 500.1234 gives key 500123; masses share a key when they round to the same
            // thousandth, and exact halves go to the even integer.
            return (int)Math.Round(mass * 1000.0);
        }

        public static double CalculateUnchargedMass(double mOverZ, int charge, bool mono)
        {
            double proton = mono ? Chemicals["p"].MonoMass : Chemicals["p"].AvgMass;
            // One proton is removed per charge: m/z 500.5 at charge 2 gives 1001 − 2 ·
            // 1.007276466812 ≈ 998.98545. CalculatePrecursorMassToCharge reverses this for the
            // same mono flag.
            return mOverZ * charge - charge * proton;
        }

        public static double CalculatePrecursorMassToCharge(int charge, double unchargedMass, bool mono)
        {
            double proton = mono ? Chemicals["p"].MonoMass : Chemicals["p"].AvgMass;
            return (unchargedMass + charge * proton) / charge;
        }

        public static double CalculateMassDiffInPPM(double peak, double ion)
        {
            // Positive when the peak lies above the ion: peak 1000.01 against ion 1000 gives about
            // +10 ppm.
            return (peak - ion) / ion * 1000000.0;
        }

        /// <summary>All ascending k-subsets of 0..n-1 (cached).</summary>
        public static Permutations GetAscendingPermutations(int n, int k)
        {
            string key = n + "_" + k;
            lock (PermutationCache)
            {
                Permutations p;
                if (!PermutationCache.TryGetValue(key, out p))
                {
                    // Built while the lock is held, so each (n, k) is built once and every caller
                    // gets the same shared instance.
                    p = new Permutations(n, k);
                    PermutationCache.Add(key, p);
                }
                return p;
            }
        }
    }
}
