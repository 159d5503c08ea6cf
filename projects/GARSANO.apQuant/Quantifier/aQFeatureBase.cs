/*
 * Defines the stored columns of a quantified chromatographic feature and two pairwise tests for
 * comparing features. Both extension methods first reject pairs at different compensation
 * voltages. They then test the m/z ranges and then the peak-time ranges as closed intervals, so
 * features that only touch at an edge still count as overlapping. CheckOverlap compares the ranges
 * directly, while CheckOverlapC13 first moves the other feature's m/z range up by Static.Neutron
 * divided by that feature's charge. aQFeatureBase holds only auto-properties whose attributes set
 * display name, data purpose, grid order, visibility, number format and plot type.
 */
using System;

using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Quantifier
{
    /// <summary>
    /// Extension methods on aQFeature that read only CompVoltage, MinMz, MaxMz, PeakStart, PeakEnd
    /// and charge, and change nothing on either feature.
    /// </summary>
    public static class aQFeatureExtensions
    {
        /// <summary>
        /// Returns true when both features share a compensation voltage and their m/z and peak-time
        /// intervals intersect. The test is symmetric, so swapping the arguments gives the same
        /// answer. Example: ranges 500.00–500.02 and 500.02–500.05 overlap, because at the shared
        /// edge neither MinMz &gt; other MaxMz nor MaxMz &lt; other MinMz holds.
        /// </summary>
        public static bool CheckOverlap(this aQFeature firstFeature, aQFeature otherFeature)
        {
            // This function compares two features with each other and checks whether they have an overlap or not
            if (firstFeature.CompVoltage != otherFeature.CompVoltage)
            {
                // Voltages are compared with exact equality, so values that differ only by
                // floating-point rounding count as different and end the test here.
                return false;
            }

            // compare the m/z
            if (firstFeature.MinMz > otherFeature.MaxMz || firstFeature.MaxMz < otherFeature.MinMz)
            {
                // Reached when the two m/z intervals are disjoint, whichever of them lies lower.
                return false;
            }

            // compare Retentiontime
            if (firstFeature.PeakStart > otherFeature.PeakEnd || firstFeature.PeakEnd < otherFeature.PeakStart)
            {
                // Reached when one peak ends before the other starts.
                return false;
            }
            // Also reached when any peak boundary is null: lifted comparisons with null yield
            // false, so neither time condition holds and only voltage and m/z decide.
            return true;
        }
        /// <summary>
        /// Returns true when the first feature lies one isotope step above the other. That requires
        /// the same voltage, a first m/z range that meets the other's range shifted up by
        /// Static.Neutron / charge, and overlapping peak times. Only the other feature's charge
        /// sets the shift, so the test is not symmetric; a first feature lying below the other is
        /// found only with the arguments swapped. Example: an other range of 600.00–600.01 at
        /// charge 2 becomes 600.00 + Static.Neutron/2 to 600.01 + Static.Neutron/2.
        /// </summary>
        public static bool CheckOverlapC13(this aQFeature firstFeature, aQFeature otherFeature)
        {
            // This function compares two features with each other and checks if they are C13-shifted
            if (firstFeature.CompVoltage != otherFeature.CompVoltage)
            {
                return false;
            }

            // compare mz
            if (firstFeature.MinMz > otherFeature.MaxMz + Static.Neutron / otherFeature.charge || firstFeature.MaxMz < otherFeature.MinMz + Static.Neutron / otherFeature.charge)
            {
                // Only the other feature's bounds are shifted; the first feature's range is used
                // as it stands.
                return false;
            }

            // compare Retentiontime
            if (firstFeature.PeakStart > otherFeature.PeakEnd || firstFeature.PeakEnd < otherFeature.PeakStart)
            {
                // Peak times are compared unshifted, exactly as in CheckOverlap, and nulls in them
                // pass this check the same way.
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Base entity for stored features. It has no logic, only columns, and carries no EntityExport
    /// attribute itself.
    /// </summary>
    public class aQFeatureBase : DynamicEntity
    {
        /// <summary>
        /// WorkflowID and Id carry EntityId 1 and 2, the two parts of the entity's identity in that
        /// order.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/WorkflowID", DisplayName = "WorkflowId")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = "UniqueID", DisplayName = "Id")]
        [EntityId(2)]
        public int Id { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "QuanId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public int QuanId { get; set; }

        [EntityProperty(DisplayName = "Sequence", DataPurpose = "ResultItemDataPurpose/UnmodifiedSequence")]
        [GridDisplayOptions(VisiblePosition = 10)]
        public string Sequence { get; set; }

        /// <summary>
        /// Held as one string, so several peptide ids have to share a single text value.
        /// </summary>
        [EntityProperty(DisplayName = "PeptideIds")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.Hidden)]
        public string PeptideIds { get; set; }
        
        /// <summary>
        /// Also the divisor in CheckOverlapC13: a charge of 2 halves the m/z shift compared with a
        /// charge of 1.
        /// </summary>
        [EntityProperty(DisplayName = "Charge", DataPurpose = "ResultItemDataPurpose/OriginalPrecursorCharge")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.NominalNumeric)]
        public int charge { get; set; }

        /// <summary>
        /// The overlap tests do not read this single m/z; they use the MinMz and MaxMz bounds.
        /// </summary>
        [EntityProperty(DisplayName = "M/Z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Mass")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double mz { get; set; }

        [EntityProperty(DisplayName = "Modifications")]
        [GridDisplayOptions]
        public string Modification { get; set; }

        [EntityProperty(DisplayName = "Search Name")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden)]
        public string SearchName { get; set; }

        /// <summary>
        /// Nullable; when a boundary is unset, the overlap tests cannot reject a pair on retention
        /// time.
        /// </summary>
        [EntityProperty(DisplayName = "Peak Start", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventLeftRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 10)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? PeakStart { get; set; }

        [EntityProperty(DisplayName = "Peak End", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventRightRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 12)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? PeakEnd { get; set; }

        /// <summary>
        /// MinMz and MaxMz bound the closed m/z interval that both overlap tests compare.
        /// </summary>
        [EntityProperty(DisplayName = "Min m/z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 15)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double MinMz { get; set; }

        
        [EntityProperty(DisplayName = "Max m/z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 16)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double MaxMz { get; set; }

        [EntityProperty(DisplayName = "Peak Apex", FormatString = "0.00", DataPurpose = "ResultItemDataPurpose/RetentionTime")]
        [GridDisplayOptions(VisiblePosition = 11)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? PeakApex { get; set; }

        [EntityProperty(DisplayName = "Apex Intensity", FormatString = "0.00", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 13)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? ApexIntensity { get; set; }

        [EntityProperty(DisplayName = "NumberOfDataPoints", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 17)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public int? NumberOfDataPoints { get; set; }

        [EntityProperty(DisplayName = "Average Cycle Time", FormatString = "0.000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 18)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? AverageCycleTime { get; set; }

        [EntityProperty(DisplayName = "Max Cycle Time", FormatString = "0.000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 19)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? MaxCycleTime { get; set; }
        
        /// <summary>
        /// Non-nullable, so an area never assigned reads as 0 rather than missing; it is shown in
        /// scientific format.
        /// </summary>
        [EntityProperty(DisplayName = "Area", FormatString = "0.00E+00")]
        [GridDisplayOptions(VisiblePosition = 150)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double Area { get; set; }

        [EntityProperty(
            DisplayName = "Spectrum File")]
        [GridDisplayOptions(
            VisiblePosition = 160)]
        public string RawFile { get; set; }
        
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/SpectrumFileID", DisplayName = "SpectrumFileId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden)]
        public int SpectrumFileID { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/ScanNumber", DisplayName="Scan Nr")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden)]
        public int ScanNr { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/MasterScanNumbers", DisplayName="MasterScanNr")]
        [GridDisplayOptions]
        public int MasterScanNr { get; set; }

        [EntityProperty(
            DisplayName = "Identified By")]
        [GridDisplayOptions]
        [PlottingOptions(
            PlotType = PlotType.Undefined)]
        public string IdentifiedBy { get; set; }

        [EntityProperty(
            DisplayName = "Reason")]
        [GridDisplayOptions(
            DataVisibility = GridVisibility.Hidden)]
        [PlottingOptions(PlotType = PlotType.NominalNumeric)]
        public int Reason { get; set; }
        

        /// <summary>
        /// Shares the Mass data purpose with mz while keeping its own display name.
        /// </summary>
        [EntityProperty(
            DataPurpose = "ResultItemDataPurpose/Mass",
            FormatString = "0.00000", 
            DisplayName = "Theoretical Mass")]
        [GridDisplayOptions]
        [PlottingOptions(
            PlotType = PlotType.Numeric)]
        public double TheoreticalMass { get; set; }


        /// <summary>
        /// Layout: a float32 scale, then pairs of a one-byte run count and a float16 value, all
        /// little-endian; each decoded value is multiplied by the scale. The described input
        /// 0,0,0,0,1000,2000,0,0 becomes four runs, giving 4 + 4×3 = 16 bytes. A one-byte count
        /// caps a run at 255, so longer runs need several pairs. Half precision keeps 11
        /// significant bits, so values above 2048 are not all exact unless the scale brings them
        /// down.
        /// </summary>
        [EntityProperty(
            DataPurpose = "ResultItemDataPurpose/Annotation",
                DisplayName = "Intensities_v2024_09",
            Description = Intensities_Compressed_v2024_09_Description)]
        [GridDisplayOptions(
            ColumnWidth = 10, 
            DataVisibility = GridVisibility.Hidden)]
        public byte[] Intensities_Compressed_v2024_09
        {
            get;
            set;
        }
        /// <summary>
        /// Both description strings are const because attribute arguments must be compile-time
        /// constants.
        /// </summary>
        private const string Intensities_Compressed_v2024_09_Description =
@"/// <summary>
/// Compressed into a data structure formed by RLE encoding of (possibly scaled) floating point values reduced to half-precision.
/// Structure is as follows (all encoding little-endian):
///    bytes  |   type    |   description
/// -------------------------------------------
///      4    |   float32 |  scaling factor
///      1    |    byte   |  count of next value
///      2    |   float16 |  repeated value
///      ..          ..           ..
/// the byte - repeated value pair can be repeated any number of times
///
///  first float32 is a scaling factor - all extracted values need to be multiplied by this in the end
///  The value array is run-length encoded, with count as byte always included (even if 1)
///  Example input:
///  0, 0, 0, 0, 1000, 2000, 0, 0
///  Encoded (mind the differing types):
///  1.0 (scale), 4 (count1), 0.0 (value1), 1 (count2), 1000.0 (value2), 1(count3), 2000.0 (value3), 2 (count4), 0.0 (value4)
/// 
/// 
/// </summary>";

        /// <summary>
        /// Tracing the described example: offset 10, scale 4, runs (1×0), (4×8192), (3×32767) give
        /// deltas 0, four of 8192×4/32767 ≈ 1.00003, and three of 4. Summing from 10 yields 10, ≈11
        /// … ≈14.0001, ≈18, ≈22, ≈26, so small deltas come back slightly off. That example takes 4
        /// + 4 + 3×3 = 17 bytes. The first delta is 0 because the first time equals the offset.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Times_v2024_09",
            Description = Times_Compressed_v2024_09_Description)]
        [GridDisplayOptions(ColumnWidth = 10, DataVisibility = GridVisibility.Hidden)]
        public byte[] Times_Compressed_v2024_09
        {
            get;
            set;
        }
        private const string Times_Compressed_v2024_09_Description =
@"/// <summary>
/// Compressed into a data structure formed by delta + RLE encoding.
/// Structure is as follows (all encoding little-endian):
///    bytes  |   type    |   description
/// -------------------------------------------
///      4    |   float32    |  timepoint offset (min time)
///      4    |    float32   |  scaling factor for the deltas
///      1    |   byte       |  count of next value
///      2    |   int16      |  int16-encoded delta that's repeated
///      ..          ..           ..
/// the byte - repeated delta pair can be repeated any number of times
/// The value array is run-length encoded, with count as byte always included (even if 1)
/// 
///  to reconstruct the values:
///  1) unpack the RLE array into scaled deltas
///  2) convert scaled delta to real deltas => real = scaled * scaling_factor / int16_max (32767)
///  3) using the timepoint offset, add up the deltas to reconstruct the original array
/// 
///  Example input:
///  10, 11, 12, 13, 14, 18, 22, 26
///  Encoded (mind the differing types):
///  10.0 (start), 4.0 (delta scale), 1 (count1), 0 (value1), 4 (count2), 8192 (value2), 3 (count3), 32767 (value3)
///
/// (4.0 is the maximum delta, so value3 is 32767/32767. The earlier spacing is 1, which is 4 times less i.e. 8192/32767)
/// 
/// </summary>";

        /// <summary>
        /// Marked Obsolete, so any code that reads or writes it draws a warning; the compressed
        /// byte-array columns carry their own layouts.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Intensities")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.Hidden)]
        [Obsolete]
        public string Intensities
        {
            get;
            set;
        }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Times")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.Hidden)]
        [Obsolete]
        public string Times
        {
            get;
            set;
        }

        /// <summary>
        /// The only property that passes an explicit identifier to EntityProperty, and it is tagged
        /// as the main score.
        /// </summary>
        [EntityProperty("55BA83C4-6D82-4FD6-B32D-F36262E78CE2", DataPurpose = "ResultItemDataPurpose/MainScore", FormatString = "0.000", DisplayName="Score")]
        [GridDisplayOptions(VisiblePosition = 11000)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double Score { get; set; }

        // q-Value
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", FormatString = "0.000", DisplayName="apQuant q-Value")]
        [GridDisplayOptions(VisiblePosition = 11001)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double QValue { get; set; }

        /// <summary>
        /// Plotted as colour categories, one per MatchConfidence value.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Confidence", Description = "Feature Confidence")]
        [GridDisplayOptions(VisiblePosition = 11010)]
        [PlottingOptions(PlotType = PlotType.Color)]
        public MatchConfidence Confidence { get; set; }

        /// <summary>
        /// The overlap tests only return a bool and write nothing, so HasOverlaps and
        /// OverlappingFeatures hold whatever callers assign.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Has Overlaps")]
        [GridDisplayOptions(VisiblePosition = 160)]
        public bool HasOverlaps { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Overlapping Features")]
        [GridDisplayOptions(VisiblePosition = 170)]
        public string OverlappingFeatures { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="FWHM", FormatString = "0.00", Description = "Full Width Half Maximum: The time from the first half maximum to the last in seconds")]
        [GridDisplayOptions(VisiblePosition = 180)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? FWHM { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="CustomPeakWidth", FormatString = "0.00", Description = "")]
        [GridDisplayOptions(VisiblePosition = 180)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? CustomPeakWidth { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="RMSD", FormatString = "0.0000", Description = "Root-mean-square deviation: Measure of the differences between values")]
        [GridDisplayOptions(VisiblePosition = 190)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? RMSD { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Skewness", FormatString = "0.0000", Description = "Measure of the asymmetry")]
        [GridDisplayOptions(VisiblePosition = 200)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? Skewness { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName="Kurtosis", FormatString = "0.0000", Description = "Measure of the \"tailedness\"")]
        [GridDisplayOptions(VisiblePosition = 210)]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double? Kurtosis { get; set; }

        /// <summary>
        /// Both overlap tests require exact equality of this value before they look at m/z or time.
        /// </summary>
        [EntityProperty(DisplayName = "Comp. Voltage [V]")]
        [GridDisplayOptions(VisiblePosition = 14)]
        public double CompVoltage { get; set; }
    }
}
