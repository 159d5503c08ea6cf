// Stand-in of the host SDK (not the host's code): reads a raw file given as MGF (MS1 and MSn blocks) into spectra.
// Block keys: TITLE, SCANS, RTINSECONDS, MSLEVEL (default 2), PEPMASS (m/z [intensity]), CHARGE (e.g. 2+), ACTIVATION.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Thermo.Magellan.MassSpec
{
    public static partial class MgfReader
    {
        /// <summary>Reads all spectra of the file; SpectrumIDs are firstSpectrumId, firstSpectrumId+1, … in file order.</summary>
        public static List<MassSpectrum> Read(string path, int fileId, int firstSpectrumId)
        {
            var result = new List<MassSpectrum>();
            MassSpectrum current = null;
            double pepMz = 0, pepIntensity = 0;
            int lineNo = 0;
            foreach (var raw in File.ReadLines(path))
            {
                lineNo++;
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '!')
                    continue;
                if (line == "BEGIN IONS")
                {
                    current = new MassSpectrum();
                    current.Header.FileID = fileId;
                    current.Header.SpectrumID = firstSpectrumId + result.Count;
                    current.ScanEvent.MSOrder = MSOrderType.MS2;
                    pepMz = 0; pepIntensity = 0;
                    continue;
                }
                if (current == null)
                    continue;
                if (line == "END IONS")
                {
                    if (current.ScanEvent.MSOrder != MSOrderType.MS1 && pepMz > 0)
                    {
                        var mono = new MassCentroid(pepMz, pepIntensity, current.Precursor.Charge);
                        current.Precursor.MonoisotopicPeakCentroids.Add(mono);
                        current.Precursor.IsotopeClusterPeakCentroids.Add(mono);
                        current.Precursor.InstrumentDeterminedMonoisotopicMass = new MassValue(pepMz, MassUnit.Mz);
                    }
                    if (current.Header.ScanNumbers.Count == 0)
                        current.Header.ScanNumbers.Add(result.Count + 1);
                    current.PeakCentroids.Sort((a, b) => a.Position.CompareTo(b.Position));
                    result.Add(current);
                    current = null;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && char.IsLetter(line[0]))
                {
                    string key = line.Substring(0, eq).Trim().ToUpperInvariant(), value = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "TITLE": current.Header.Title = value; break;
                        case "SCANS": current.Header.ScanNumbers.Add(int.Parse(value.Split('-')[0], CultureInfo.InvariantCulture)); break;
                        case "RTINSECONDS": current.Header.RetentionTimes.Add(ParseDouble(value.Split('-')[0]) / 60.0); break;
                        case "MSLEVEL": current.ScanEvent.MSOrder = (MSOrderType)int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "CHARGE":
                            var z = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            bool negative = z.EndsWith("-");
                            current.Precursor.Charge = short.Parse(z.TrimEnd('+', '-'), CultureInfo.InvariantCulture);
                            if (negative) current.ScanEvent.Polarity = PolarityType.Negative;
                            break;
                        case "PEPMASS":
                            var parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            pepMz = ParseDouble(parts[0]);
                            pepIntensity = parts.Length > 1 ? ParseDouble(parts[1]) : 0;
                            break;
                        case "ACTIVATION":
                            ActivationTypes a;
                            if (Enum.TryParse(value, true, out a)) current.ScanEvent.ActivationTypes = a;
                            break;
                    }
                    continue;
                }
                var peak = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (peak.Length < 2)
                    throw new FormatException(path + ":" + lineNo + ": expected 'm/z intensity'");
                current.PeakCentroids.Add(new MassCentroid(ParseDouble(peak[0]), ParseDouble(peak[1])));
            }
            return result;
        }

        private static double ParseDouble(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
