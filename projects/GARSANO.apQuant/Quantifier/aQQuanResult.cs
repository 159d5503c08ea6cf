/*
 * Declares the stored quantification-result entity in two exported forms that share one property
 * set. aQQuanResult and CSMAqQuanResult add nothing to aQQuanResultBase and differ only in export
 * identifier and display name. The same columns therefore appear under two separate entity types,
 * both serializable and checkable.
 */
using System;

using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;


namespace GARSANO.apQuant.Quantifier
{
    /// <summary>
    /// Empty subclass: every column comes from aQQuanResultBase, and the attributes alone make it a
    /// distinct exported entity.
    /// </summary>
    [Serializable]
    [EntityExport("7445B5ED-778A-4B82-A721-F43FB632B0FA", DisplayName = "QuanResult")]
    [PredefinedEntityProperty("PredefinedEntityPropertyNames/Checkable")]
    public class aQQuanResult : aQQuanResultBase
    {
    }

    /// <summary>
    /// Same shape as aQQuanResult, so any change to the base class changes both entity types at
    /// once.
    /// </summary>
    [Serializable]
    [EntityExport("CF398991-B489-42E8-A25A-C0E1677BD7F0", DisplayName = "CSM QuanResult")]
    [PredefinedEntityProperty("PredefinedEntityPropertyNames/Checkable")]
    public class CSMAqQuanResult : aQQuanResultBase
    {
    }

    /// <summary>
    /// Holds per-result columns: identity, peptide text, charge, m/z, confidence and compensation
    /// voltage. It has no logic and no export attribute of its own.
    /// </summary>
    public class aQQuanResultBase : DynamicEntity
    {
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
        /// A single integer PeptideId sits beside the PeptideIds string; both are stored.
        /// </summary>
        [EntityProperty(DisplayName = "PeptideId")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden)]
        public int PeptideId { get; set; }

        [EntityProperty(DisplayName = "PeptideIds")]
        [GridDisplayOptions(ColumnWidth = 30, DataVisibility = GridVisibility.Hidden)]
        public string PeptideIds { get; set; }

        [EntityProperty(DisplayName = "Charge")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.NominalNumeric)]
        public int charge { get; set; }

        [EntityProperty(DisplayName = "M/Z", FormatString = "0.00000")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double mz { get; set; }

        [EntityProperty(DisplayName = "Modifications")]
        [GridDisplayOptions]
        public string Modification { get; set; }

        [EntityProperty(DisplayName = "Search Name")]
        [GridDisplayOptions(DataVisibility = GridVisibility.Hidden, VisiblePosition = 10)]
        public string SearchName { get; set; }

        /// <summary>
        /// Shown to three decimals and plotted as a number.
        /// </summary>
        [EntityProperty(DisplayName = "Confident Fraction", FormatString = "0.000")]
        [GridDisplayOptions]
        [PlottingOptions(PlotType = PlotType.Numeric)]
        public double ConfidentFraction { get; set; }

        [EntityProperty(DisplayName = "Confidence", DataPurpose = "ResultItemDataPurpose/PeptideGroupConfidence")]
        [GridDisplayOptions]
        public MatchConfidence Confidence { get; set; }
        
        [EntityProperty(DisplayName = "Has Overlaps", DataPurpose = "ResultItemDataPurpose/Annotation")]
        [GridDisplayOptions]
        public bool HasOverlaps { get; set; }

        [EntityProperty(DisplayName = "Comp. Voltage [V]")]
        [GridDisplayOptions(VisiblePosition = 11)]
        public double CompVoltage { get; set; }
    }
}
