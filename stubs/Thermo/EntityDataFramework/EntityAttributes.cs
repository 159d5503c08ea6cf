// Stand-in of the host SDK (not the host's code): attributes and option types that describe entity tables and
// their columns. Only the members the built code uses.
using System;

namespace Thermo.Magellan.EntityDataFramework
{
    /// <summary>Marks a class as an entity table.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class EntityExportAttribute : Attribute
    {
        public EntityExportAttribute(string guid) { Guid = new Guid(guid); }
        public Guid Guid { get; }
        public string DisplayName { get; set; }
        public GridVisibility Visibility { get; set; }
    }

    /// <summary>Marks a property as part of the entity key; the number gives its order in the key.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public partial class EntityIdAttribute : Attribute
    {
        public EntityIdAttribute(int order) { Order = order; }
        public int Order { get; }
    }

    /// <summary>Marks a property as a stored column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public partial class EntityPropertyAttribute : Attribute
    {
        public EntityPropertyAttribute() { }
        public EntityPropertyAttribute(string guid) { Guid = guid; }
        public string Guid { get; }
        public string DataPurpose { get; set; }
        public string DisplayName { get; set; }
        public string FormatString { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class PredefinedEntityPropertyAttribute : Attribute
    {
        public PredefinedEntityPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static partial class PredefinedEntityPropertyNames
    {
        public const string Checkable = "Checkable";
    }

    [AttributeUsage(AttributeTargets.Property)]
    public partial class GridDisplayOptionsAttribute : Attribute
    {
        public int VisiblePosition { get; set; }
        public int ColumnWidth { get; set; }
        public GridVisibility DataVisibility { get; set; }
        public GridCellHAlign TextHAlign { get; set; }
        public string GridCellControlGuid { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public partial class PlottingOptionsAttribute : Attribute
    {
        public PlotType PlotType { get; set; }
    }

    /// <summary>Grid options of a column.</summary>
    public partial class GridDisplayOptions
    {
        public GridVisibility DataVisibility { get; set; }
        public string GridCellControlGuid { get; set; }
        public GridCellHAlign TextHAlign { get; set; }
        public int VisiblePosition { get; set; }
        public int ColumnWidth { get; set; }
    }

    /// <summary>Plot options of a column.</summary>
    public partial class PlottingOptions
    {
        public PlotType PlotType { get; set; }
    }

    public enum GridVisibility { Default, Visible, Show, Hidden, Hide, ShowInDataViewOnly, ShowInCollapsableGroup }

    public enum PlotType
    {
        Undefined, Box, Color, DonutChart, DoublePointPlot, EnumPlot, Label, NominalNumeric, Numeric, NumericValue,
        NumericalAxis, Separate, State, Bar, StackedBar, HeatMap, General, No, None
    }

    public enum GridCellHAlign { Default, Left, Center, Right }

    /// <summary>Kind of data of a distribution map or custom data column.</summary>
    public enum CustomDataType { Default, SingleColorHeatMap, PercentageBarChart, MultiState, Numeric, Double, Int, String }

    /// <summary>Data purposes of entity columns (used as strings).</summary>
    public static partial class EntityPropertyDataPurpose
    {
        public const string ResultItemDataPurpose_WorkflowID = "ResultItemDataPurpose/WorkflowID";
        public const string UniqueID = "UniqueID";
    }

    public static partial class ResultItemDataPurpose
    {
        public const string Annotation = "ResultItemDataPurpose/Annotation";
        public const string MainScore = "ResultItemDataPurpose/MainScore";
        public const string Mass = "ResultItemDataPurpose/Mass";
        public const string MasterScanNumbers = "ResultItemDataPurpose/MasterScanNumbers";
        public const string OriginalPrecursorCharge = "ResultItemDataPurpose/OriginalPrecursorCharge";
        public const string RetentionTime = "ResultItemDataPurpose/RetentionTime";
        public const string ScanNumber = "ResultItemDataPurpose/ScanNumber";
        public const string SpectrumFileID = "ResultItemDataPurpose/SpectrumFileID";
        public const string UniqueID = "UniqueID";
        public const string UnmodifiedSequence = "ResultItemDataPurpose/UnmodifiedSequence";
        public const string WorkflowID = "ResultItemDataPurpose/WorkflowID";

        public static partial class PrecursorIonsQuantifier
        {
            public const string EventLeftRetentionTime = "PrecursorIonsQuantifier/EventLeftRetentionTime";
            public const string EventRightRetentionTime = "PrecursorIonsQuantifier/EventRightRetentionTime";
        }
    }
}
