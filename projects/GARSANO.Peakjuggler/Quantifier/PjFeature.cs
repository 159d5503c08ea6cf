/*
 * Declares the main feature result entity and two extension checks that compare features as
 * rectangles in m/z and retention time. Each feature spans MinMz to MaxMz and PeakStart to
 * PeakEnd. CheckOverlap tests whether two such rectangles intersect or touch. CheckOverlapC13 does
 * the same after moving the other feature's m/z window up by Static.Neutron divided by that
 * feature's charge. HasOverlaps and OverlappingFeatures are plain stored fields, and neither check
 * writes them.
 */
using System;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Data;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.Extensions;

namespace GARSANO.Peakjuggler.Quantifier
{
    [Serializable]
    [EntityExport("14FDCBCB-E5FD-422F-B851-9CB2702D3F7B", DisplayName = "apQuant Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    public class PjFeature : DynamicEntity
    {
        /// <summary>
        /// WorkflowID and Id form the composite key, in EntityId order 1 then 2.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/WorkflowID", DisplayName = "WorkflowId")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = "UniqueID", DisplayName = "Id")]
        [EntityId(2)]
        public int Id { get; set; }

        /// <summary>
        /// Hidden from the grid but used to group rows in plots.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "QuanId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        [PlottingOptions(PlotType = PlotType.Grouping)]
        public int QuanId { get; set; }

        [EntityProperty(DisplayName = "Sequence", DataPurpose = "ResultItemDataPurpose/UnmodifiedSequence")]
        [GridDisplayOptions(VisiblePosition = 10)]
        public string Sequence { get; set; }

        [EntityProperty(DisplayName = "PeptideIds")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.None)]
        public string PeptideIds { get; set; }

        /// <summary>
        /// Besides coloring plots, the charge sets the m/z shift in CheckOverlapC13 when this
        /// feature is passed as the second argument.
        /// </summary>
        [EntityProperty(DisplayName = "Charge", DataPurpose = "ResultItemDataPurpose/OriginalPrecursorCharge")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public int charge { get; set; }

        [EntityProperty(DisplayName = "M/Z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Mass")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double mz { get; set; }

        [EntityProperty(DisplayName = "Modifications")]
        [GridDisplayOptions]
        public string Modification { get; set; }

        [EntityProperty(DisplayName = "Search Name")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        public string SearchName { get; set; }

        /// <summary>
        /// PeakStart and PeakEnd bound the feature in retention time; both overlap checks read them
        /// as a closed interval with start not after end.
        /// </summary>
        [EntityProperty(DisplayName = "Peak Start", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventLeftRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 10)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakStart { get; set; }

        [EntityProperty(DisplayName = "Peak End", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventRightRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 12)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakEnd { get; set; }

        /// <summary>
        /// MinMz and MaxMz bound the feature in m/z; both overlap checks read them as a closed
        /// interval with MinMz not above MaxMz.
        /// </summary>
        [EntityProperty(DisplayName = "Min m/z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 13)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double MinMz { get; set; }

        [EntityProperty(DisplayName = "Max m/z", FormatString = "0.00000", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions(VisiblePosition = 14)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double MaxMz { get; set; }

        [EntityProperty(DisplayName = "Peak Apex", FormatString = "0.00", DataPurpose = "ResultItemDataPurpose/RetentionTime")]
        [GridDisplayOptions(VisiblePosition = 11)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakApex { get; set; }

        [EntityProperty(DisplayName = "Area", FormatString = "0.00E+00")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double Area { get; set; }

        [EntityProperty(DisplayName = "Spectrum File")]
        [GridDisplayOptions]
        public string RawFile { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/SpectrumFileID", DisplayName = "SpectrumFileId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        public int SpectrumFileID { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/ScanNumber", DisplayName = "Scan Nr")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        public int ScanNr { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/MasterScanNumbers", DisplayName = "MasterScanNr")]
        [GridDisplayOptions]
        public int MasterScanNr { get; set; }

        [EntityProperty(DisplayName = "Identified By")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Grouping)]
        public string IdentifiedBy { get; set; }

        /// <summary>
        /// Hidden from the grid here but still offered for plot coloring.
        /// </summary>
        [EntityProperty(DisplayName = "Reason")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public int Reason { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Mass", FormatString = "0.00000", DisplayName = "Theoretical Mass")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public double TheoreticalMass { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Intensities")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.None)]
        public string Intensities { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Times")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.None)]
        public string Times { get; set; }

        /// <summary>
        /// Shares its property GUID with PjDecoyFeature.Score, so both entities expose the same
        /// score property.
        /// </summary>
        [EntityProperty("55BA83C4-6D82-4FD6-B32D-F36262E78CE2", DataPurpose = "ResultItemDataPurpose/MainScore", FormatString = "0.000", DisplayName = "Score")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public double Score { get; set; }

        /// <summary>
        /// A stored flag only; CheckOverlap and CheckOverlapC13 return a bool and change neither
        /// this field nor OverlappingFeatures.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Has Overlaps")]
        [GridDisplayOptions]
        public bool HasOverlaps { get; set; }

        /// <summary>
        /// Overlapping features are kept as one string, whose layout is decided wherever it is
        /// filled.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Overlapping Features")]
        [GridDisplayOptions]
        public string OverlappingFeatures { get; set; }
    }

    /// <summary>
    /// Holds the overlap tests as extension methods, so a caller can write
    /// feature.CheckOverlap(other).
    /// </summary>
    public static class PjFeatureExtensions
    {
        /// <summary>
        /// Two closed intervals overlap unless one lies wholly beyond the other. The m/z pair is
        /// tested first and then retention time, and a pair is reported as overlapping only if it
        /// passes both tests. Bounds that just touch count: with first MaxMz 500.5 and other MinMz
        /// 500.5, the m/z test passes. Swapping the two arguments gives the same result.
        /// </summary>
        public static bool CheckOverlap(this PjFeature firstFeature, PjFeature otherFeature)
        {
            if (firstFeature.MinMz > otherFeature.MaxMz || firstFeature.MaxMz < otherFeature.MinMz)
                return false;
            else if (firstFeature.PeakStart > otherFeature.PeakEnd || firstFeature.PeakEnd < otherFeature.PeakStart)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Works like CheckOverlap, but the other feature's m/z bounds are raised by Static.Neutron
        /// / otherFeature.charge before comparing, while retention times are compared unshifted.
        /// For charge 2 the shift is half of Static.Neutron, and for charge 3 it is a third. Only
        /// the second argument's window moves and only its charge is used, so swapping the
        /// arguments can change the result.
        /// </summary>
        public static bool CheckOverlapC13(this PjFeature firstFeature, PjFeature otherFeature)
        {
            if (firstFeature.MinMz > otherFeature.MaxMz + Static.Neutron / otherFeature.charge || firstFeature.MaxMz < otherFeature.MinMz + Static.Neutron / otherFeature.charge)
                return false;
            else if (firstFeature.PeakStart > otherFeature.PeakEnd || firstFeature.PeakEnd < otherFeature.PeakStart)
                return false;
            else
                return true;
        }
    }
}
