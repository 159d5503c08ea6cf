// Stand-in of the host SDK (not the host's code): mass spectra as the host hands them to nodes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    public enum MSOrderType { Any = 0, MS1 = 1, MS2 = 2, MS3 = 3, MS4 = 4, MS5 = 5 }
    public enum PolarityType { Unknown, Positive, Negative }
    public enum EqualityConditionOperator { Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual }
    public enum MassUnit { Da, Mz }

    [Flags]
    public enum ActivationTypes
    {
        None = 0, CID = 1, MPD = 2, ECD = 4, PQD = 8, ETD = 16, HCD = 32, Any = 64, SA = 128, PTR = 256, NETD = 512, NPTR = 1024,
        CAD = CID, IRMPD = MPD,
        CollisionInducedDissociation = CID, HigherEnergyCollisionInducedDissociation = HCD, ElectronTransferDissociation = ETD,
        ElectronCaptureDissociation = ECD, SupplementalCollisionInducedDissociation = SA, CollisionInducedDissociationMultiStage = PQD,
        ETHCD = ETD | HCD,
    }

    public partial class MassCentroid
    {
        public MassCentroid() { }
        public MassCentroid(double position, double intensity, int charge = 0) { Position = position; Intensity = intensity; Charge = charge; }
        public double Position { get; set; }
        public double Intensity { get; set; }
        public int Charge { get; set; }
        public double SignalToNoise { get; set; }
        public MassCentroid Clone() => (MassCentroid)MemberwiseClone();
        public override string ToString() => Position.ToString("F5", CultureInfo.InvariantCulture) + " " + Intensity.ToString("G6", CultureInfo.InvariantCulture);
    }

    public partial class MassCentroidCollection : List<MassCentroid>
    {
        public MassCentroidCollection() { }
        public MassCentroidCollection(IEnumerable<MassCentroid> centroids) : base(centroids) { }
    }

    public partial class MassValue
    {
        public MassValue(double mass, MassUnit unit = MassUnit.Mz) { Mass = mass; Unit = unit; }
        public double Mass { get; set; }
        public MassUnit Unit { get; set; }
    }

    public partial class SpectrumHeader
    {
        /// <summary>Unique over all spectra of a workflow.</summary>
        public int SpectrumID { get; set; }
        /// <summary>ID of the raw (spectrum) file the spectrum comes from.</summary>
        public int FileID { get; set; }
        public List<int> ScanNumbers { get; set; } = new List<int>();
        /// <summary>Retention times in minutes.</summary>
        public List<double> RetentionTimes { get; set; } = new List<double>();
        public string Title { get; set; }
        public SpectrumHeader Clone()
        {
            var c = (SpectrumHeader)MemberwiseClone();
            c.ScanNumbers = new List<int>(ScanNumbers);
            c.RetentionTimes = new List<double>(RetentionTimes);
            return c;
        }
    }

    public partial class ScanEvent
    {
        public MSOrderType MSOrder { get; set; }
        public PolarityType Polarity { get; set; } = PolarityType.Positive;
        public ActivationTypes ActivationTypes { get; set; }
        public double? CompensationVoltage { get; set; }
        public ScanEvent Clone() => (ScanEvent)MemberwiseClone();
    }

    public partial class PrecursorInfo
    {
        public short Charge { get; set; }
        public MassValue InstrumentDeterminedMonoisotopicMass { get; set; }
        public MassCentroidCollection MonoisotopicPeakCentroids { get; set; } = new MassCentroidCollection();
        public MassCentroidCollection IsotopeClusterPeakCentroids { get; set; } = new MassCentroidCollection();
        public PrecursorInfo Clone()
        {
            var c = (PrecursorInfo)MemberwiseClone();
            c.MonoisotopicPeakCentroids = new MassCentroidCollection(MonoisotopicPeakCentroids.Select(p => p.Clone()));
            c.IsotopeClusterPeakCentroids = new MassCentroidCollection(IsotopeClusterPeakCentroids.Select(p => p.Clone()));
            return c;
        }
    }

    public partial class MassSpectrum
    {
        public SpectrumHeader Header { get; set; } = new SpectrumHeader();
        public ScanEvent ScanEvent { get; set; } = new ScanEvent();
        /// <summary>Precursor of an MSn spectrum (empty for MS1).</summary>
        public PrecursorInfo Precursor { get; set; } = new PrecursorInfo();
        public MassCentroidCollection PeakCentroids { get; set; } = new MassCentroidCollection();

        public MassSpectrum Clone()
        {
            var c = (MassSpectrum)MemberwiseClone();
            c.Header = Header.Clone();
            c.ScanEvent = ScanEvent.Clone();
            c.Precursor = Precursor.Clone();
            c.PeakCentroids = new MassCentroidCollection(PeakCentroids.Select(p => p.Clone()));
            return c;
        }
    }

    public partial class MassSpectrumCollection : List<MassSpectrum>
    {
        public MassSpectrumCollection() { }
        public MassSpectrumCollection(IEnumerable<MassSpectrum> spectra) : base(spectra) { }
    }

    public enum MassToleranceUnit { Da, mmu, ppm }

    /// <summary>A mass tolerance: value and unit.</summary>
    public partial class MassTolerance
    {
        public MassTolerance() { }
        public MassTolerance(double tolerance, MassToleranceUnit unit) { Tolerance = tolerance; Unit = unit; }
        public double Tolerance { get; set; }
        public MassToleranceUnit Unit { get; set; }

        /// <summary>The tolerance in Da (u) at the given m/z.</summary>
        public double GetToleranceInU(double mz)
        {
            switch (Unit)
            {
                case MassToleranceUnit.ppm: return mz * Tolerance / 1e6;
                case MassToleranceUnit.mmu: return Tolerance / 1000.0;
                default: return Tolerance;
            }
        }

        public double GetTolerance(double mz) => GetToleranceInU(mz);

        /// <summary>Parses "5 ppm", "0.02 Da", "0.5 mmu".</summary>
        public static MassTolerance Parse(string text)
        {
            var parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var value = double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture);
            var unit = parts.Length > 1 ? (MassToleranceUnit)Enum.Parse(typeof(MassToleranceUnit), parts[1], true) : MassToleranceUnit.Da;
            return new MassTolerance(value, unit);
        }

        public override string ToString() => Tolerance.ToString(CultureInfo.InvariantCulture) + " " + Unit;
    }
}
