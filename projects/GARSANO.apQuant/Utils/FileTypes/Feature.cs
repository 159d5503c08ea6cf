/*
 * Models one feature as two traces and two apex peaks, one C12 and one C13, at a given m/z and
 * charge; its m/z, abundance and bounding values are computed on each read. The constructor fills
 * only identity fields and two empty traces. ApexC12, ApexC13 and the FeatureC12 points must be
 * set before abundance, bounds, scoring or overlap are used, or those members throw.
 * CalculateScoreComponents fills ScoreComponents from a list of components, and CheckOverlap
 * compares the m/z and time boxes of two features.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.FileTypes
{
    [Serializable]
    public class Feature : IDisposable
    {
        public int FileId { get; set; }
        public Peak3D ApexC12 { get; set; }
        public Peak3D ApexC13 { get; set; }
        public double MzC12 { get; set; }
        /// <summary>
        /// The offset shrinks with charge: at charge 2 the C13 m/z sits half of Static.Neutron
        /// above MzC12.
        /// </summary>
        public double MzC13 => MzC12 + Static.Neutron / Charge;
        /// <summary>
        /// Turns TheoreticalMass into an m/z at Charge by subtracting one Static.Proton, dividing
        /// by charge and adding it back, so charge 1 returns TheoreticalMass unchanged.
        /// </summary>
        public double MzC12Theo => (TheoreticalMass - Static.Proton) / Charge + Static.Proton;
        public string IdSource { get; set; }
        public ChromFeature FeatureC12 { get; set; }
        public ChromFeature FeatureC13 { get; set; }
        public List<int> PsmIds { get; set; }
        public int Charge { get; set; }
        public double TheoreticalMass { get; set; }
        /// <summary>
        /// This is the geometric mean of the two apex areas: areas 40000 and 90000 give 60000, and
        /// either area at zero gives zero.
        /// </summary>
        public double FeatureAbundance => Math.Sqrt(ApexC12.Area * ApexC13.Area);
        public double Score { get; set; }
        /// <summary>
        /// Bounds come only from the C12 trace, and Min and Max throw InvalidOperationException on
        /// an empty trace.
        /// </summary>
        public double MinMz => FeatureC12.Mass.Min();
        public double MaxMz => FeatureC12.Mass.Max();
        public double MinRt => ApexC12.PeakStart;
        public double MaxRt => ApexC12.PeakEnd;

        
        /// <summary>
        /// BinaryFormatter skips this field and does not rerun its initializer, so after
        /// deserialization it is null.
        /// </summary>
        [NonSerialized]
        public Dictionary<ScoreComponent, double> ScoreComponents = new Dictionary<ScoreComponent, double>();
        public List<double> MatchedApexTimes = new List<double>();
        
        public Feature(int fileId, double mz, int charge, string idSource, List<int> psms)
        {
            FileId = fileId;
            MzC12 = mz;
            IdSource = idSource;
            Charge = charge;
            PsmIds = psms;
            FeatureC12 = new ChromFeature();
            FeatureC13 = new ChromFeature();
        }

        /// <summary>
        /// Apexes are set to null here, so FeatureAbundance, MinRt, MaxRt and scoring throw on a
        /// disposed feature.
        /// </summary>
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
        
        public void CalculateScoreComponents(List<ScoreComponent> scoreComponents, Dictionary<ScoreComponent, List<double>> additionalValues, double scoreReplVal)
        {
            // Areas at or below 30000 set every requested component to negative infinity without
            // calling CalculateScore.
            if (ApexC12.Area <= 30000)
            {
                foreach (var scoreComp in scoreComponents)
                {
                    ScoreComponents[scoreComp] = double.NegativeInfinity;                    
                }
            }
            else
            {
                foreach (var scoreComp in scoreComponents)
                {
                    try
                    {
                        // A missing key in additionalValues throws KeyNotFoundException; the catch
                        // handles it like any failure of CalculateScore and stores scoreReplVal.
                        ScoreComponents[scoreComp] = scoreComp.CalculateScore(this, additionalValues[scoreComp]);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Score Component " + scoreComp.Name + " failed to calculate");
                        ScoreComponents[scoreComp] = scoreReplVal;
                    }
                }
            }
        }


        public bool CheckOverlap(Feature otherFeature)
        {
            // Bounds are compared inclusively, so features that only touch at an edge still
            // overlap, and both the m/z and the time ranges must intersect.
            if (MinMz > otherFeature.MaxMz || MaxMz < otherFeature.MinMz)
            {
                return false;
            }

            if (MinRt > otherFeature.MaxRt || MaxRt < otherFeature.MinRt)
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return
                $"ApexC12: {ApexC12}, ApexC13: {ApexC13}, Charge: {Charge}, FeatureAbundance: {FeatureAbundance}, FeatureC12: {FeatureC12}, FeatureC13: {FeatureC13}, File: {FileId}, IdSource: {IdSource}, MatchedApexTimes: {MatchedApexTimes}, MaxMz: {MaxMz}, MaxRt: {MaxRt}, MinMz: {MinMz}, MinRt: {MinRt}, MzC12: {MzC12}, MzC13: {MzC13}, PsmIds: {PsmIds}, Score: {Score}, ScoreComponents: {ScoreComponents}, TheoreticalMass: {TheoreticalMass}"
            ;
        }
    }
}
