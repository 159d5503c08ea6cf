/*
 * Groups the data for one detected ion in one file: its C12 m/z and charge, the C12 and C13 apex
 * peaks and chromatographic features, and the ids of supporting PSMs. Derived values such as the
 * C13 m/z, the abundance and the m/z and retention-time bounds are recomputed on each read, so
 * ApexC12, ApexC13 and FeatureC12 must be filled before those are read. CalculateScoreComponents
 * fills ScoreComponents from a list of components, and CheckOverlap compares the m/z and
 * retention-time boxes of two features. Dispose calls Dispose on both chromatographic features,
 * clears the point lists of both apex peaks and drops the apex references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class Feature : IDisposable
    {
        public string File { get; set; }

        public Peak3D ApexC12 { get; set; }
        public Peak3D ApexC13 { get; set; }

        public double MzC12 { get; set; }
        /// <summary>
        /// The C13 m/z is Static.Neutron divided by Charge above MzC12; at charge 2 the gap is half
        /// of Static.Neutron.
        /// </summary>
        public double MzC13 => MzC12 + Static.Neutron / Charge;
        /// <summary>
        /// At charge 1 the Static.Proton terms cancel, so the result equals TheoreticalMass.
        /// </summary>
        public double MzC12Theo => (TheoreticalMass - Static.Proton) / Charge + Static.Proton;

        public string IdSource { get; set; }

        public ChromFeature FeatureC12 { get; set; }
        public ChromFeature FeatureC13 { get; set; }

        public List<int> PsmIds { get; set; }

        public int Charge { get; set; }

        public double TheoreticalMass { get; set; }

        /// <summary>
        /// The geometric mean of the two apex areas: 40000 and 10000 give 20000. A zero area on
        /// either side gives 0, and a null apex throws.
        /// </summary>
        public double FeatureAbundance => Math.Sqrt(ApexC12.Area * ApexC13.Area);

        public double Score { get; set; }
        /// <summary>
        /// Marked NonSerialized, so a deserialized Feature gets no map here until one is assigned.
        /// </summary>
        [NonSerialized]
        public Dictionary<ScoreComponent, double> ScoreComponents = new Dictionary<ScoreComponent, double>();

        public List<double> MatchedApexTimes = new List<double>();

        /// <summary>
        /// These bounds come from the C12 chromatographic feature's masses only, and Min/Max throw
        /// if that sequence is empty.
        /// </summary>
        public double MinMz => FeatureC12.Mass.Min();
        public double MaxMz => FeatureC12.Mass.Max();

        public double MinRt => ApexC12.PeakStart;
        public double MaxRt => ApexC12.PeakEnd;

        public Feature(string file, double mz, int charge, string idSource, List<int> psms)
        {
            File = file;
            MzC12 = mz;
            IdSource = idSource;
            Charge = charge;
            PsmIds = psms;
            FeatureC12 = new ChromFeature();
            FeatureC13 = new ChromFeature();
        }

        public void Dispose()
        {
            FeatureC12.Dispose();
            FeatureC13.Dispose();
            if (ApexC12 != null)
            {
                ApexC12.Peaks2D?.Clear();
                ApexC12.SmoothenedPeaks?.Clear();
                ApexC12 = null;
            }
            if (ApexC13 != null)
            {
                ApexC13.Peaks2D?.Clear();
                ApexC13.SmoothenedPeaks?.Clear();
                ApexC13 = null;
            }

        }

        public void CalculateScoreComponents(List<ScoreComponent> scoreComponents, Dictionary<ScoreComponent, List<double>> additionalValues)
        {
            // Features whose C12 apex area is 30000 or less get negative infinity for every
            // requested component, and no component is calculated.
            if (ApexC12.Area <= 30000)
            {
                foreach (var scorecomponent in scoreComponents)
                {
                    ScoreComponents[scorecomponent] = Double.NegativeInfinity;
                }
                return;
            }
            foreach (var scorecomponent in scoreComponents)
            {
                try
                {
                    // additionalValues must hold an entry for each component. A missing key
                    // throws, which the catch below turns into 5.0.
                    ScoreComponents[scorecomponent] = scorecomponent.CalculateScore(this, additionalValues[scorecomponent]);
                }
                catch (Exception)
                {
                    Console.WriteLine($"Score Component {scorecomponent.Name} failed to calculate");
                    // Any exception from a component is logged to the console and replaced by the
                    // fixed score 5.0, so one failing component does not stop the others.
                    ScoreComponents[scorecomponent] = 5.0;
                }
            }
        }

        public bool CheckOverlap(Feature otherFeature)
        {
            // The intervals are closed, so a feature whose MaxMz equals the other's MinMz still
            // counts as overlapping. Both the m/z and the retention-time ranges must overlap.
            if ((MinMz > otherFeature.MaxMz) || (MaxMz < otherFeature.MinMz))
                return false;
            if ((MinRt > otherFeature.MaxRt) || (MaxRt < otherFeature.MinRt))
                return false;
            return true;
        }

        public override string ToString()
        {
            return $"ApexC12: {ApexC12}, ApexC13: {ApexC13}, Charge: {Charge}, FeatureAbundance: {FeatureAbundance}, FeatureC12: {FeatureC12}, FeatureC13: {FeatureC13}, File: {File}, IdSource: {IdSource}, MatchedApexTimes: {MatchedApexTimes}, MaxMz: {MaxMz}, MaxRt: {MaxRt}, MinMz: {MinMz}, MinRt: {MinRt}, MzC12: {MzC12}, MzC13: {MzC13}, PsmIds: {PsmIds}, Score: {Score}, ScoreComponents: {ScoreComponents}, TheoreticalMass: {TheoreticalMass}";
        }
    }
}
