/*
 * Holds one peptide identification: its retention time, charge, m/z, sequence, scores, accession
 * and a list of Modification objects. It also parses modification strings into that list. There is
 * a constructor from raw values, a copy constructor that shares the Modifications list, and a
 * shifted copy that moves times by deltaT and masses by a ppm-based amount. SearchName builds a
 * text key from the sequence, charge, isotope and modifications, splitting them by
 * Modification.IsRelevant. Its text therefore depends on the static RelevanceBorder at the moment
 * it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using GARSANO.Peakjuggler.Utils.GenericComparers;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class Peak
    {
        /// <summary>
        /// Accession is set through its property, so truncation and comma replacement apply. The
        /// Modifications list starts empty. AreaTimes, the momentum and apex times, Isotope and
        /// PeakScore keep their default values.
        /// </summary>
        public Peak(double retentionTime, int charge, double massOverCharge, string sequence, string spectrumFile, double intensity, double area, int scanNumber, string accession, double mainScore, int pepdideId, string idSource, double theoreticalMass, int problem = 0)
        {
            this.RetentionTime = retentionTime;
            this.Charge = charge;
            this.MassOverCharge = massOverCharge;
            this.Sequence = sequence;
            this.SpectrumFile = spectrumFile;
            this.Intensity = intensity;
            this.Area = area;
            this.Modifications = new List<Modification>();
            this.ScanNumber = scanNumber;
            this.Accession = accession;
            this.MainScore = mainScore;
            this.PeptideId = pepdideId;
            this.IdSource = idSource;
            this.Problem = problem;
            this.TheoreticalMass = theoreticalMass;
        }

        /// <summary>
        /// The Modifications list is shared with otherPeak, not copied. Adding to or removing from
        /// one list changes the other.
        /// </summary>
        public Peak(Peak otherPeak)
        {
            this.Accession = otherPeak.Accession;
            this.ApexRetentionTime = otherPeak.ApexRetentionTime;
            this.Area = otherPeak.Area;
            this.AreaTimes = otherPeak.AreaTimes;
            this.Charge = otherPeak.Charge;
            this.IdSource = otherPeak.IdSource;
            this.Intensity = otherPeak.Intensity;
            this.Isotope = otherPeak.Isotope;
            this.MainScore = otherPeak.MainScore;
            this.MassOverCharge = otherPeak.MassOverCharge;
            this.Modifications = otherPeak.Modifications;
            this.MomentumRetentionTime = otherPeak.MomentumRetentionTime;
            this.PeakScore = otherPeak.PeakScore;
            this.PeptideId = otherPeak.PeptideId;
            this.Problem = otherPeak.Problem;
            this.RetentionTime = otherPeak.RetentionTime;
            this.Sequence = otherPeak.Sequence;
            this.SpectrumFile = otherPeak.SpectrumFile;
            this.ScanNumber = otherPeak.ScanNumber;
            this.TheoreticalMass = otherPeak.TheoreticalMass;
        }

        /// <summary>
        /// Unlike the plain copy, this one owns a new Modifications list and moves every time and
        /// mass by the given deltas.
        /// </summary>
        public Peak(Peak otherPeak, double deltaT, double deltaM)
        {
            this.Accession = otherPeak.Accession;
            // deltaT is added to all three retention times (apex, momentum and plain), so they
            // keep their spacing.
            this.ApexRetentionTime = otherPeak.ApexRetentionTime + deltaT;
            this.Area = otherPeak.Area;
            this.AreaTimes = otherPeak.AreaTimes;
            this.Charge = otherPeak.Charge;
            this.IdSource = otherPeak.IdSource;
            this.Intensity = otherPeak.Intensity;
            this.Isotope = otherPeak.Isotope;
            this.MainScore = otherPeak.MainScore;
            // The m/z moves by whatever Static.CalculatePpm returns for deltaM at the original
            // m/z. The theoretical mass below moves the same way, based on its own value.
            this.MassOverCharge = otherPeak.MassOverCharge + Static.CalculatePpm(otherPeak.MassOverCharge,deltaM);
            // A new list holds the same Modification objects. Adding or removing entries leaves
            // the original peak untouched, but changing a modification's Probability affects both
            // peaks.
            this.Modifications = new List<Modification>(otherPeak.Modifications);
            this.MomentumRetentionTime = otherPeak.MomentumRetentionTime + deltaT;
            this.PeakScore = otherPeak.PeakScore;
            this.PeptideId = otherPeak.PeptideId;
            this.Problem = otherPeak.Problem;
            this.RetentionTime = otherPeak.RetentionTime + deltaT;
            this.Sequence = otherPeak.Sequence;
            this.SpectrumFile = otherPeak.SpectrumFile;
            this.ScanNumber = otherPeak.ScanNumber;
            this.TheoreticalMass = otherPeak.TheoreticalMass + Static.CalculatePpm(otherPeak.TheoreticalMass, deltaM);
        }

        public double RetentionTime { get; private set; }

        public int Charge { get; private set; }

        public double MassOverCharge { get; set; }

        public string Sequence { get; set; }

        public string SpectrumFile { get; private set; }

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

        /// <summary>
        /// Starts empty, so Accession never returns null, even when null was passed in.
        /// </summary>
        private string _accession = string.Empty;

        /// <summary>
        /// Example: sequence "pepk", charge 2, one relevant modification and one not, gives
        /// "PEPK[2]_&lt;Isotope&gt;_&lt;relevant&gt;;{&lt;other&gt;;};2". The trailing count
        /// includes both groups. A null Sequence throws.
        /// </summary>
        public string SearchName
        {
            get
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(this.Sequence.ToUpper());
                stringBuilder.Append("[" + this.Charge + "]");
                stringBuilder.Append("_" + this.Isotope + "_");
                foreach (Modification modification in this.Modifications.Where<Modification>((Func<Modification, bool>)(m => m.IsRelevant())))
                    stringBuilder.Append(modification.ToString() + ";");
                stringBuilder.Append("{");
                foreach (Modification modification in this.Modifications.Where<Modification>((Func<Modification, bool>)(m => !m.IsRelevant())))
                    stringBuilder.Append(modification.ToString() + ";");
                stringBuilder.Append("};");
                stringBuilder.Append(this.Modifications.Count);
                string str = stringBuilder.ToString();
                return str;
            }
        }

        public string Accession
        {
            get
            {
                return this._accession;
            }
            set
            {
                // A null value leaves the previous accession in place.
                if (value == null)
                    return;
                // Truncation to 60 characters happens before commas become underscores. "P1,P2"
                // becomes "P1_P2".
                this._accession = value.Length > 60 ? value.Substring(0, 60) : value;
                this._accession = this._accession.Replace(",", "_");
            }
        }

        /// <summary>
        /// Reads ';'-separated entries and ignores any entry without '('. An entry such as " S3(T):
        /// 98.5" gives residue S, position 3, title T and probability 98.5.
        /// </summary>
        public void AddPhosphoRsModifications(string modifications)
        {
            string[] strArray = modifications.Split(';');
            for (int index = 0; index < strArray.Length; ++index)
            {
                string s = strArray[index];
                if (s.Contains("("))
                {
                    char aa = s[0];
                    // The residue is the first character, or the second when the entry starts with
                    // a space, as happens after "; ".
                    if (aa == ' ')
                        aa = s[1];
                    // Position comes from the first run of digits. An entry with no digits makes
                    // int.Parse throw FormatException, and likewise float.Parse throws when no ":
                    // number" part is present.
                    int position = int.Parse(Regex.Match(s, "\\d+").Value);
                    string title = Regex.Match(s, "\\(([^)]*)\\)").Groups[1].Value;
                    title.Replace("(", string.Empty);
                    title.Replace(")", string.Empty);
                    float probability = float.Parse(Regex.Match(s, ":\\s([0-9.]+)").Groups[1].Value);
                    // If a modification already sits at this position, only its probability is
                    // updated and its title and residue are kept. Otherwise a new one is added.
                    if (this.Modifications.Any<Modification>((Func<Modification, bool>)(q => q.Position == position)))
                        this.Modifications.First<Modification>((Func<Modification, bool>)(q => q.Position == position)).Probability = probability;
                    else
                        this.Modifications.Add(new Modification(title, aa, probability, position));
                }
            }
        }

        /// <summary>
        /// Every parsed modification gets probability 100 and is appended without any check for
        /// duplicates. N-terminal entries get position -1 and C-terminal entries position 30. All
        /// other entries take their position from the first digits in the text.
        /// </summary>
        public void AddMascotModifications(string modifications, bool ptmRs = false, IEnumerable<string> exceptions = null)
        {
            List<string> list = modifications.Split(';').ToList<string>();
            foreach (string s in list)
            {
                if (s.Contains("N-Term"))
                {
                    string title = Regex.Match(s, "\\(([^)]*)\\)").Groups[1].Value;
                    char aa = s[0];
                    title.Replace("(", string.Empty);
                    title.Replace(")", string.Empty);
                    this.Modifications.Add(new Modification(title, aa, 100f, -1));
                }
                else if (s.Contains("C-Term"))
                {
                    string title = Regex.Match(s, "\\(([^)]*)\\)").Groups[1].Value;
                    char aa = s[0];
                    title.Replace("(", string.Empty);
                    title.Replace(")", string.Empty);
                    this.Modifications.Add(new Modification(title, aa, 100f, 30));
                }
                else
                {
                    // An empty entry, such as one after a trailing ';', reaches this branch and
                    // int.Parse throws FormatException.
                    int position = int.Parse(Regex.Match(s, "\\d+").Value);
                    string title = Regex.Match(s, "\\(([^)]*)\\)").Groups[1].Value;
                    char aa = s[0];
                    if (aa.Equals(' '))
                        aa = s[1];
                    title.Replace("(", string.Empty);
                    title.Replace(")", string.Empty);
                    // The exception list is checked only when ptmRs is true, and only for
                    // positional entries. Terminal modifications are always added.
                    if (ptmRs && exceptions != null && exceptions.Contains<string>(title))
                        continue;
                    this.Modifications.Add(new Modification(title, aa, 100f, position));
                }
            }
        }

        public override string ToString()
        {
            return $"Accession: {_accession}, RetentionTime: {RetentionTime}, Charge: {Charge}, MassOverCharge: {MassOverCharge}, Sequence: {Sequence}, SpectrumFile: {SpectrumFile}, Intensity: {Intensity}, Area: {Area}, AreaTimes: {AreaTimes}, Modifications: {Modifications}, ScanNumber: {ScanNumber}, MainScore: {MainScore}, PeptideId: {PeptideId}, MomentumRetentionTime: {MomentumRetentionTime}, ApexRetentionTime: {ApexRetentionTime}, IdSource: {IdSource}, Problem: {Problem}, TheoreticalMass: {TheoreticalMass}, Isotope: {Isotope}, PeakScore: {PeakScore}, SearchName: {SearchName}, Accession: {Accession}";
        }
    }
}
