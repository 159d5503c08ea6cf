/*
 * Represents one quantified peptide feature: retention times, charge, m/z, sequence, intensity,
 * area, scores and a list of Modification objects. Three constructors build it from raw values,
 * copy another peak, or copy it while shifting retention times by deltaT and masses by a ppm-based
 * amount. Two methods fill Modifications by parsing semicolon-separated strings in different
 * formats. SearchName turns sequence, charge, isotope, modifications and CompVoltage into a key
 * string, and it depends on Modification.RelevanceBorder to split modifications into two groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GARSANO.apQuant.Utils.FileTypes
{
    [Serializable]
    public class Peak
    {
        /// <summary>
        /// Starts empty and the setter ignores null, so Accession never returns null.
        /// </summary>
        private string _accession = String.Empty;

        public Peak(double retentionTime, int charge, double massOverCharge, string sequence, int spectrumFileId, double intensity, double area, int scanNumber, string accession, double mainScore, int pepdideId, string idSource, double theoreticalMass, double compV, int problem = 0)
        {
            RetentionTime = retentionTime;
            Charge = charge;
            MassOverCharge = massOverCharge;
            Sequence = sequence;
            SpectrumFileId = spectrumFileId;
            Intensity = intensity;
            Area = area;
            Modifications = new List<Modification>();
            ScanNumber = scanNumber;
            Accession = accession;
            MainScore = mainScore;
            PeptideId = pepdideId;
            IdSource = idSource;
            Problem = problem;
            TheoreticalMass = theoreticalMass;
            CompVoltage = compV;
        }

        /// <summary>
        /// Plain copy. Modifications refers to the same list as otherPeak, so adding or removing an
        /// entry through one peak is seen by the other.
        /// </summary>
        public Peak(Peak otherPeak)
        {
            Accession = otherPeak.Accession;
            ApexRetentionTime = otherPeak.ApexRetentionTime;
            Area = otherPeak.Area;
            AreaTimes = otherPeak.AreaTimes;
            Charge = otherPeak.Charge;
            IdSource = otherPeak.IdSource;
            Intensity = otherPeak.Intensity;
            Isotope = otherPeak.Isotope;
            MainScore = otherPeak.MainScore;
            MassOverCharge = otherPeak.MassOverCharge;
            Modifications = otherPeak.Modifications;
            MomentumRetentionTime = otherPeak.MomentumRetentionTime;
            PeakScore = otherPeak.PeakScore;
            PeptideId = otherPeak.PeptideId;
            Problem = otherPeak.Problem;
            RetentionTime = otherPeak.RetentionTime;
            Sequence = otherPeak.Sequence;
            SpectrumFileId = otherPeak.SpectrumFileId;
            ScanNumber = otherPeak.ScanNumber;
            TheoreticalMass = otherPeak.TheoreticalMass;
            CompVoltage = otherPeak.CompVoltage;
        }

        /// <summary>
        /// Shifted copy: all three retention times move by deltaT, and MassOverCharge and
        /// TheoreticalMass each gain what Static.CalculatePpm returns for that value and deltaM.
        /// The modification list is new here, but the Modification objects in it are still shared
        /// with otherPeak.
        /// </summary>
        public Peak(Peak otherPeak, double deltaT, double deltaM)
        {
            Accession = otherPeak.Accession;
            ApexRetentionTime = otherPeak.ApexRetentionTime + deltaT;
            Area = otherPeak.Area;
            AreaTimes = otherPeak.AreaTimes;
            Charge = otherPeak.Charge;
            IdSource = otherPeak.IdSource;
            Intensity = otherPeak.Intensity;
            Isotope = otherPeak.Isotope;
            MainScore = otherPeak.MainScore;
            MassOverCharge = otherPeak.MassOverCharge + Static.CalculatePpm(otherPeak.MassOverCharge, deltaM);
            Modifications = new List<Modification>(otherPeak.Modifications);
            MomentumRetentionTime = otherPeak.MomentumRetentionTime + deltaT;
            PeakScore = otherPeak.PeakScore;
            PeptideId = otherPeak.PeptideId;
            Problem = otherPeak.Problem;
            RetentionTime = otherPeak.RetentionTime + deltaT;
            Sequence = otherPeak.Sequence;
            SpectrumFileId = otherPeak.SpectrumFileId;
            ScanNumber = otherPeak.ScanNumber;
            TheoreticalMass = otherPeak.TheoreticalMass + Static.CalculatePpm(otherPeak.TheoreticalMass, deltaM);
            CompVoltage = otherPeak.CompVoltage;
        }

        public double RetentionTime { get; private set; }
        public int Charge { get; private set; }
        public double MassOverCharge { get; set; }
        public string Sequence { get; set; }
        public int SpectrumFileId { get; private set; }
        public double Intensity { get; private set; }
        public double Area { get; set; }
        public Tuple<double, double> AreaTimes { get; set; }
        public List<Modification> Modifications { get; set; }
        public int ScanNumber { get; set; }
        public double MainScore { get; set; }
        public int PeptideId { get; set; }
        public double MomentumRetentionTime { get; set; }
        public double ApexRetentionTime { get; set; }
        public string IdSource { get; set; }
        public int Problem { get; set; }
        public double TheoreticalMass { get; set; }
        public Static.Isotope Isotope { get; set; }
        public double PeakScore { get; set; }
        public double CompVoltage { get; private set; }

        /// <summary>
        /// Sequence "peptk", charge 2, one relevant S3(Phospho):High, none below the border and
        /// CompVoltage 0 give "PEPTK[2]_" + Isotope + "_S3(Phospho):High;{};1".
        /// </summary>
        public string SearchName
        {
            get
            {
                StringBuilder searchName = new StringBuilder();
                // Throws if Sequence is null; upper-casing makes the same sequence in different
                // case produce the same key.
                searchName.Append(Sequence.ToUpper());
                searchName.Append("[" + Charge + "]");
                searchName.Append("_" + Isotope + "_");
                // Relevant modifications come first, and the rest go inside the braces. The count
                // appended afterwards includes both groups.
                foreach (Modification m in Modifications.Where(m => m.IsRelevant()))
                {
                    searchName.Append((m?.ToString() + ";"));
                }

                searchName.Append("{");
                foreach (Modification m in Modifications.Where(m => !m.IsRelevant()))
                {
                    searchName.Append((m?.ToString() + ";"));
                }

                searchName.Append("};");
                searchName.Append(Modifications.Count);
                // The "_CV" suffix appears only when CompVoltage is nonzero, so peaks without it
                // keep the shorter key.
                if (CompVoltage != 0)
                {
                    searchName.Append("_CV" + CompVoltage);
                }

                return searchName.ToString();
            }
        }

        public string Accession
        {
            get => _accession;
            set
            {
                if (value == null)
                {
                    return;
                }

                // The value is cut to 60 characters before commas become underscores, so the
                // result is never longer than 60 characters.
                _accession = value.Length > 60 ? value.Substring(0, 60) : value;
                _accession = _accession.Replace(",", "_");
            }
        }

        /// <summary>
        /// Each ';'-separated entry holds a residue, a position, a name in parentheses and a
        /// probability after ": ". For example, " S5(Phospho): 98.5" gives residue S, position 5,
        /// name Phospho and probability 98.5. Entries without '(' are skipped, including empty
        /// ones.
        /// </summary>
        public void AddPhosphoRsModifications(string modifications)
        {
            foreach (string s in modifications.Split(';'))
            {
                if (!s.Contains("("))
                {
                    continue;
                }

                char aa = s[0];
                // Entries after the first usually begin with a space left by the split, so the
                // residue is then the second character.
                if (aa == ' ') { aa = s[1]; }
                // Takes the first run of digits in the entry. If there is none, int.Parse gets an
                // empty string and throws FormatException.
                int position = int.Parse(Regex.Match(s, @"\d+").Value);
                string name = Regex.Match(s, @"\(([^)]*)\)").Groups[1].Value;
                name.Replace("(", String.Empty);
                name.Replace(")", String.Empty);
                // The invariant culture makes '.' the decimal separator whatever the machine
                // locale. A missing ": number" part also throws FormatException.
                float probability = float.Parse(Regex.Match(s, @":\s([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

                // If a modification already sits at this position, only its probability is updated
                // and its title and residue stay as they were. Repeated calls therefore do not add
                // entries for positions already present.
                if (Modifications.Any(q => q.Position == position))
                {
                    Modifications.First(q => q.Position == position).Probability = probability;
                }
                else
                {
                    Modifications.Add(new Modification(name, aa, probability, position));
                }
            }
        }

        /// <summary>
        /// Every entry gets probability 100. Unlike the phosphoRS parser, this one never checks for
        /// an existing modification at the same position, so calling it twice duplicates entries.
        /// </summary>
        public void AddMascotModifications(string modifications, bool ptmRs = false, IEnumerable<string> exceptions = null)
        {
            // An empty segment, as left by a trailing ';', reaches int.Parse with an empty match
            // and throws FormatException.
            foreach (string s in modifications.Split(';').ToList())
            {
                // Terminal entries are handled before any digits are parsed, so they need no
                // position. N-terminal ones get position -1 and C-terminal ones position 30, and
                // unlike other entries the residue is always the first character.
                if (s.Contains("N-Term") || s.Contains("NTERM"))
                {
                    string name = Regex.Match(s, @"\(([^)]*)\)").Groups[1].Value;
                    char aa = s[0];
                    name.Replace("(", String.Empty);
                    name.Replace(")", String.Empty);
                    Modifications.Add(new Modification(name, aa, 100, -1));

                    continue;
                }

                if (s.Contains("C-Term") || s.Contains("CTERM"))
                {
                    string name = Regex.Match(s, @"\(([^)]*)\)").Groups[1].Value;
                    char aa = s[0];
                    name.Replace("(", String.Empty);
                    name.Replace(")", String.Empty);
                    Modifications.Add(new Modification(name, aa, 100, 30));

                    continue;
                }

                int position = int.Parse(Regex.Match(s, @"\d+").Value);
                string name2 = Regex.Match(s, @"\(([^)]*)\)").Groups[1].Value;
                char aa2 = s[0];
                if (aa2.Equals(' ')) { aa2 = s[1]; }
                name2.Replace("(", String.Empty);
                name2.Replace(")", String.Empty);

                // An entry is skipped only when ptmRs is true and exceptions contains its name.
                // With ptmRs false or exceptions null, every entry is added.
                if (!ptmRs || exceptions == null || !exceptions.Contains(name2))
                    Modifications.Add(new Modification(name2, aa2, 100, position));
            }
        }

        /// <summary>
        /// Reads SearchName, so this also throws when Sequence is null and depends on the current
        /// RelevanceBorder.
        /// </summary>
        public override string ToString()
        {
            return $"Accession: {_accession}, RetentionTime: {RetentionTime}, Charge: {Charge}, MassOverCharge: {MassOverCharge}, Sequence: {Sequence}, SpectrumFile: {SpectrumFileId}, Intensity: {Intensity}, Area: {Area}, AreaTimes: {AreaTimes}, Modifications: {Modifications}, ScanNumber: {ScanNumber}, MainScore: {MainScore}, PeptideId: {PeptideId}, MomentumRetentionTime: {MomentumRetentionTime}, ApexRetentionTime: {ApexRetentionTime}, IdSource: {IdSource}, Problem: {Problem}, TheoreticalMass: {TheoreticalMass}, Isotope: {Isotope}, PeakScore: {PeakScore}, SearchName: {SearchName}, Accession: {Accession}";
        }
    }
}
