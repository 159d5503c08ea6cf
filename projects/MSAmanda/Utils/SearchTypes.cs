using System;
using System.Collections.Generic;
using System.Linq;

namespace MSAmanda.Utils
{
    public class Enzyme
    {
        public enum CLEAVAGE_SPECIFICITY { FULL, SEMI, SEMI_CLEAVAGE_SITE, MULTIPLE_CLEAVAGE_SITES }

        public string Name { get; set; }
        /// <summary>Residues at which the enzyme cleaves; "" = unspecific, "X" = every residue.</summary>
        public string CleavageSites { get; set; }
        /// <summary>Residues that block a cleavage when they stand on the other side of the site.</summary>
        public string CleavageInhibitors { get; set; }
        /// <summary>1: cleaves after the site residue, 0: before it.</summary>
        public int Offset { get; set; }
        public CLEAVAGE_SPECIFICITY Specificity { get; set; }
    }

    public class Modification
    {
        public Modification(string title, string name, double monoMass, double avgMass, char aa, bool fixedModification, double[] neutralLosses,
            bool nTerminal, bool cTerminal, int id, bool proteinTerminus, bool semiFixed)
        {
            Title = title;
            Name = name;
            MonoMass = monoMass;
            AvgMass = avgMass;
            AA = aa;
            Fixed = fixedModification;
            NeutralLosses = neutralLosses ?? new double[0];
            NTerminal = nTerminal;
            CTerminal = cTerminal;
            ID = id;
            ProteinTerminus = proteinTerminus;
            SemiFixed = semiFixed;
        }

        public string Title { get; private set; }
        public string Name { get; private set; }
        public double MonoMass { get; private set; }
        public double AvgMass { get; private set; }
        /// <summary>The residue; ' ' or '\0' for none.</summary>
        public char AA { get; private set; }
        public bool Fixed { get; private set; }
        public double[] NeutralLosses { get; private set; }
        public bool NTerminal { get; private set; }
        public bool CTerminal { get; private set; }
        public int ID { get; private set; }
        public bool ProteinTerminus { get; private set; }
        public bool SemiFixed { get; private set; }
    }

    public class InstrumentSetting
    {
        public bool UseAIon { get; set; }
        public bool UseBIon { get; set; }
        public bool UseCIon { get; set; }
        public bool UseXIon { get; set; }
        public bool UseYIon { get; set; }
        public bool UseZIon { get; set; }
        public bool UseZPlusHIon { get; set; }
        public bool UseZPlusTwoHIon { get; set; }
        public bool UseImmoniumIons { get; set; }
        public bool UseInternalFragments { get; set; }
        public bool UseWaterLosses { get; set; }
        public bool UseAmmoniaLosses { get; set; }

        /// <summary>Reads a comma-separated ion list such as "a,b,y,H2O,NH3,Imm" or "c,y,z+1,z+2"; unknown tokens are ignored.</summary>
        public static InstrumentSetting Parse(string ions)
        {
            var setting = new InstrumentSetting();
            foreach (string raw in ions.Split(','))
            {
                switch (raw.Trim().ToLowerInvariant())
                {
                    case "a": setting.UseAIon = true; break;
                    case "b": setting.UseBIon = true; break;
                    case "c": setting.UseCIon = true; break;
                    case "x": setting.UseXIon = true; break;
                    case "y": setting.UseYIon = true; break;
                    case "z": setting.UseZIon = true; break;
                    case "z+1": setting.UseZPlusHIon = true; break;
                    case "z+2": setting.UseZPlusTwoHIon = true; break;
                    case "imm": setting.UseImmoniumIons = true; break;
                    case "int": setting.UseInternalFragments = true; break;
                    case "h2o": setting.UseWaterLosses = true; break;
                    case "nh3": setting.UseAmmoniaLosses = true; break;
                }
            }
            return setting;
        }
    }

    /// <summary>Settings of one search: ion types, mass type, and the database part currently loaded.</summary>
    public class ChemicalData
    {
        private readonly Dictionary<string, InstrumentSetting> ionSettings = new Dictionary<string, InstrumentSetting>();

        public ChemicalData()
        {
            UseMonoisotopicMass = true;
            CurrentInstrumentSetting = InstrumentSetting.Parse("b,y");
        }

        public bool UseMonoisotopicMass { get; set; }
        public InstrumentSetting CurrentInstrumentSetting { get; set; }
        public Protein[] Proteins { get; set; }
        public Dictionary<double, List<DBIndex>> Indices { get; set; }
        public SortedSet<double> LoadedMasses { get; set; }

        /// <summary>Reads the selectable ion combinations, one per line.</summary>
        public void ReadIonSettingsFromString(IEnumerable<string> lines)
        {
            ionSettings.Clear();
            foreach (string line in lines)
            {
                string option = line.Trim();
                if (option.Length > 0 && !ionSettings.ContainsKey(option))
                    ionSettings.Add(option, InstrumentSetting.Parse(option));
            }
        }

        /// <summary>Selects the ion combination read before whose text equals the given one; other text is read as an ion list itself.</summary>
        public void SetIons(string ions)
        {
            InstrumentSetting setting;
            string key = (ions ?? "b,y").Trim();
            CurrentInstrumentSetting = ionSettings.TryGetValue(key, out setting) ? setting : InstrumentSetting.Parse(key);
        }
    }

    public class Spectrum
    {
        public int Charge { get; set; }
        public string ScanNumber { get; set; }
        public int SpectrumId { get; set; }
        public string Title { get; set; }
        public double RT { get; set; }
        public double MOverZ { get; set; }
        public double UnchargedPepMass { get; set; }
        /// <summary>Intensity by peak index (ChemicalUtils.CalculateIndex of the m/z).</summary>
        public Dictionary<int, double> Peaks { get; set; }
        /// <summary>The peak m/z values, in step with Peaks.</summary>
        public SortedSet<double> Masses { get; set; }
    }

    public class Result
    {
        public Result()
        {
            Scores = new SortedDictionary<double, List<Peptide>>();
            SpectrumID = "";
            Title = "";
        }

        /// <summary>Peptides by their probability score (lower is better).</summary>
        public SortedDictionary<double, List<Peptide>> Scores { get; set; }
        public string SpectrumID { get; set; }
        public string Title { get; set; }
        public double MOverZ { get; set; }
        public int Charge { get; set; }
        public int NrPeptides { get; set; }
        public double RetentionTime { get; set; }
    }

    /// <summary>Where a digested peptide sits: protein (index into the loaded part), start, length; ChangedAAs holds
    /// the residues that replace its B, Z and X in order.</summary>
    public class DBIndex
    {
        public int ProteinIndex { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public int MissedCleavages { get; set; }
        public string ChangedAAs { get; set; }
    }
}
