/*
 * Defines the stored columns of a decoy chromatographic feature: sequence, modifications, charge,
 * m/z and theoretical mass, peak start, apex and end times, area, file and scan references, score
 * and q-value, plus compressed intensity and time traces. Attributes on each property set its
 * role, display name, number format, grid placement and plot kind. There is no logic, so values
 * are filled and read elsewhere. The two trace arrays follow the byte layouts in their description
 * constants, and a reader must decode them in that order: header floats first, then count–value
 * pairs until the array ends.
 */
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using System;
using Thermo.Magellan.Utilities;

namespace GARSANO.apQuant.Quantifier
{
    /// <summary>
    /// Derives from DynamicEntity and is the parent of both aQDecoyFeature and CSMAqDecoyFeature,
    /// which add only their export registration.
    /// </summary>
    public class aQDecoyFeatureBase : DynamicEntity
    {
        #region Properties

        /// <summary>
        /// Marked EntityId 1 with the WorkflowID purpose; together with Id at EntityId 2 it makes
        /// up the entity's identifier pair.
        /// </summary>
        [EntityProperty(DataPurpose = ResultItemDataPurpose.WorkflowID, DisplayName = "WorkflowId")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = ResultItemDataPurpose.UniqueID, DisplayName = "Id")]
        [EntityId(2)]
        public int Id { get; set; }

		/// <summary>
		/// Integer annotation shown only in the data view; its plot type is Separate rather than a
		/// numeric axis.
		/// </summary>
		[EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, DisplayName = "QuanId")]
		[GridDisplayOptions(DataVisibility = GridVisibility.ShowInDataViewOnly)]
        [PlottingOptions(PlotType = PlotType.Separate)]
		public int QuanId { get; set; }

        [EntityProperty(DisplayName = "Sequence", DataPurpose = ResultItemDataPurpose.UnmodifiedSequence)]
        [GridDisplayOptions(VisiblePosition = 10)]
        public string Sequence { get; set; }

		
        /// <summary>
        /// A single nullable string, shown only in the data view in a narrow column of width 30.
        /// </summary>
        [EntityProperty(DisplayName = "PeptideIds")]
		[GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public string? PeptideIds { get; set; }

        /// <summary>
        /// Plotted as a label, not on a numeric axis, unlike mz below.
        /// </summary>
        [EntityProperty(DisplayName = "Charge", DataPurpose = ResultItemDataPurpose.OriginalPrecursorCharge)]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.Label)]
        public int charge { get; set; }

		/// <summary>
		/// Shown to five decimals and tagged with the Mass purpose, which TheoreticalMass below
		/// also uses.
		/// </summary>
		[EntityProperty(DisplayName = "M/Z", FormatString = "0.00000", DataPurpose = ResultItemDataPurpose.Mass)]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double mz { get; set; }

        [EntityProperty(DisplayName = "Modifications")]
		[GridDisplayOptions]
        public string Modification { get; set; }

        [EntityProperty(DisplayName = "Search Name")]
		[GridDisplayOptions(DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public string? SearchName { get; set; }


        /// <summary>
        /// PeakStart, PeakApex and PeakEnd are retention times shown to two decimals; the grid
        /// orders them start, apex, end through positions 10, 11 and 12, not by declaration order.
        /// </summary>
        [EntityProperty(DisplayName = "Peak Start", FormatString = "0.00", DataPurpose = ResultItemDataPurpose.PrecursorIonsQuantifier.EventLeftRetentionTime)]
        [GridDisplayOptions(VisiblePosition = 10)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double PeakStart { get; set; }

        [EntityProperty(DisplayName = "Peak End", FormatString = "0.00", DataPurpose = ResultItemDataPurpose.PrecursorIonsQuantifier.EventRightRetentionTime)]
        [GridDisplayOptions(VisiblePosition = 12)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double PeakEnd { get; set; }

        [EntityProperty(DisplayName = "Peak Apex", FormatString = "0.00", DataPurpose = ResultItemDataPurpose.RetentionTime)]
        [GridDisplayOptions(VisiblePosition = 11)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double PeakApex { get; set; }

        /// <summary>
        /// Nullable, so a feature may lack data-point and cycle-time statistics; the grid places
        /// these after the peak times at positions 14 to 16.
        /// </summary>
        [EntityProperty(DisplayName = "NumberOfDataPoints", DataPurpose = ResultItemDataPurpose.Annotation)]
        [GridDisplayOptions(VisiblePosition = 14)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public int? NumberOfDataPoints { get; set; }

        [EntityProperty(DisplayName = "Average Cycle Time", FormatString = "0.000", DataPurpose = ResultItemDataPurpose.Annotation)]
        [GridDisplayOptions(VisiblePosition = 15)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double? AverageCycleTime { get; set; }

        [EntityProperty(DisplayName = "Max Cycle Time", FormatString = "0.000", DataPurpose = ResultItemDataPurpose.Annotation)]
        [GridDisplayOptions(VisiblePosition = 16)]
        [PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double? MaxCycleTime { get; set; }

		/// <summary>
		/// Shown in scientific notation, so an area of 1234567 displays as 1.23E+06.
		/// </summary>
		[EntityProperty(DisplayName = "Area", FormatString = "0.00E+00")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.NumericalAxis)]
		public double Area { get; set; }

		/// <summary>
		/// Keeps the spectrum file name as text alongside the numeric SpectrumFileID below.
		/// </summary>
		[EntityProperty(DisplayName = "Spectrum File")]
		[GridDisplayOptions]
        public string RawFile { get; set; }

        [EntityProperty(DataPurpose = ResultItemDataPurpose.SpectrumFileID, DisplayName = "SpectrumFileId")]
		[GridDisplayOptions(DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public int SpectrumFileID { get; set; }

		[EntityProperty(DataPurpose = ResultItemDataPurpose.ScanNumber, DisplayName = "Scan Nr")]
		[GridDisplayOptions(DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public int ScanNr { get; set; }

		[EntityProperty(DataPurpose = ResultItemDataPurpose.MasterScanNumbers, DisplayName = "MasterScanNr")]
		[GridDisplayOptions]
        public int MasterScanNr { get; set; }

		[EntityProperty(DisplayName = "Identified By")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.Separate)]
        public string IdentifiedBy { get; set; }

		/// <summary>
		/// Stored as a bare integer and plotted as a label.
		/// </summary>
		[EntityProperty(DisplayName = "Reason")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.Label)]
		public int Reason { get; set; }


        [EntityProperty(DataPurpose = ResultItemDataPurpose.Mass, FormatString = "0.00000", DisplayName = "Theoretical mass")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double TheoreticalMass { get; set; }

    

        /// <summary>
        /// Format text attached to the compressed intensity column as its Description. Traced on
        /// its example, eight values 0,0,0,0,1000,2000,0,0 become a 4-byte scale plus four
        /// count–value pairs of 3 bytes each, 4 + 12 = 16 bytes against 32 as raw float32. Because
        /// each count is one byte, a run longer than 255 needs more than one pair. Values beyond
        /// half-precision range, about 65504, must be scaled down before encoding.
        /// </summary>
        const string Intensities_Compressed_v2024_09_Description = @"/// <summary>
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
        /// Byte array in the layout above; its length is 4 plus 3 per run, so in a well-formed
        /// array (length − 4) is divisible by 3.
        /// </summary>
        [EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, DisplayName = "Intensities_v2024_09", Description = Intensities_Compressed_v2024_09_Description)]
        [GridDisplayOptions(ColumnWidth = 10, DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public byte[] Intensities_Compressed_v2024_09 { get; set; }

        /// <summary>
        /// Format text for the compressed time column. Tracing its example with start 10 and delta
        /// scale 4: the pair (1, 0) yields 10, four deltas of 8192 each add 8192 × 4 / 32767 ≈ 1.0
        /// to give 11 to 14, and three deltas of 32767 each add 4.0 to give 18, 22 and 26. The
        /// leading zero delta reproduces the start value, so the run counts add up to the number of
        /// time points, here 1 + 4 + 3 = 8.
        /// </summary>
        const string Times_Compressed_v2024_09_Description = @"/// <summary>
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
        /// Length is 8 plus 3 per run; times come back only approximately, since each delta is
        /// rounded to a step of the scale divided by 32767.
        /// </summary>
        [EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, DisplayName = "Times_v2024_09", Description = Times_Compressed_v2024_09_Description)]
        [GridDisplayOptions(ColumnWidth = 10, DataVisibility = GridVisibility.ShowInDataViewOnly)]
        public byte[] Times_Compressed_v2024_09 { get; set; }

        /// <summary>
        /// Marked Obsolete, so any code that reads or sets it gets a compiler warning, yet it stays
        /// a registered entity property.
        /// </summary>
        [EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, DisplayName = "Intensities")]
		[GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.ShowInDataViewOnly)]
		[Obsolete]
        public string Intensities { get; set; }

		/// <summary>
		/// Marked Obsolete like Intensities; it remains a registered text column shown only in the
		/// data view.
		/// </summary>
		[EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, DisplayName = "Times")]
		[GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.ShowInDataViewOnly)]
		[Obsolete]
        public string Times { get; set; }


        /// <summary>
        /// The only property given its own identifier in its EntityProperty attribute, and the one
        /// tagged MainScore.
        /// </summary>
        [EntityProperty("55BA83C4-6D82-4FD6-B32D-F36262E78CE2", DataPurpose = ResultItemDataPurpose.MainScore, FormatString = "0.000", DisplayName = "Score")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double Score { get; set; }

		/// <summary>
		/// Shown to three decimals, so 0.0123 displays as 0.012.
		/// </summary>
		[EntityProperty(DataPurpose = ResultItemDataPurpose.Annotation, FormatString = "0.000", DisplayName = "apQuant q-Value")]
		[GridDisplayOptions]
		[PlottingOptions(PlotType = PlotType.NumericalAxis)]
        public double QValue { get; set; }

        /// <summary>
        /// Placed at grid position 13, between the peak times and the data-point statistics.
        /// </summary>
        [EntityProperty(DisplayName = "Comp. Voltage [V]")]
        [GridDisplayOptions(VisiblePosition = 13)]
        public double CompVoltage { get; set; }

        #endregion
    }
}
