/*
 * Declares the quantification result entity, one row per result with sequence, charge, m/z,
 * modifications, confidence and an overlap flag. It has no logic; its attributes alone set its
 * key, grid layout and plot roles.
 */
using System;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

namespace GARSANO.Peakjuggler.Quantifier
{
    [Serializable]
    [EntityExport("7445B5ED-778A-4B82-A721-F43FB632B0FA", DisplayName = "QuanResult")]
    [PredefinedEntityProperty(PredefinedEntityPropertyNames.Checkable)]
    public class PjQuanResult : DynamicEntity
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

        [EntityProperty(DisplayName = "Sequence")]
        [GridDisplayOptions(VisiblePosition = 10)]
        public string Sequence { get; set; }

        /// <summary>
        /// Holds one peptide id as an int next to PeptideIds, which is a string; both are hidden
        /// from the grid.
        /// </summary>
        [EntityProperty(DisplayName="PeptideId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.None)]
        public int PeptideId { get; set; }

        [EntityProperty(DisplayName = "PeptideIds")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.None)]
        public string PeptideIds { get; set; }

        /// <summary>
        /// Here charge and mz carry no DataPurpose, only display and plot options.
        /// </summary>
        [EntityProperty(DisplayName = "Charge")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Coloring)]
        public int charge { get; set; }

        [EntityProperty(DisplayName = "M/Z", FormatString = "0.00000")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.HorizontalAxis)]
        public double mz { get; set; }

        [EntityProperty(DisplayName = "Modifications")]
        [GridDisplayOptions]
        public string Modification { get; set; }

        [EntityProperty(DisplayName = "Search Name")]
        [GridDisplayOptions(VisiblePosition = 10, DataVisibility = GridVisibility.None)]
        public string SearchName { get; set; }

        /// <summary>
        /// Typed as MatchConfidence from the proteomics library and tagged with the peptide group
        /// confidence purpose.
        /// </summary>
        [EntityProperty(DisplayName = "Confidence", DataPurpose = "ResultItemDataPurpose/PeptideGroupConfidence")]
        [GridDisplayOptions]
        public MatchConfidence Confidence { get; set; }

        /// <summary>
        /// A stored flag only; nothing in this class computes it.
        /// </summary>
        [EntityProperty(DisplayName = "Has Overlaps", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions]
        public bool HasOverlaps { get; set; }
    }
}
