/*
 * Declares the result entity for decoy features, with a row layout that repeats PjFeature's fields
 * except its m/z bounds and overlap fields. The class holds no logic. Its attributes alone decide
 * how each property is stored, how it is shown in the grid and how it is offered for plotting.
 * Values are set by whatever code creates the rows. Some grid choices differ from PjFeature: here
 * Reason, Intensities and Times stay visible.
 */
using System;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.BL.Data;

namespace GARSANO.Peakjuggler.Quantifier
{
    [Serializable]
    [EntityExport("4F7645EB-54E5-4A76-B38F-62D1669311B0", DisplayName = "apQuant Decoy Features")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    public class PjDecoyFeature: DynamicEntity
    {
        /// <summary>
        /// The two EntityId attributes make WorkflowID and Id a composite key, ordered 1 then 2.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/WorkflowID", DisplayName = "WorkflowId")]
        [EntityId(1)]
        public int WorkflowID { get; set; }

        [EntityProperty(DataPurpose = "UniqueID", DisplayName = "Id")]
        [EntityId(2)]
        public int Id { get; set; }

        /// <summary>
        /// Hidden from the grid but marked for grouping in plots, so rows that share a QuanId can
        /// be drawn as one group.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "QuanId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        [PlottingOptions(PlotType = PlotType.Grouping)]
        public int QuanId { get; set; }

        [EntityProperty(DisplayName = "Sequence", DataPurpose = "ResultItemDataPurpose/UnmodifiedSequence")]
        [GridDisplayOptions(VisiblePosition = 10)]
        public string Sequence { get; set; }

        /// <summary>
        /// Peptide ids are held as a single string rather than a collection, and this class does
        /// not parse it.
        /// </summary>
        [EntityProperty(DisplayName="PeptideIds")]
        [GridDisplayOptions(ColumnWidth=30, DataVisibility=GridVisibility.None)]
        public string PeptideIds { get; set; }

        /// <summary>
        /// Used to color plots; the Charge display name comes from DisplayName, not from the
        /// lowercase property name.
        /// </summary>
        [EntityProperty(DisplayName = "Charge", DataPurpose = "ResultItemDataPurpose/OriginalPrecursorCharge")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public int charge { get; set; }

        /// <summary>
        /// Tagged with the Mass data purpose, the same purpose TheoreticalMass carries further
        /// down, so both columns are marked alike.
        /// </summary>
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
        /// PeakStart, PeakApex and PeakEnd are retention times shown with two decimals. Grid
        /// positions 10, 11 and 12 place the apex between start and end, although the properties
        /// are declared in the order start, end, apex.
        /// </summary>
        [EntityProperty(DisplayName = "Peak Start", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventLeftRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 10)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakStart { get; set; }

        [EntityProperty(DisplayName = "Peak End", FormatString = "0.00", DataPurpose = "PrecursorIonsQuantifier/EventRightRetentionTime")]
        [GridDisplayOptions(VisiblePosition = 12)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakEnd { get; set; }

        [EntityProperty(DisplayName = "Peak Apex", FormatString = "0.00", DataPurpose = "ResultItemDataPurpose/RetentionTime")]
        [GridDisplayOptions(VisiblePosition = 11)]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double PeakApex { get; set; }

        /// <summary>
        /// Scientific format 0.00E+00 means an area of 123456 is shown as 1.23E+05.
        /// </summary>
        [EntityProperty(DisplayName = "Area", FormatString = "0.00E+00")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double Area { get; set; }

        [EntityProperty(DisplayName = "Spectrum File")]
        [GridDisplayOptions]
        public string RawFile { get; set; }

        /// <summary>
        /// SpectrumFileID and ScanNr are hidden from the grid, while the file name and MasterScanNr
        /// stay visible.
        /// </summary>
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
        /// Visible in the grid here and used to color plots by its integer value; PjFeature hides
        /// the same column.
        /// </summary>
        [EntityProperty(DisplayName = "Reason")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public int Reason { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Mass", FormatString = "0.00000", DisplayName="Theoretical mass")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public double TheoreticalMass { get; set; }

        /// <summary>
        /// Intensities and Times are free-form string annotations shown in narrow 30-wide columns;
        /// PjFeature keeps both hidden.
        /// </summary>
        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Intensities")]
        [GridDisplayOptions(ColumnWidth = 30)]
        public string Intensities { get; set; }

        [EntityProperty(DataPurpose = "ResultItemDataPurpose/Annotation", DisplayName = "Times")]
        [GridDisplayOptions(ColumnWidth = 30)]
        public string Times { get; set; }

        /// <summary>
        /// Carries an explicit property GUID, the same one PjFeature.Score uses, together with the
        /// MainScore purpose and a three-decimal format.
        /// </summary>
        [EntityProperty("55BA83C4-6D82-4FD6-B32D-F36262E78CE2", DataPurpose = "ResultItemDataPurpose/MainScore", FormatString = "0.000", DisplayName = "Score")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public double Score { get; set; }
    }
}
